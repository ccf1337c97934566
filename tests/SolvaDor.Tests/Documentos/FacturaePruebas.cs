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
    private static FacturaeInvoiceData Factura() => new()
    {
        Emisor = new FacturaeParteData { Nif = "B12345674", NombreORazonSocial = "Emisora de Prueba S.L.", Direccion = "Calle Mayor 1", CodigoPostal = "28001", Poblacion = "Madrid", Provincia = "Madrid" },
        Receptor = new FacturaeParteData { Nif = "A58818501", NombreORazonSocial = "Cliente de Prueba S.A.", Direccion = "Gran Vía 2", CodigoPostal = "08001", Poblacion = "Barcelona", Provincia = "Barcelona" },
        Serie = "A",
        Numero = 7,
        NumeroOficial = "A-7",
        FechaEmisionIso = "2026-12-01",
        Lineas = [new FacturaeLineaData { Descripcion = "Tornillos", Cantidad = 4, PrecioUnitarioSinImpuestos = 25m, BaseImponibleLinea = 100m, TipoIva = 21m }],
    };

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
        using var cert = CertificadoPropio(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

        string firmada = FirmaFacturae.Firmar(generada.Xml, cert, DateTimeOffset.Now);

        Assert.True(FirmaFacturae.EstaFirmado(firmada));
        var comprobacion = FirmaFacturae.Comprobar(firmada);
        Assert.True(comprobacion.Valida, string.Join("; ", comprobacion.Problemas));

        var leida = FacturaeImportParser.Leer(firmada);
        Assert.Equal("B12345674", leida.NifEmisor);
        Assert.Equal(121m, leida.Total);
    }

    [Fact]
    public void UnCertificadoCaducadoNoSirveParaFirmar()
    {
        using var cert = CertificadoPropio(DateTimeOffset.Now.AddYears(-2), DateTimeOffset.Now.AddDays(-1));
        Assert.False(string.IsNullOrWhiteSpace(FirmaFacturae.MotivoCertificadoNoSirve(cert, DateTime.Now)));
    }

    [Fact]
    public void UnFicheroVacioNoSeImporta()
    {
        var error = Assert.Throws<InvalidOperationException>(() => FacturaeImportParser.Leer("  "));
        Assert.Equal("El fichero está vacío.", error.Message);
    }
}
