using System.IO;
using System.Text;

namespace SolvaDor.Modules.Seguridad.Services;

/// <summary>
/// Lee el texto de un fichero de estructura .dbq. Los de siempre se escribieron en ANSI (Latin-1)
/// y los nuevos en UTF-8: si el contenido es UTF-8 válido se lee como UTF-8, y si no, como Latin-1.
/// </summary>
public static class TextoFicheroDbq
{
    public static string Leer(string ruta)
    {
        byte[] bytes = File.ReadAllBytes(ruta);
        try
        {
            // throwOnInvalidBytes: un fichero ANSI con tildes no es UTF-8 válido y cae en Latin-1.
            string texto = new UTF8Encoding(false, true).GetString(bytes);
            return texto.Length > 0 && texto[0] == '\uFEFF' ? texto.Substring(1) : texto;
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }
}
