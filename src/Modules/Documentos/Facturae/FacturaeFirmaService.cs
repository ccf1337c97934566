// ============================================================================
//  FacturaeFirmaService.cs · firmar la Facturae generada con el certificado de la
//  empresa, o saber por qué no se ha podido.
//
//  La criptografía está en `FirmaFacturae`; aquí solo se decide qué hacer y qué
//  mensaje se le da al contable.
// ============================================================================

using System;
using System.Security.Cryptography.X509Certificates;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.Fiscal.Oficial;

namespace SolvaDor.Modules.Documentos.Facturae;

/// <summary>
/// Lo que el programa ha podido (o no) hacer con el certificado de la empresa al
/// generar una Facturae.
/// Facturae signing result, which tells a missing certificate apart from a choice not to sign.
/// </summary>
public enum EstadoFirmaFacturae
{
    /// <summary>
    /// La empresa no tiene certificado configurado (lo normal en una instalación que
    /// no usa VERI*FACTU). No es un error: la Facturae se genera sin firma; solo sirve
    /// si el cliente acepta XML sin firmar.
    /// </summary>
    SinCertificado,

    /// <summary>Firmada con el certificado de la empresa.</summary>
    Firmada,

    /// <summary>
    /// Hay certificado pero no se ha podido firmar y el contable ha elegido guardarla
    /// sin firmar. Sirve para un cliente privado; NO para FACe.
    /// </summary>
    SinFirmarPorDecision
}

/// <summary>
/// Resultado de <see cref="FacturaeFirmaService.FirmarSiHayCertificado(string)"/>.
/// Result of signing a Facturae e-invoice. Xml and Estado must be given.
/// </summary>
public sealed class FacturaeFirmada
{
    /// <summary>El XML que se guarda: firmado o, si no se ha firmado, como se generó.</summary>
    public required string Xml { get; init; }

    /// <summary>
    /// Si está firmado, quién lo ha firmado y hasta cuándo es válido su certificado --
    /// para el mensaje final. Vacío si no hay certificado configurado.
    /// </summary>
    public DatosFirmaFacturae? Datos { get; init; }

    /// <summary>Qué ha pasado realmente.</summary>
    public required EstadoFirmaFacturae Estado { get; init; }
}

/// <summary>
/// Firmar con el certificado de la empresa y preparar los textos para el contable cuando no es posible.
/// </summary>
public static class FacturaeFirmaService
{
    /// <summary>
    /// Firma el XML con el certificado configurado para VERI*FACTU y lo devuelve listo
    /// para guardar; si no hay certificado, lo devuelve tal cual.
    /// </summary>
    /// <remarks>
    /// <b>Si el certificado está configurado pero no sirve, no se salta en silencio</b>:
    /// se lanza <see cref="FacturaeNoFirmadaException"/> con el motivo.
    /// </remarks>
    public static FacturaeFirmada FirmarSiHayCertificado(string xml)
    {
        // Reads the path and password of the certificate configured for VERI*FACTU. The overload
        // below takes them, plus the clock, as parameters, so it can run without the repository or
        // the real time.
        var (ruta, contrasena) = new RegistroOficialRepository().LeerCertificado();
        return FirmarSiHayCertificado(xml, ruta, contrasena, DateTimeOffset.Now);
    }

    /// <summary>
    /// Núcleo de <see cref="FirmarSiHayCertificado(string)"/>, sin tocar el repositorio ni
    /// el reloj: ruta, contraseña y «ahora» entran por parámetro.
    /// </summary>
    /// <remarks>
    /// Aquí NO se decide qué pasa si no se puede firmar: todo lo que este método no firma
    /// (habiendo certificado) lleva un <see cref="FacturaeNoFirmadaException"/> con el motivo.
    /// La caducidad se mira antes de firmar para dar el motivo exacto.
    /// </remarks>
    public static FacturaeFirmada FirmarSiHayCertificado(string xml, string ruta, string contrasena, DateTimeOffset ahora)
    {
        // A blank or whitespace-only path means no certificate is configured. That is the only
        // case where the XML comes back unsigned without an exception.
        if (string.IsNullOrWhiteSpace(ruta))
        {
            // Es normal: hay empresas que no usan VERI*FACTU, así que no hay nada que avisar.
            return new FacturaeFirmada { Xml = xml, Estado = EstadoFirmaFacturae.SinCertificado };
        }

        X509Certificate2 certificado;
        try
        {
            // A null password is passed as an empty string. Only InvalidOperationException from
            // loading is turned into a signing message below; any other exception propagates
            // unchanged.
            certificado = CertificadoCliente.Cargar(ruta, contrasena ?? "");
        }
        catch (InvalidOperationException ex)
        {
            // Sin contraseña se añade dónde escribirla: cada ordenador guarda la suya.
            var motivo = string.IsNullOrEmpty(contrasena)
                ? T("Facturae.Firma.SinContrasena", "Este ordenador no tiene guardada la contraseña del certificado. Escríbela en Tablas → Empresas, pestaña VERI*FACTU, recuadro «Certificado electrónico para la AEAT» (se guarda en cada ordenador).") + " " + ex.Message
                : ex.Message;
            // The original exception is kept as the inner exception. The message is the common
            // prefix followed by the reason, and the hint on where to type the password comes
            // first.
            throw new FacturaeNoFirmadaException(Prefijo() + motivo, ex);
        }

        // The certificate is disposed when leaving this block, including when the exceptions below
        // are thrown. Describir is called inside it, so it reads the same certificate that signed.
        using (certificado)
        {
            // Caducado o aún no válido: motivo concreto, antes de intentar firmar.
            var problema = FirmaFacturae.MotivoCertificadoNoSirve(certificado, ahora.LocalDateTime);
            // Checked before signing so the accountant gets the exact reason, such as expired or
            // not yet valid, instead of a generic signature error. Validity is judged against the
            // local time of `ahora`. The inner exception is null because nothing has thrown yet.
            if (problema is not null)
                throw new FacturaeNoFirmadaException(Prefijo() + problema, null);

            string firmado;
            try
            {
                // The same `ahora` is used as the signing moment and stored in Momento, so the
                // signature and the final message agree.
                firmado = FirmaFacturae.Firmar(xml, certificado, ahora);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Security.Cryptography.CryptographicException)
            {
                // Only these two exception types become FacturaeNoFirmadaException; anything else
                // escapes as it is.
                throw new FacturaeNoFirmadaException(Prefijo() + ex.Message, ex);
            }

            // Se describe el mismo certificado que se ha usado, para el mensaje final.
            var d = CertificadoCliente.Describir(certificado);
            // Datos is set only on this path, so a SinCertificado result has it null. This method
            // never returns SinFirmarPorDecision.
            return new FacturaeFirmada
            {
                Xml = firmado,
                Estado = EstadoFirmaFacturae.Firmada,
                Datos = new DatosFirmaFacturae
                {
                    Titular = d.Titular,
                    Nif = d.Nif,
                    ValidoHasta = d.ValidoHasta,
                    Momento = ahora
                }
            };
        }
    }

    /// <summary>
    /// Mensaje de cara al contable, que cambia según salga firmada o no.
    /// </summary>
    public static string MensajeFinal(FacturaeFirmada f, string nifEmisor)
    {
        switch (f.Estado)
        {
            case EstadoFirmaFacturae.Firmada:
                // The fallbacks keep Format from failing if Datos is null: the holder is left
                // empty, the NIF part is omitted and the date is DateTime.MinValue. With Nif
                // "B12345678", {1} becomes " (B12345678)".
                var final = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    T("Facturae.Final.Firmada",
                      "Se ha generado el fichero Facturae, FIRMADO electrónicamente (XAdES-EPES, política de firma de Facturae 3.1) con el certificado de {0}{1}, válido hasta el {2:dd/MM/yyyy}.\n\n" +
                      "Para una administración pública, preséntalo en FACe (face.gob.es) o en el punto de entrada de su comunidad. A un cliente privado mándaselo por donde te diga."),
                    f.Datos?.Titular ?? "",
                    string.IsNullOrEmpty(f.Datos?.Nif) ? "" : " (" + f.Datos.Nif + ")",
                    f.Datos?.ValidoHasta ?? DateTime.MinValue);

                // La factura sale firmada, pero con el NIF de otra persona o entidad.
                if (f.Datos is { } d
                    && !string.IsNullOrEmpty(d.Nif)
                    && !string.IsNullOrWhiteSpace(nifEmisor)
                    && !string.Equals(Limpiar(d.Nif), Limpiar(nifEmisor), StringComparison.OrdinalIgnoreCase))
                {
                    // Appended only when both NIFs are present and still differ after Limpiar,
                    // ignoring case. "ES B-12345678" and "b12345678" both clean to "B12345678", so
                    // they raise no warning.
                    final += "\n\n" + string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        T("Facturae.Final.OtroNif", "Ojo: el certificado es de {0} y la factura la emite {1}. Es correcto si firma un representante de la empresa; si no, revisa el certificado configurado."),
                        d.Nif, nifEmisor);
                }
                return final;

            case EstadoFirmaFacturae.SinFirmarPorDecision:
                return T("Facturae.Final.SinFirmarPorDecision", "Se ha generado el fichero Facturae SIN FIRMAR, como has pedido, porque el certificado no ha servido. Así no se puede presentar en FACe: arregla el certificado en Tablas → Empresas, pestaña VERI*FACTU, y vuelve a generarlo.");

            // Covers SinCertificado and any other value of the enum.
            default:
                return T("Facturae.Final.SinCertificado", "Se ha generado el fichero Facturae SIN FIRMAR: esta empresa no tiene certificado electrónico configurado. Sirve para un cliente privado que acepte el XML sin firma, pero no para FACe.\n\nPara que el programa lo firme, pon el certificado (.pfx) en Tablas → Empresas, pestaña VERI*FACTU, recuadro «Certificado electrónico para la AEAT»: es el mismo que se usa para VERI*FACTU.");
        }
    }

    /// <summary>
    /// Texto de la pregunta antes de guardar un XML SIN FIRMAR cuando el certificado está
    /// configurado pero no se ha podido usar.
    /// </summary>
    public static string PreguntaGuardarSinFirmar(string motivo) =>
        motivo + "\n\n"
        + T("Facturae.Firma.PreguntaSinFirmar",
            "Aceptar guarda el fichero SIN FIRMAR (no servirá para FACe). Cancelar no guarda nada.");

    /// <summary>Prefijo común de los mensajes de «no se ha podido firmar».</summary>
    private static string Prefijo() =>
        T("Facturae.Firma.NoSeHaFirmado", "No se ha podido firmar la Facturae con el certificado de la empresa: ");

    /// <summary>
    /// Used only to compare NIFs, never to store them. The "ES" prefix is removed before hyphens
    /// and spaces are, so the length check counts them. "ES-B1234567" (11 chars) becomes
    /// "-B1234567" and then "B1234567". A 9-character value starting with "ES" keeps its prefix.
    /// </summary>
    private static string Limpiar(string nif)
    {
        var n = (nif ?? "").Trim().ToUpperInvariant();
        if (n.StartsWith("ES", StringComparison.Ordinal) && n.Length > 9)
            n = n[2..];
        return n.Replace("-", "").Replace(" ", "");
    }

    // Puente al sistema de idiomas (Shared/I18n): en castellano devuelve exactamente el
    // texto que hay literal en el sitio donde se usa; al cambiar el idioma lo sustituye.
    private static string T(string clave, string enCastellano) =>
        SolvaDor.Shared.I18n.LanguageService.T(clave, enCastellano);
}
