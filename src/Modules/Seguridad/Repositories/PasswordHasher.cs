using System.Security.Cryptography;

namespace SolvaDor.Modules.Seguridad.Repositories;

/// <summary>
/// Las contraseñas de entrada de los usuarios se guardan como "PBKDF2$iteraciones$sal$hash"
/// (SHA-256, en base64). Lo que no tiene esa forma es una contraseña antigua en claro.
/// </summary>
public static class PasswordHasher
{
    private const string Prefijo = "PBKDF2$";
    private const int Iteraciones = 100000;

    public static bool EsHash(string valor) => !string.IsNullOrEmpty(valor) && valor.StartsWith(Prefijo, StringComparison.Ordinal);

    public static string Hash(string contrasena)
    {
        var sal = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(contrasena ?? "", sal, Iteraciones, HashAlgorithmName.SHA256, 32);
        return $"{Prefijo}{Iteraciones}${Convert.ToBase64String(sal)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>¿La contraseña tecleada es la guardada? Con un valor en claro, se comparan tal cual.</summary>
    public static bool Verificar(string contrasena, string guardada)
    {
        if (!EsHash(guardada)) return string.Equals(contrasena ?? "", guardada ?? "", StringComparison.Ordinal);
        var partes = guardada.Split('$');
        if (partes.Length != 4 || !int.TryParse(partes[1], out var iteraciones)) return false;
        try
        {
            var sal = Convert.FromBase64String(partes[2]);
            var esperado = Convert.FromBase64String(partes[3]);
            var hash = Rfc2898DeriveBytes.Pbkdf2(contrasena ?? "", sal, iteraciones, HashAlgorithmName.SHA256, esperado.Length);
            return CryptographicOperations.FixedTimeEquals(hash, esperado);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
