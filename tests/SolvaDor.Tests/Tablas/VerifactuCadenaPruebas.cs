/*
 * Tests for VERI*FACTU registration records. A row dictionary is mapped to an invoice,
 * GeneradorRegistroAlta turns the invoice into an alta record with a fingerprint, and a helper
 * copies that alta into the RegistroGuardado shape that ComprobadorCadena checks. Chained tests
 * pass the first alta's identity and Huella as a RegistroAnterior when generating the second, so
 * the second record carries the previous fingerprint. Other tests serialize the message and check
 * schema validation or XML element order, confirm that annulment and correction are refused in the
 * free edition, and check that send batches wait for a shared turn.
 */
using System.Globalization;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;
using Xunit;

namespace SolvaDor.Tests.Tablas;

/// <summary>
/// VF-02 y VF-04: el alta de una factura se monta, se valida contra los esquemas incrustados y
/// encadena con la anterior; la comprobación de la cadena la da por buena y detecta un registro tocado.
/// </summary>
public class VerifactuCadenaPruebas
{
    /// <summary>
    /// Shared system-information block for every Generar call; the producer's name and NIF come
    /// from DatosProductorSif.Actual.
    /// </summary>
    private static readonly DatosSistemaInformatico Sif = new()
    {
        NombreRazonProductor = DatosProductorSif.Actual.NombreRazon,
        NifProductor = DatosProductorSif.Actual.Nif,
        Version = "1.1.000",
        NumeroInstalacion = "1",
    };

    /// <summary>
    /// Tax and total are derived from the base at 21%: for 100m, TIva1 is 21.00 and Total is
    /// 121.00. Issuer, client, the date of 1 December 2026 and type F1 are fixed, so invoices
    /// differ only by number and amount.
    /// </summary>
    private static FacturaVerifactu Factura(string numero, decimal baseImponible)
    {
        var fila = new Dictionary<string, object?>
        {
            ["BaseImponible1"] = baseImponible, ["Iva1"] = 21m, ["TIva1"] = baseImponible * 0.21m,
            ["Total"] = baseImponible * 1.21m, ["NIF"] = "B12345674", ["NombreFiscal"] = "Cliente de prueba SL", ["CodPais"] = "ES",
        };
        return MapeoFacturaVerifactu.DesdeFila(fila, "B87654324", "Empresa de prueba SL", new DateTime(2026, 12, 1), numero, "F1", null);
    }

    /// <summary>
    /// Amounts are parsed with the invariant culture because the alta holds them as strings. With
    /// no anterior, the three previous fields are empty strings and PrimerRegistro is true. The
    /// section defaults to empty.
    /// </summary>
    private static RegistroGuardado Guardado(int orden, RegistroFacturacionAltaType alta, RegistroAnterior? anterior, string seccion = "") => new()
    {
        Orden = orden,
        Seccion = seccion,
        NifEmisor = alta.IDFactura.IDEmisorFactura,
        Entorno = "Pruebas",
        TipoRegistro = "Alta",
        NumSerieFactura = alta.IDFactura.NumSerieFactura,
        FechaExpedicion = alta.IDFactura.FechaExpedicionFactura,
        TipoFactura = alta.TipoFactura,
        CuotaTotal = decimal.Parse(alta.CuotaTotal, CultureInfo.InvariantCulture),
        ImporteTotal = decimal.Parse(alta.ImporteTotal, CultureInfo.InvariantCulture),
        FechaHoraGeneracion = alta.FechaHoraHusoGenRegistro,
        Huella = alta.Huella,
        HuellaAnterior = anterior?.Huella ?? "",
        NumSerieAnterior = anterior?.NumSerieFactura ?? "",
        FechaAnterior = anterior?.FechaExpedicionFactura ?? "",
        PrimerRegistro = anterior == null,
    };

    [Fact]
    public void DosAltasEncadenadasPasanElEsquemaYLaCadena()
    {
        // A fixed moment with a +1 hour offset; the second alta is generated one minute later, so
        // generation times increase along the chain.
        var momento = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.FromHours(1));
        var f1 = Factura("F2026-1", 100m);
        var alta1 = GeneradorRegistroAlta.Generar(f1, Sif, null, momento);
        // The same RegistroAnterior feeds both the generation of alta2 and its stored copy, so the
        // stored HuellaAnterior matches the one used to compute alta2's fingerprint.
        var anterior = new RegistroAnterior
        {
            IdEmisorFactura = f1.NifEmisor, NumSerieFactura = f1.NumSerieFactura,
            FechaExpedicionFactura = alta1.IDFactura.FechaExpedicionFactura, Huella = alta1.Huella,
        };
        var alta2 = GeneradorRegistroAlta.Generar(Factura("F2026-2", 50m), Sif, anterior, momento.AddMinutes(1));

        // An empty result from Validar means the serialized message produced no schema errors.
        foreach (var alta in new[] { alta1, alta2 })
            Assert.Empty(VerifactuXml.Validar(VerifactuXml.Serializar(GeneradorRegistroAlta.Mensaje(alta, "B87654324", "Empresa de prueba SL"))));

        var cadena = new List<RegistroGuardado> { Guardado(1, alta1, null), Guardado(2, alta2, anterior) };
        var bien = ComprobadorCadena.Comprobar(cadena);
        Assert.True(bien.Correcta, bien.Resumen());

        // Un importe tocado después de registrar ya no cuadra con su huella.
        var tocada = Guardado(2, alta2, anterior);
        // Every field is copied except ImporteTotal, which is raised by 1, while Huella is kept.
        // Recomputing the fingerprint from the stored data therefore no longer matches.
        cadena[1] = new RegistroGuardado
        {
            Orden = tocada.Orden, NifEmisor = tocada.NifEmisor, Entorno = tocada.Entorno, TipoRegistro = tocada.TipoRegistro,
            NumSerieFactura = tocada.NumSerieFactura, FechaExpedicion = tocada.FechaExpedicion, TipoFactura = tocada.TipoFactura,
            CuotaTotal = tocada.CuotaTotal, ImporteTotal = tocada.ImporteTotal + 1m, FechaHoraGeneracion = tocada.FechaHoraGeneracion,
            Huella = tocada.Huella, HuellaAnterior = tocada.HuellaAnterior, NumSerieAnterior = tocada.NumSerieAnterior,
            FechaAnterior = tocada.FechaAnterior, PrimerRegistro = tocada.PrimerRegistro,
        };
        // The only difference from the chain that passed is that amount, so the failure comes from
        // the mismatch.
        Assert.False(ComprobadorCadena.Comprobar(cadena).Correcta);
    }

    /// <summary>VF-04: una factura declarada en dos registros, uno por sección, no es un número repetido.</summary>
    [Fact]
    public void DosSeccionesDeLaMismaFacturaNoRompenLaCadena()
    {
        var momento = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.FromHours(1));
        var f = Factura("F2026-5", 100m);
        var alta1 = GeneradorRegistroAlta.Generar(f, Sif, null, momento);
        var anterior = new RegistroAnterior
        {
            IdEmisorFactura = f.NifEmisor, NumSerieFactura = f.NumSerieFactura,
            FechaExpedicionFactura = alta1.IDFactura.FechaExpedicionFactura, Huella = alta1.Huella,
        };
        // The invoice number F2026-5 is reused with a different amount and chained to the first
        // record; the two records are stored under sections A and B.
        var alta2 = GeneradorRegistroAlta.Generar(Factura("F2026-5", 50m), Sif, anterior, momento.AddMinutes(1));

        var cadena = new List<RegistroGuardado> { Guardado(1, alta1, null, "A"), Guardado(2, alta2, anterior, "B") };
        var r = ComprobadorCadena.Comprobar(cadena);
        Assert.True(r.Correcta, r.Resumen());
    }

    [Fact]
    public void UnRegistroQueNoCumpleElEsquemaSeRechaza()
    {
        var alta = GeneradorRegistroAlta.Generar(Factura("F2026-3", 10m), Sif, null, DateTimeOffset.Now);
        // TipoFactura is overwritten after generation. The test checks only that Validar reports
        // at least one error for "X1".
        alta.TipoFactura = "X1";
        Assert.NotEmpty(VerifactuXml.Validar(VerifactuXml.Serializar(GeneradorRegistroAlta.Mensaje(alta, "B87654324", "Empresa de prueba SL"))));
    }

    /// <summary>VF-02: en el SistemaInformatico el nombre del productor va antes que su NIF, como pide la AEAT.</summary>
    [Fact]
    public void ElSistemaInformaticoLlevaElNombreAntesQueElNif()
    {
        var alta = GeneradorRegistroAlta.Generar(Factura("F2026-6", 10m), Sif, null, DateTimeOffset.Now);
        var xml = System.Xml.Linq.XDocument.Parse(VerifactuXml.Serializar(GeneradorRegistroAlta.Mensaje(alta, "B87654324", "Empresa de prueba SL")));
        // Elements are matched by local name, so namespaces are ignored. Only the first three
        // children of the first SistemaInformatico are compared.
        var hijos = xml.Descendants().First(e => e.Name.LocalName == "SistemaInformatico").Elements().Select(e => e.Name.LocalName).ToList();
        Assert.Equal(new[] { "NombreRazon", "NIF", "NombreSistemaInformatico" }, hijos.Take(3));
    }

    /// <summary>VF-06: en un alta de subsanación, Subsanacion y RechazoPrevio van después de NombreRazonEmisor.</summary>
    [Fact]
    public void LaSubsanacionVaDespuesDelNombreDelEmisor()
    {
        // The positional null comes before the named subsanación flags; the assertion checks only
        // the order of the first six children of RegistroAlta.
        var alta = GeneradorRegistroAlta.Generar(Factura("F2026-7", 10m), Sif, null, DateTimeOffset.Now, null,
            esSubsanacion: true, rechazoPrevio: RechazoPrevioVerifactu.NoConstaEnAeat);
        var xml = System.Xml.Linq.XDocument.Parse(VerifactuXml.Serializar(GeneradorRegistroAlta.Mensaje(alta, "B87654324", "Empresa de prueba SL")));
        var hijos = xml.Descendants().First(e => e.Name.LocalName == "RegistroAlta").Elements().Select(e => e.Name.LocalName).ToList();
        Assert.Equal(new[] { "IDVersion", "IDFactura", "NombreRazonEmisor", "Subsanacion", "RechazoPrevio", "TipoFactura" }, hijos.Take(6));
    }

    /// <summary>VF-06: anular o subsanar un registro se queda en el mensaje de la edición gratuita.</summary>
    [Fact]
    public void AnularYSubsanarDanElMensajeDeLaEdicionGratuita()
    {
        // Both repositories must throw InvalidOperationException from Crear, and each message must
        // contain "edición gratuita".
        var anular = Assert.Throws<InvalidOperationException>(() =>
            new SolvaDor.Modules.Tablas.Configuracion.Repositories.AccessAnulacionVerifactuRepository().Crear("Pruebas", "F2026-1"));
        var subsanar = Assert.Throws<InvalidOperationException>(() =>
            new SolvaDor.Modules.Tablas.Configuracion.Repositories.AccessSubsanacionVerifactuRepository().Crear("Pruebas", "F2026-1"));
        Assert.All(new[] { anular.Message, subsanar.Message }, m => Assert.Contains("edición gratuita", m));
    }

    /// <summary>AUTO-01: un envío a mano espera a que termine el que tiene el turno (una tanda cada vez).</summary>
    [Fact]
    public async Task LosEnviosVanDeUnoEnUno()
    {
        // The first batch blocks on this source until the test releases it, so the turn stays
        // held.
        var soltar = new TaskCompletionSource();
        var orden = new List<string>();
        var primero = SolvaDor.Modules.Tablas.Configuracion.Services.EnvioAutomaticoVerifactu.ConElTurnoDeEnvioAsync(async () =>
        {
            await soltar.Task;
            lock (orden) orden.Add("primero");
            return new SolvaDor.Modules.Tablas.Configuracion.Services.ResultadoTandaEnvio();
        });
        // The second batch adds its entry immediately, so if it did not wait for the turn,
        // "segundo" would be recorded before "primero".
        var segundo = SolvaDor.Modules.Tablas.Configuracion.Services.EnvioAutomaticoVerifactu.ConElTurnoDeEnvioAsync(() =>
        {
            lock (orden) orden.Add("segundo");
            return Task.FromResult(new SolvaDor.Modules.Tablas.Configuracion.Services.ResultadoTandaEnvio());
        });

        // 200 ms gives the second batch time to run if it were not queued; it must still be
        // incomplete.
        await Task.Delay(200);
        Assert.False(segundo.IsCompleted);
        soltar.SetResult();
        await Task.WhenAll(primero, segundo);
        // The order shows that the second batch ran only after the first was released and had
        // finished.
        Assert.Equal(new[] { "primero", "segundo" }, orden);
    }
}
