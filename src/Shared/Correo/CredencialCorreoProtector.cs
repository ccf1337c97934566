/*
 * Encrypts mail credentials for storage with AES-GCM and turns them back into text. Proteger
 * derives a 32-byte key with PBKDF2-SHA256, encrypts under a fresh random nonce, and returns the
 * prefix followed by Base64 of nonce, ciphertext and tag, in that order. Desproteger reads the
 * same layout back. Desproteger returns values without the prefix unchanged, and EstaCifrado uses
 * the same prefix test to tell the two kinds of value apart.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SolvaDor.Shared.Correo
{
    public static class CredencialCorreoProtector
    {
        /// <summary>
        /// Marks the output of Proteger. Desproteger and EstaCifrado both check for it with an
        /// ordinal comparison.
        /// </summary>
        private const string Prefijo = "MEC1:";
        private const string Passphrase = "CLAVE_DE_CIFRADO_DEL_CORREO";
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("solvaDor.Correo.Salt.v1");

        /// <summary>
        /// Changing the iterations, the salt or the passphrase changes the derived key, so stored
        /// values would then fail authentication and Desproteger would return "".
        /// </summary>
        private const int Iteraciones = 100000;
        private const int TamanoClaveBytes = 32;
        private const int TamanoNonceBytes = 12;
        private const int TamanoTagBytes = 16;

        public static string Proteger(string textoPlano)
        {
            // An empty input stays empty, so "" is never stored with the prefix.
            if (string.IsNullOrEmpty(textoPlano)) return "";

            byte[] clave = DerivarClave();
            // Each call uses a new nonce, so the same password encrypts to a different string
            // every time.
            byte[] nonce = RandomNumberGenerator.GetBytes(TamanoNonceBytes);
            byte[] textoBytes = Encoding.UTF8.GetBytes(textoPlano);
            // GCM does not pad, so the ciphertext is exactly as long as the UTF-8 bytes. For
            // example, 10 bytes give 12 + 10 + 16 = 38 bytes before Base64.
            byte[] cifrado = new byte[textoBytes.Length];
            byte[] tag = new byte[TamanoTagBytes];

            using (var aesGcm = new AesGcm(clave, TamanoTagBytes))
            {
                aesGcm.Encrypt(nonce, textoBytes, cifrado, tag);
            }

            byte[] resultado = new byte[nonce.Length + cifrado.Length + tag.Length];
            Buffer.BlockCopy(nonce, 0, resultado, 0, nonce.Length);
            Buffer.BlockCopy(cifrado, 0, resultado, nonce.Length, cifrado.Length);
            Buffer.BlockCopy(tag, 0, resultado, nonce.Length + cifrado.Length, tag.Length);

            return Prefijo + Convert.ToBase64String(resultado);
        }

        public static string Desproteger(string valorAlmacenado)
        {
            if (string.IsNullOrEmpty(valorAlmacenado)) return "";
            if (!valorAlmacenado.StartsWith(Prefijo, StringComparison.Ordinal)) return valorAlmacenado;

            try
            {
                byte[] data = Convert.FromBase64String(valorAlmacenado.Substring(Prefijo.Length));
                // Anything shorter than 28 bytes (nonce plus tag) cannot hold a valid value.
                if (data.Length < TamanoNonceBytes + TamanoTagBytes) return "";

                byte[] nonce = data[..TamanoNonceBytes];
                byte[] tag = data[^TamanoTagBytes..];
                // For 38 bytes, the nonce is [0..12), the ciphertext [12..22) and the tag
                // [22..38).
                byte[] cifrado = data[TamanoNonceBytes..^TamanoTagBytes];
                byte[] textoBytes = new byte[cifrado.Length];

                byte[] clave = DerivarClave();
                using (var aesGcm = new AesGcm(clave, TamanoTagBytes))
                {
                    // Decrypt throws when the tag does not match, for example with another key or
                    // altered bytes. The catch below turns that, and bad Base64 too, into "".
                    aesGcm.Decrypt(nonce, cifrado, tag, textoBytes);
                }

                return Encoding.UTF8.GetString(textoBytes);
            }
            catch
            {
                return "";
            }
        }

        public static bool EstaCifrado(string valor)
        {
            return !string.IsNullOrEmpty(valor) && valor.StartsWith(Prefijo, StringComparison.Ordinal);
        }

        /// <summary>
        /// The full 100,000-iteration derivation runs again on every Proteger and Desproteger call.
        /// </summary>
        private static byte[] DerivarClave()
        {
            return Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(Passphrase),
                Salt,
                Iteraciones,
                HashAlgorithmName.SHA256,
                TamanoClaveBytes);
        }
    }
}
