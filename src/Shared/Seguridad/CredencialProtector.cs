using System.Security.Cryptography;
using System.Text;

namespace SolvaDor.Shared.Seguridad;

/// <summary>
/// La contraseña de PostgreSQL de BBDD.txt: "MDB1:" + base64(nonce 12 ‖ cifrado ‖ etiqueta 16),
/// AES-GCM con una clave derivada por PBKDF2, como el resto de protectores del programa.
/// Un valor sin el prefijo es texto en claro y se devuelve tal cual.
/// </summary>
public static class CredencialProtector
{
    private const string Prefijo = "MDB1:";
    private const string Frase = "CLAVE_DE_CIFRADO_DE_LA_BASE_DE_DATOS";
    private static readonly byte[] Sal = Encoding.UTF8.GetBytes("solvaDor.BaseDatos.Salt.v1");

    public static string Proteger(string textoPlano) => ProtectorAesGcm.Proteger(textoPlano, Prefijo, Frase, Sal);

    public static string Desproteger(string valorAlmacenado) => ProtectorAesGcm.Desproteger(valorAlmacenado, Prefijo, Frase, Sal);
}

/// <summary>
/// Los secretos de la empresa guardados en su base (clave de WELBEVIO, de Azure, de WhatsApp):
/// "MCF1:" + AES-GCM. Un valor sin el prefijo es texto en claro.
/// </summary>
public static class CredencialConfiguracionProtector
{
    private const string Prefijo = "MCF1:";
    private const string Frase = "CLAVE_DE_CIFRADO_DE_LA_CONFIGURACION";
    private static readonly byte[] Sal = Encoding.UTF8.GetBytes("solvaDor.Configuracion.Salt.v1");

    public static string Proteger(string textoPlano) => ProtectorAesGcm.Proteger(textoPlano, Prefijo, Frase, Sal);

    public static string Desproteger(object? valorAlmacenado)
        => ProtectorAesGcm.Desproteger(valorAlmacenado is null or DBNull ? "" : Convert.ToString(valorAlmacenado) ?? "", Prefijo, Frase, Sal);

    public static bool EstaCifrado(string valor) => !string.IsNullOrEmpty(valor) && valor.StartsWith(Prefijo, StringComparison.Ordinal);
}

internal static class ProtectorAesGcm
{
    private const int Iteraciones = 100000;
    private const int Nonce = 12;
    private const int Etiqueta = 16;

    private static byte[] Clave(string frase, byte[] sal)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(frase), sal, Iteraciones, HashAlgorithmName.SHA256, 32);

    internal static string Proteger(string textoPlano, string prefijo, string frase, byte[] sal)
    {
        if (string.IsNullOrEmpty(textoPlano)) return "";
        var nonce = RandomNumberGenerator.GetBytes(Nonce);
        var claro = Encoding.UTF8.GetBytes(textoPlano);
        var cifrado = new byte[claro.Length];
        var etiqueta = new byte[Etiqueta];
        using (var aes = new AesGcm(Clave(frase, sal), Etiqueta)) aes.Encrypt(nonce, claro, cifrado, etiqueta);
        return prefijo + Convert.ToBase64String([.. nonce, .. cifrado, .. etiqueta]);
    }

    internal static string Desproteger(string valor, string prefijo, string frase, byte[] sal)
    {
        if (string.IsNullOrEmpty(valor)) return "";
        if (!valor.StartsWith(prefijo, StringComparison.Ordinal)) return valor;
        try
        {
            var datos = Convert.FromBase64String(valor[prefijo.Length..]);
            if (datos.Length < Nonce + Etiqueta) return "";
            var claro = new byte[datos.Length - Nonce - Etiqueta];
            using var aes = new AesGcm(Clave(frase, sal), Etiqueta);
            aes.Decrypt(datos[..Nonce], datos[Nonce..^Etiqueta], datos[^Etiqueta..], claro);
            return Encoding.UTF8.GetString(claro);
        }
        catch
        {
            return "";
        }
    }
}
