/*
 * Runs integration tests against the shared demo company database for the receivables portfolio.
 * They build SEPA direct-debit remittances and Norma 34.14 payment files from receipts and check
 * the XML and fixed-width text output. They also drive the manual-receipt window and view model to
 * save and edit receipts. Supplier and customer codes, and pending receipts, are read straight
 * from the company database, so the tests depend on the demo seeding having left such rows. Each
 * receipt a test saves gets a random reference, so lookups by NumFactura find only that test's row
 * across repeated runs.
 */
using System.Data.Common;
using System.Xml.Linq;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.Repositories;
using SolvaDor.Modules.Cartera.Services;
using SolvaDor.Modules.Cartera.ViewModels;
using SolvaDor.Modules.Cartera.Views;
using Avalonia.Headless.XUnit;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Articulos;

/// <summary>Cartera de la empresa de demostración: remesas (CAR-04) y recibos manuales (CAR-06).</summary>
[Collection(EmpresaDemo.Coleccion)]
public class CarteraPruebas
{
    /// <summary>
    /// The fixture is taken only so xUnit builds the shared demo company before these tests run. It
    /// is not stored.
    /// </summary>
    public CarteraPruebas(EmpresaDemo _) { }

    [Fact]
    public void Remesa_sepa_de_los_recibos_pendientes_de_clientes()
    {
        // Keeps only positive amounts and at most three receipts. The remittance therefore holds
        // one to three transactions.
        var recibos = new AccessReciboRepository()
            .Buscar(true, new EfectosFiltro { EstadoCobroPago = 0, EstadoImpresion = 2 })
            .Where(r => r.Importe > 0).Take(3).ToList();
        // Without this check, an empty search would let every later assertion pass with zero
        // transactions.
        Assert.NotEmpty(recibos);

        var resultado = new SepaDirectDebitService(new AccessRemesaDatosRepository())
            .Generar(SepaFormatoAdeudo.Core, true, recibos, "", "", juntos: true, numeroRemesa: 1);

        var xml = XDocument.Parse(resultado.ContenidoXml);
        XNamespace ns = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02";
        // There must be one DrctDbtTxInf per receipt.
        Assert.Equal(recibos.Count, xml.Descendants(ns + "DrctDbtTxInf").Count());
        // CtrlSum must equal the receipt total with two decimals and invariant culture. For
        // example, 10.5 and 20 must give "30.50".
        Assert.Equal(recibos.Sum(r => r.Importe).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            xml.Descendants(ns + "GrpHdr").Single().Element(ns + "CtrlSum")!.Value);
        // El fichero de texto: registros de 600 posiciones, uno 03 por recibo.
        var lineas = resultado.ContenidoTxt.Split("\r\n", StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(l => l.Split('\n', StringSplitOptions.RemoveEmptyEntries)).ToList();
        // Lines were split on CRLF and then on LF, so either line ending is accepted before every
        // record is checked for exactly 600 characters.
        Assert.All(lineas, l => Assert.Equal(600, l.Length));
        // Records whose first two characters are 03 are counted, and there must be one per
        // receipt.
        Assert.Equal(recibos.Count, lineas.Count(l => l.StartsWith("03", StringComparison.Ordinal)));
    }

    /// <summary>CAR-04: sin agrupar, dos recibos que vencen el mismo día van en bloques con identificador distinto.</summary>
    [Fact]
    public void Remesa_sepa_sin_agrupar_no_repite_el_identificador_de_bloque()
    {
        var recibos = new AccessReciboRepository()
            .Buscar(true, new EfectosFiltro { EstadoCobroPago = 0, EstadoImpresion = 2 })
            .Where(r => r.Importe > 0).Take(2).ToList();
        // Exactly two receipts are needed so that the two block identifiers can be compared.
        Assert.Equal(2, recibos.Count);
        // Both receipts get the same due date, which would let them share a block. Distinct
        // PmtInfId values then show that juntos: false keeps them apart.
        foreach (var r in recibos) r.FechaVencimiento = DateTime.Today.AddDays(10);

        var resultado = new SepaDirectDebitService(new AccessRemesaDatosRepository())
            .Generar(SepaFormatoAdeudo.Core, true, recibos, "", "", juntos: false, numeroRemesa: 1);

        var xml = XDocument.Parse(resultado.ContenidoXml);
        XNamespace ns = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02";
        var identificadores = xml.Descendants(ns + "PmtInfId").Select(e => e.Value).ToList();
        Assert.Equal(2, identificadores.Count);
        Assert.Equal(identificadores.Count, identificadores.Distinct().Count());
    }

    /// <summary>CAR-04: con transferencias y cheques, el total general de la Norma 34.14 cuenta todos los registros anteriores.</summary>
    [Fact]
    public void Norma_3414_con_transferencia_y_cheque_cuenta_todos_los_registros()
    {
        // Uses the lowest supplier code. Both receipts are built in memory only and are never
        // saved.
        string proveedor = Valor($"SELECT {Q("CodProveedor")} FROM {Q("Proveedores")} ORDER BY 1");
        var transferencia = new ReciboDocumento { CodTercero = proveedor, Seccion = "0", NumFactura = "N34", NumRecibo = 1, Importe = 12.34m, CodPago = "TR", NombreF = "Proveedor" };
        var cheque = new ReciboDocumento { CodTercero = proveedor, Seccion = "0", NumFactura = "N34", NumRecibo = 2, Importe = 5m, CodPago = "T", NombreF = "Proveedor" };

        var resultado = new Norma3414Service(new AccessRemesaDatosRepository()).Generar(false, [transferencia, cheque], DateTime.Today);

        // Trailing CR is removed so the fixed offsets below also hold for CRLF output.
        var lineas = resultado.Contenido.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToList();
        string total = lineas.Single(l => l.StartsWith("99ORD", StringComparison.Ordinal));
        // Tras el código (2), la operación (3), el importe (17) y los detalles (8) va el número de registros (10).
        Assert.Equal(lineas.Count - 1, int.Parse(total.Substring(30, 10), System.Globalization.CultureInfo.InvariantCulture));
    }

    [AvaloniaFact]
    public void Recibo_manual_de_cliente_se_guarda_y_sin_tercero_lo_dice()
    {
        // Como desde el menú: la ventana de recibos manuales de clientes, que busca al abrirse.
        var ventana = new RecibosManualesWindow(true);
        ventana.Show();
        var vm = Assert.IsType<RecibosManualesViewModel>(ventana.DataContext);
        // Opening the window has already run a search, so the view model is ready before any save.
        Assert.True(vm.HayBusquedaHecha);
        // Saving an empty form must store nothing. It must show the same non-empty text that
        // QueFaltaPorRellenar reports.
        vm.GuardarCommand.Execute(null);
        Assert.Equal(vm.QueFaltaPorRellenar(), vm.Mensaje);
        Assert.False(string.IsNullOrWhiteSpace(vm.Mensaje));

        string referencia = "PRU" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        vm.CodTercero = PrimerCliente();
        vm.Referencia = referencia;
        vm.Importe = 125.50m;
        vm.FechaVencimiento = DateTime.Today.AddDays(30);
        vm.GuardarCommand.Execute(null);

        // SingleOrDefault followed by NotNull confirms that exactly one receipt carries the random
        // reference.
        var guardado = new AccessReciboRepository()
            .Buscar(true, new EfectosFiltro { CodTercero = vm.CodTercero, EstadoCobroPago = 2, EstadoImpresion = 2 })
            .SingleOrDefault(r => r.NumFactura == referencia);
        Assert.NotNull(guardado);
        Assert.Equal(125.50m, guardado!.Importe);
        // A receipt saved from this window must come back flagged as manual.
        Assert.True(guardado.Manual);
        ventana.Close();
    }

    /// <summary>CAR-06: al modificar un recibo manual se guarda lo que enseña la ficha (nº de recibo, emisión) y sigue contabilizado.</summary>
    [Fact]
    public void Modifica_un_recibo_manual_contabilizado_sin_perder_lo_cambiado()
    {
        var repositorio = new AccessReciboRepository();
        string referencia = "MOD" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        string cliente = PrimerCliente();
        repositorio.InsertarRecibosFactura(true, [new ReciboDocumento { CodTercero = cliente, Seccion = "0", NumFactura = referencia, NumRecibo = 1, Importe = 30m, FechaEmision = DateTime.Today, FechaVencimiento = DateTime.Today, CodMoneda = "EUR" }], manual: true);
        ReciboDocumento Guardado() => repositorio.Buscar(true, new EfectosFiltro { CodTercero = cliente, EstadoCobroPago = 2, EstadoImpresion = 2 }).Single(r => r.NumFactura == referencia);
        // The receipt is marked as accounted before editing, so the final assertion can show that
        // saving through the view model keeps that flag.
        repositorio.MarcarContabilizado(true, Guardado(), DateTime.Today, 99);

        // Filtering by the customer and then selecting the receipt loads it into the form. Only
        // the receipt number and issue date are changed afterwards.
        var vm = new RecibosManualesViewModel(true) { CodTerceroFiltro = cliente };
        vm.BuscarCommand.Execute(null);
        vm.ReciboSeleccionado = vm.Recibos.Single(r => r.NumFactura == referencia);
        vm.NumRecibo = 7;
        vm.FechaEmision = DateTime.Today.AddDays(-3);
        vm.GuardarCommand.Execute(null);

        var guardado = Guardado();
        Assert.Equal(7, guardado.NumRecibo);
        Assert.Equal(DateTime.Today.AddDays(-3), guardado.FechaEmision);
        Assert.True(guardado.Contabilizado);
    }

    /// <summary>CAR-04: la transferencia de la Norma 34.14 lleva la provincia del código postal del proveedor.</summary>
    [Fact]
    public void Norma_3414_pone_la_provincia_del_codigo_postal_del_proveedor()
    {
        // Picks the lowest supplier whose address is found through CodCliente and CodDireccion and
        // has a non-empty postal code not starting with 01.
        string proveedor = Valor($"SELECT T.{Q("CodProveedor")} FROM {Q("Proveedores")} T JOIN {Q("Direcciones")} D ON T.{Q("CodProveedor")} = D.{Q("CodCliente")} AND T.{Q("CodDireccion")} = D.{Q("CodDireccion")} WHERE D.{Q("CodPostal")} NOT LIKE '01%' AND D.{Q("CodPostal")} <> '' ORDER BY 1");
        var recibo = new ReciboDocumento { CodTercero = proveedor, Seccion = "0", NumFactura = "N34", NumRecibo = 1, Importe = 12.34m, CodPago = "TR", NombreF = "Proveedor" };

        var resultado = new Norma3414Service(new AccessRemesaDatosRepository()).Generar(false, [recibo], DateTime.Today);

        // The postal code starts at 226. The province starts at 226 + 50 = 276.
        string linea = resultado.Contenido.Split('\n').Single(l => l.StartsWith("03SCT", StringComparison.Ordinal));
        // Tras el nombre (70) y la dirección (50) van el código postal con la población (50) y la provincia (40).
        string codigoPostal = linea.Substring(226, 5);
        // The expected province comes from the first two digits of the postal code, looked up for
        // ES.
        string provincia = Valor($"SELECT {Q("Provincia")} FROM {Q("Provincias")} WHERE {Q("CodPais")} = 'ES' AND {Q("CodProvincia")} = '{codigoPostal[..2]}'");
        // The province is passed through ArreglaCadena, as the text file holds that normalised
        // form. Padding is trimmed from the 40-character field.
        Assert.Equal(CuadernoTextoService.ArreglaCadena(provincia), linea.Substring(276, 40).Trim());
    }

    /// <summary>
    /// Quotes an identifier in the way DbEngineHelper sets for the current database engine.
    /// </summary>
    private static string Q(string nombre) => DbEngineHelper.Comillas(nombre);

    /// <summary>
    /// Opens a new company connection on each call and returns the first column of the first row,
    /// trimmed.
    /// </summary>
    private static string Valor(string sql)
    {
        using DbConnection cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToString(cmd.ExecuteScalar())!.Trim();
    }

    /// <summary>
    /// Returns the lowest customer code, following the same pattern as Valor.
    /// </summary>
    private static string PrimerCliente()
    {
        using DbConnection cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT {DbEngineHelper.Comillas("CodCliente")} FROM {DbEngineHelper.Comillas("Clientes")} ORDER BY 1";
        return Convert.ToString(cmd.ExecuteScalar())!.Trim();
    }
}
