using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SolvaDor.Shared.Fiscal.Oficial;

/// <summary>
/// Carga el certificado AEAT del cliente (.pfx) y saca de él lo
/// que la presentación necesita: el NIF de su titular y su fecha
/// de caducidad.
///
/// Con un .cer (o un .crt) exportado del navegador "sin la clave
/// privada" el programa NO puede firmar ni identificarse, y hay que
/// decirlo claro en vez de dejar que falle la conexión. Por eso se
/// exige que el fichero traiga la clave: un CryptographicException
/// de la librería se traduce en un aviso que dice qué falta y cómo
/// corregirlo, no en el mensaje técnico.
/// </summary>
public static class CertificadoCliente
{
    /// <summary>
    /// Abre el certificado (con su clave privada) para usarlo.
    /// </summary>
    public static X509Certificate2 Cargar(string ruta, string contrasena)
        => Cargar(ruta, contrasena, paraConectar: false);

    /// <param name="paraConectar">
    /// True cuando el certificado vaya a usarse para conectar con el web
    /// service de la AEAT. Decide cómo se guarda la clave (véase
    /// FlagsDeCarga).
    /// </param>
    public static X509Certificate2 Cargar(string ruta, string contrasena, bool paraConectar)
    {
        // An empty or blank path means nothing is configured, so it fails with a message naming
        // where to set it rather than a file-not-found error.
        if (string.IsNullOrWhiteSpace(ruta))
            throw new InvalidOperationException(
                "No hay ningún certificado configurado. Pon la ruta del "
                + "fichero .pfx en la pestaña VERI*FACTU de la empresa.");

        if (!File.Exists(ruta))
            throw new InvalidOperationException(
                $"No se encuentra el certificado en \"{ruta}\". "
                + "Comprueba la ruta (y, si está en un disco de red, que "
                + "esté conectado).");

        X509Certificate2 cert;
        try
        {
            // The password goes straight to the PKCS#12 loader, so a wrong password surfaces only
            // as the CryptographicException caught below.
            cert = X509CertificateLoader.LoadPkcs12FromFile(
                ruta, contrasena, FlagsDeCarga(paraConectar));
        }
        catch (CryptographicException ex)
        {
            // The choice of message rests on the library's message text: "ASN1" or "corrupt" is
            // read as a file that is not a PKCS#12 with a key, and anything else as a likely wrong
            // password. The technical detail is always appended.
            throw new InvalidOperationException(
                ex.Message.Contains("ASN1", StringComparison.OrdinalIgnoreCase)
                || ex.Message.Contains("corrupt", StringComparison.OrdinalIgnoreCase)
                    ? "Ese fichero no es un certificado con clave privada "
                      + "(.pfx/.p12). Un .cer o un .crt exportado \"sin la "
                      + "clave\" no sirve para identificarse ante la AEAT: "
                      + "hay que volver a exportarlo del navegador marcando "
                      + "la clave privada. Detalle técnico: " + ex.Message
                    : "No se ha podido abrir el certificado. Lo más probable "
                      + "es que la contraseña no sea la correcta; también "
                      + "puede ser que el fichero esté dañado. Detalle "
                      + "técnico: " + ex.Message);
        }

        // A PKCS#12 can load without a private key. Such a certificate cannot sign or identify the
        // company, so it is disposed before throwing and the caller never receives it.
        if (!cert.HasPrivateKey)
        {
            cert.Dispose();
            throw new InvalidOperationException(
                "Ese certificado no lleva la clave privada, así que no sirve "
                + "para identificarse ante la AEAT. Al exportarlo desde el "
                + "navegador hay que marcar la opción de exportar la clave "
                + "privada (formato .pfx).");
        }

        return cert;
    }

    /// <summary>
    /// Carga el certificado y comprueba que no esté caducado y que ya
    /// haya empezado a valer.
    /// </summary>
    public static X509Certificate2 CargarYComprobar(string ruta, string contrasena)
        => CargarYComprobar(ruta, contrasena, paraConectar: false);

    /// <param name="paraConectar">Véase FlagsDeCarga.</param>
    public static X509Certificate2 CargarYComprobar(string ruta, string contrasena, bool paraConectar)
    {
        // Describir reads only public fields, so loading first means a bad path or password is
        // reported before any date checks.
        var cert = Cargar(ruta, contrasena, paraConectar);
        var datos = Describir(cert);

        // Each failing check disposes the certificate because the caller only gets it on success.
        // With paraConectar on Windows the persisted key is not deleted here.
        if (datos.Caducado)
        {
            cert.Dispose();
            throw new InvalidOperationException(
                $"El certificado caducó el {datos.ValidoHasta:dd/MM/yyyy}. La "
                + "AEAT no admitirá el envío: hay que renovarlo.");
        }

        // Covers a certificate whose NotBefore is still in the future, for example one issued
        // today for a later start.
        if (datos.TodaviaNoVale)
        {
            cert.Dispose();
            throw new InvalidOperationException(
                $"El certificado no empieza a valer hasta el {datos.ValidoDesde:dd/MM/yyyy}.");
        }

        return cert;
    }

    /// <summary>
    /// Flags con los que se carga el certificado.
    ///
    /// En Windows, cuando se va a conectar con la AEAT, la clave se
    /// guarda en el almacén del usuario (PersistKeySet | UserKeySet);
    /// al terminar se puede borrar con LiberarClaveDeConexion.
    ///
    /// En el resto de casos se usa un contenedor efímero
    /// (EphemeralKeySet), que no deja huella.
    /// </summary>
    public static X509KeyStorageFlags FlagsDeCarga(bool paraConectar)
        => FlagsDeCarga(paraConectar, OperatingSystem.IsWindows());

    /// <summary>
    /// The overload that takes esWindows lets the choice be tested without depending on the running
    /// OS. Exportable is always set.
    /// </summary>
    public static X509KeyStorageFlags FlagsDeCarga(bool paraConectar, bool esWindows)
    {
        var flags = X509KeyStorageFlags.Exportable;

        // Persisting the key in the user store is the only option that leaves a container behind,
        // which is why LiberarClaveDeConexion exists. On other systems paraConectar makes no
        // difference.
        if (paraConectar && esWindows)
            return flags | X509KeyStorageFlags.PersistKeySet
                         | X509KeyStorageFlags.UserKeySet;

        return flags | X509KeyStorageFlags.EphemeralKeySet;
    }

    /// <summary>
    /// Borra del almacén de Windows la clave de un certificado cargado con
    /// PersistKeySet (véase FlagsDeCarga), para que no quede un contenedor
    /// de clave persistente en el perfil del usuario.
    ///
    /// Solo actúa en Windows y cuando la clave es un RSACng. Si no se
    /// consigue borrarla, no pasa nada.
    /// </summary>
    public static void LiberarClaveDeConexion(X509Certificate2? certificado)
    {
        // A null certificate is accepted so the call can sit in a finally block whether or not
        // loading succeeded.
        if (certificado is null || !OperatingSystem.IsWindows())
            return;

        try
        {
            // GetRSAPrivateKey returns a new key object, hence the using. Non-RSA keys and non-CNG
            // providers are left untouched.
            using var clave = certificado.GetRSAPrivateKey();
            if (clave is RSACng cng)
                cng.Key.Delete();
        }
        catch (Exception)
        {
            // No se consigue borrarla; se queda como estaba.
        }
    }

    /// <summary>
    /// ¿Es un certificado de sello? Se decide por el sujeto: si lleva
    /// "SELLO" o "SEAL" (sin distinguir mayúsculas).
    /// </summary>
    private static bool EsCertificadoDeSello(string sujeto)
        => sujeto.Contains("SELLO", StringComparison.OrdinalIgnoreCase)
           || sujeto.Contains("SEAL", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lee los datos que el programa necesita del certificado, sin
    /// tocar su clave privada.
    /// </summary>
    public static DatosCertificado Describir(X509Certificate2 certificado)
    {
        // An empty Subject or Issuer gives empty fields rather than an exception, so only a null
        // certificate throws.
        if (certificado is null) throw new ArgumentNullException(nameof(certificado));

        // Un DN trae tantos campos separados por comas como tenga
        // el nombre. Buscar entre todos los campos por clave es lo
        // único que no falla con los certificados reales.
        var sujeto = certificado.Subject ?? "";

        return new DatosCertificado
        {
            Titular = CampoDn(sujeto, "CN"),
            Nif = NormalizarNif(CampoDn(sujeto, "SERIALNUMBER")),
            Emisor = CampoDn(certificado.Issuer ?? "", "CN"),
            ValidoDesde = certificado.NotBefore,
            ValidoHasta = certificado.NotAfter,
            TieneClavePrivada = certificado.HasPrivateKey,
            EsDeSello = EsCertificadoDeSello(sujeto)
        };
    }

    /// Valor de un campo concreto dentro de un DN
    /// ("CN=..., SERIALNUMBER=..."), respetando las comillas y las
    /// barras invertidas con las que se escapan las comas dentro de
    /// un valor.
    private static string CampoDn(string dn, string campo)
    {
        // The first field whose key matches wins. With several CN entries only the first is
        // returned.
        foreach (var parte in PartirDn(dn))
        {
            var igual = parte.IndexOf('=');
            // A part with no '=' or starting with '=' has no key and is skipped.
            if (igual <= 0) continue;

            if (string.Equals(parte[..igual].Trim(), campo,
                StringComparison.OrdinalIgnoreCase))
            {
                // Quotes are usually already consumed by PartirDn, so this Trim('"') only catches
                // stray quotes left at the ends.
                return parte[(igual + 1)..].Trim().Trim('"');
            }
        }
        return "";
    }

    /// Parte un DN por las comas, sin partir las que vayan dentro
    /// de un valor entre comillas ni las escapadas con barra
    /// invertida.
    private static List<string> PartirDn(string dn)
    {
        var resultado = new List<string>();
        var actual = new StringBuilder();
        var entreComillas = false;

        for (int i = 0; i < dn.Length; i++)
        {
            var c = dn[i];

            // A backslash copies the next character literally and drops the backslash, so "A\,B"
            // becomes "A,B". A trailing lone backslash is kept as an ordinary character.
            if (c == '\\' && i + 1 < dn.Length)
            {
                actual.Append(dn[i + 1]);
                i++;
                continue;
            }

            // Quote characters are not copied into the value. They only toggle whether commas
            // split.
            if (c == '"') { entreComillas = !entreComillas; continue; }

            if (c == ',' && !entreComillas)
            {
                resultado.Add(actual.ToString());
                actual.Clear();
                continue;
            }

            actual.Append(c);
        }

        // A trailing empty field is dropped. An empty DN gives an empty list.
        if (actual.Length > 0) resultado.Add(actual.ToString());
        return resultado;
    }

    /// Deja el NIF en mayúsculas, sin prefijos de cédula
    /// ("IDCES-B12345678" → "B12345678") y solo con letras y dígitos.
    private static string NormalizarNif(string? valor)
    {
        var nif = (valor ?? "").Trim().ToUpperInvariant();

        // Se queda con lo que va detrás del último guion
        // ("IDCES-B12345678"); un NIF no lleva guiones dentro.
        int guion = nif.LastIndexOf('-');
        // A hyphen in last position is ignored, so "B123-" keeps the whole string and the hyphen
        // is removed by the filter below.
        if (guion >= 0 && guion + 1 < nif.Length)
            nif = nif[(guion + 1)..];

        // For example " idces-b1234567-8 " becomes "8", because only the text after the last
        // hyphen is kept.
        return new string(nif.Where(char.IsLetterOrDigit).ToArray());
    }
}
