/*
 * Builds a sample invoice, turns it into Facturae XML with FacturaeXmlBuilder, signs it with a
 * self-signed certificate through FirmaFacturae and reads it back with FacturaeImportParser.
 * Factura supplies one line of 4 units at 25, base 100 at 21% VAT, and can also carry saved
 * totals. The other tests cover the IRPF retention, line bases with three decimals, an expired
 * certificate and empty input.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SolvaDor.Modules.Documentos.Facturae;
using SolvaDor.Shared.Documentos;
using Xunit;

namespace SolvaDor.Tests.Documentos;

/// <summary>
/// DOC-08 (exportar la factura como Facturae firmada) y COM-09 (leer la Facturae de un proveedor):
/// el XML que genera el programa, firmado con un certificado propio, se comprueba y se vuelve a leer.
/// </summary>
public class FacturaePruebas
{
    /// <summary>
    /// Each call returns a new instance, so a test can take Emisor and Receptor from it without
    /// sharing state with other tests.
    /// </summary>
    private static FacturaeInvoiceData Factura(FacturaeTotalesGuardados? totales = null) => new()
    {
        Emisor = new FacturaeParteData { Nif = "B12345674", NombreORazonSocial = "Emisora de Prueba S.L.", Direccion = "Calle Mayor 1", CodigoPostal = "28001", Poblacion = "Madrid", Provincia = "Madrid" },
        Receptor = new FacturaeParteData { Nif = "A58818501", NombreORazonSocial = "Cliente de Prueba S.A.", Direccion = "Gran Vía 2", CodigoPostal = "08001", Poblacion = "Barcelona", Provincia = "Barcelona" },
        Serie = "A",
        Numero = 7,
        NumeroOficial = "A-7",
        FechaEmisionIso = "2026-12-01",
        Lineas = [new FacturaeLineaData { Descripcion = "Tornillos", Cantidad = 4, PrecioUnitarioSinImpuestos = 25m, BaseImponibleLinea = 100m, TipoIva = 21m }],
        TotalesGuardados = totales,
    };

    /// <summary>
    /// Self-signed 2048-bit RSA certificate with SHA-256 and PKCS#1 padding over the given validity
    /// window; SERIALNUMBER carries the same NIF as Emisor. The PKCS#12 export with password "x"
    /// and reload give a separate certificate with its private key, independent of the rsa and cert
    /// objects disposed when the method returns.
    /// </summary>
    private static X509Certificate2 CertificadoPropio(DateTimeOffset desde, DateTimeOffset hasta)
    {
        using var rsa = RSA.Create(2048);
        var peticion = new CertificateRequest("CN=Emisora de Prueba S.L., SERIALNUMBER=B12345674", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = peticion.CreateSelfSigned(desde, hasta);
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12, "x"), "x");
    }

    [Fact]
    public void LaFacturaeFirmadaSeComprueba_YLaLeeElImportador()
    {
        var generada = FacturaeXmlBuilder.Generar(Factura());
        // Valid from yesterday to a year ahead, so the signing time passed as Now falls inside the
        // window.
        using var cert = CertificadoPropio(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

        string firmada = FirmaFacturae.Firmar(generada.Xml, cert, DateTimeOffset.Now);

        Assert.True(FirmaFacturae.EstaFirmado(firmada));
        var comprobacion = FirmaFacturae.Comprobar(firmada);
        Assert.True(comprobacion.Valida, string.Join("; ", comprobacion.Problemas));

        var leida = FacturaeImportParser.Leer(firmada);
        Assert.Equal("B12345674", leida.NifEmisor);
        // 121 is the base of 100 plus 21% VAT, 21.
        Assert.Equal(121m, leida.Total);
    }

    /// <summary>COM-09: la factura de un profesional trae la retención del IRPF, y se lee con ella.</summary>
    [Fact]
    public void LaRetencionDelIrpfDeLaFacturaeSeLeeConLaFactura()
    {
        // Saved totals with a 15% IRPF retention on the base of 100: 100 + 21 VAT − 15 retention =
        // 106, read back here from unsigned XML.
        var generada = FacturaeXmlBuilder.Generar(Factura(new FacturaeTotalesGuardados
        {
            Tramos = [new FacturaeTramoGuardado { TipoIva = 21m, BaseImponible = 100m, CuotaIva = 21m }],
            PorcentajeIrpf = 15m,
            RetencionIrpf = 15m,
            Total = 106m,
        }));

        var leida = FacturaeImportParser.Leer(generada.Xml);

        Assert.Equal(106m, leida.Total);
        Assert.True(leida.ProveedorUsaIrpf);
        Assert.Equal(15m, leida.PorcentajeIrpf);
        Assert.Equal(15m, leida.TotalIrpf);
    }

    /// <summary>DOC-08: con bases de línea de más de dos decimales, el bruto y la base de la Facturae cuadran.</summary>
    [Fact]
    public void ConBasesDeLineaDeTresDecimales_ElBrutoYLaBaseDeLaFacturaeCuadran()
    {
        // Three lines of 33.333 add up to 99.999; the test does not fix the rounded figure, it
        // only requires TotalGrossAmount and TotalGrossAmountBeforeTaxes to agree.
        var factura = new FacturaeInvoiceData
        {
            Emisor = Factura().Emisor,
            Receptor = Factura().Receptor,
            Serie = "A",
            Numero = 8,
            FechaEmisionIso = "2026-12-01",
            Lineas = Enumerable.Range(0, 3).Select(_ => new FacturaeLineaData
            {
                Descripcion = "Arandelas", Cantidad = 1, PrecioUnitarioSinImpuestos = 33.333m, BaseImponibleLinea = 33.333m, TipoIva = 21m,
            }).ToList(),
        };

        // Elements are matched by LocalName so the Facturae namespace does not have to be named.
        var totales = System.Xml.Linq.XDocument.Parse(FacturaeXmlBuilder.Generar(factura).Xml)
            .Descendants().Single(e => e.Name.LocalName == "InvoiceTotals");
        string Total(string nombre) => totales.Elements().Single(e => e.Name.LocalName == nombre).Value;

        Assert.Equal(Total("TotalGrossAmount"), Total("TotalGrossAmountBeforeTaxes"));
    }

    [Fact]
    public void UnCertificadoCaducadoNoSirveParaFirmar()
    {
        // The validity ended yesterday, so a non-blank reason is expected.
        using var cert = CertificadoPropio(DateTimeOffset.Now.AddYears(-2), DateTimeOffset.Now.AddDays(-1));
        Assert.False(string.IsNullOrWhiteSpace(FirmaFacturae.MotivoCertificadoNoSirve(cert, DateTime.Now)));
    }

    [Fact]
    public void UnFicheroVacioNoSeImporta()
    {
        // Input made only of whitespace counts as an empty file.
        var error = Assert.Throws<InvalidOperationException>(() => FacturaeImportParser.Leer("  "));
        Assert.Equal("El fichero está vacío.", error.Message);
    }
}
