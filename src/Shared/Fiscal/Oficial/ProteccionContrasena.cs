using System;
using System.Security.Cryptography;
using System.Text;

namespace SolvaDor.Shared.Fiscal.Oficial;

/// <summary>
/// Guarda y lee contraseñas cifradas en la base de datos.
///
/// Es cifrado y no resumen porque la contraseña hay que poder
/// recuperarla para usarla.
///
/// El formato lleva una marca para saber si lo que se lee está cifrado
/// o es de antes: lo que no lleva marca se guardó en claro y se
/// devuelve tal cual.
///
/// La clave sale de un texto de aquí mismo pasado por PBKDF2. No
/// protege de nadie que tenga el código en la mano; protege del que
/// solo lee la base de datos.
/// </summary>
public static class ProteccionContrasena
{
    /// <summary>
    /// The salt is fixed, so the same seed always gives the same key and stored values stay
    /// readable across runs.
    /// </summary>
    private static readonly byte[] Sal =
        Encoding.UTF8.GetBytes("solvaDor.Verifactu.518");

    /// <summary>Marca del formato anterior (AES-CBC). Lo que ya estaba
    /// guardado con él sigue leyéndose; lo nuevo va con el de debajo.</summary>
    private const string MarcaVieja = "P1:";

    /// <summary>Marca del formato nuevo (AES-GCM), que es el que se usa
    /// al guardar.</summary>
    private const string Marca = "P2:";

    private const int TamanoNonce = 12;   // tamaño recomendado para GCM
    private const int TamanoEtiqueta = 16;

    /// <summary>
    /// Cifra una contraseña para guardarla. Un valor vacío se queda vacío,
    /// para no guardar un cifrado de la nada.
    ///
    /// Es cifrado, no resumen: se puede recuperar con Desproteger.
    /// </summary>
    public static string Proteger(string textoClaro, string semilla)
    {
        // Only null or "" return empty. Whitespace alone is still encrypted.
        if (string.IsNullOrEmpty(textoClaro)) return "";

        // Un nonce nuevo en cada cifrado: si se repitiera, GCM dejaría
        // de ser seguro.
        var nonce = RandomNumberGenerator.GetBytes(TamanoNonce);
        var claro = Encoding.UTF8.GetBytes(textoClaro);
        // GCM adds no padding, so the ciphertext has exactly as many bytes as the UTF-8 plaintext.
        var cifrado = new byte[claro.Length];
        var etiqueta = new byte[TamanoEtiqueta];

        using var aes = new AesGcm(Clave(semilla), TamanoEtiqueta);
        aes.Encrypt(nonce, claro, cifrado, etiqueta);

        // nonce + etiqueta + cifrado, en ese orden. Desproteger parte
        // siempre por ahí, así que no se puede cambiar sin cambiar los dos.
        var todo = new byte[nonce.Length + etiqueta.Length + cifrado.Length];
        Buffer.BlockCopy(nonce, 0, todo, 0, nonce.Length);
        Buffer.BlockCopy(etiqueta, 0, todo, nonce.Length, etiqueta.Length);
        Buffer.BlockCopy(cifrado, 0, todo, nonce.Length + etiqueta.Length, cifrado.Length);

        // The base64 uses only letters, digits, "+", "/" and "=", so the "P2:" prefix cannot be
        // mistaken for part of the payload.
        return Marca + Convert.ToBase64String(todo);
    }

    /// <summary>
    /// Lee la contraseña de la base. Acepta los dos formatos cifrados y
    /// el texto en claro de antes, que se devuelve tal cual.
    /// </summary>
    public static string Desproteger(string guardado, string semilla)
    {
        // Trim means a plaintext password stored with surrounding spaces comes back without them.
        var fila = (guardado ?? "").Trim();
        if (fila.Length == 0) return "";

        if (fila.StartsWith(Marca, StringComparison.Ordinal))
            return DesprotegerGcm(fila[Marca.Length..], semilla);

        if (fila.StartsWith(MarcaVieja, StringComparison.Ordinal))
            return DesprotegerCbcAntiguo(fila[MarcaVieja.Length..], semilla);

        // Lo que no va marcado se guardó en claro.
        return fila;
    }

    /// <summary>
    /// Formato nuevo: nonce + etiqueta + cifrado, en AES-GCM. Cualquier
    /// cambio de los bytes o de la clave hace que el descifrado falle,
    /// y entonces se devuelve vacío: más vale no tener la contraseña
    /// que tenerla corrupta.
    /// </summary>
    private static string DesprotegerGcm(string base64, string semilla)
    {
        try
        {
            var todo = Convert.FromBase64String(base64);
            // A length equal to nonce plus tag would mean an empty password, which Proteger never
            // stores, so it is treated as invalid.
            if (todo.Length <= TamanoNonce + TamanoEtiqueta) return "";

            var nonce = new byte[TamanoNonce];
            var etiqueta = new byte[TamanoEtiqueta];
            var cifrado = new byte[todo.Length - TamanoNonce - TamanoEtiqueta];
            Buffer.BlockCopy(todo, 0, nonce, 0, TamanoNonce);
            Buffer.BlockCopy(todo, TamanoNonce, etiqueta, 0, TamanoEtiqueta);
            Buffer.BlockCopy(todo, TamanoNonce + TamanoEtiqueta, cifrado, 0, cifrado.Length);

            var claro = new byte[cifrado.Length];
            using var aes = new AesGcm(Clave(semilla), TamanoEtiqueta);
            // A wrong seed or altered bytes make Decrypt throw on the tag check, and the catch
            // below turns that into "".
            aes.Decrypt(nonce, cifrado, etiqueta, claro);

            return Encoding.UTF8.GetString(claro);
        }
        catch (Exception)
        {
            // Any failure, including bad base64, returns "". The caller cannot tell "not set" from
            // "unreadable".
            return "";
        }
    }

    /// <summary>
    /// Formato anterior: AES-CBC con el IV en los primeros 16 bytes. Se
    /// conserva solo para las contraseñas ya guardadas; no se cifra nada
    /// nuevo con ello.
    /// </summary>
    private static string DesprotegerCbcAntiguo(string base64, string semilla)
    {
        try
        {
            var todo = Convert.FromBase64String(base64);
            using var aes = Aes.Create();
            aes.Key = Clave(semilla);
            // This reuses TamanoEtiqueta only because it equals 16, the AES block and IV size.
            // Changing the tag size would break reading this format.
            var iv = new byte[TamanoEtiqueta];
            if (todo.Length <= iv.Length) return "";
            Buffer.BlockCopy(todo, 0, iv, 0, iv.Length);
            aes.IV = iv;

            using var des = aes.CreateDecryptor();
            var claro = des.TransformFinalBlock(todo, iv.Length, todo.Length - iv.Length);
            return Encoding.UTF8.GetString(claro);
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// ¿Está cifrada la contraseña que hay guardada? Basta con mirar si
    /// lleva una de las dos marcas.
    /// </summary>
    public static bool EstaProtegida(string? guardado)
    {
        // The check looks only at the prefix, so a plaintext password that happens to start with
        // "P1:" or "P2:" is reported as protected and would be decrypted as one.
        var fila = (guardado ?? "").Trim();
        return fila.StartsWith(Marca, StringComparison.Ordinal)
               || fila.StartsWith(MarcaVieja, StringComparison.Ordinal);
    }

    /// <summary>
    /// 20 000 PBKDF2-SHA256 iterations producing 32 bytes, which is an AES-256 key. Changing any of
    /// these values makes every stored password unreadable.
    /// </summary>
    private static byte[] Clave(string semilla)
        => Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes("solvaDor:" + semilla), Sal, 20_000,
            HashAlgorithmName.SHA256, 32);
}
