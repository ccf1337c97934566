using System;
using System.IO;

namespace SolvaDor.Shared.Fiscal.Oficial;

/// <summary>
/// Escribe un txt con las limitaciones del programa en la carpeta donde
/// está el programa.
/// </summary>
public static class LimitacionesArchivo
{
    /// Nombre del fichero, en la carpeta del programa.
    public const string NombreArchivo = "LEEME - lo que solvaDor todavia no hace.txt";

    /// <summary>
    /// BaseDirectory is the program folder, which may be read-only once installed. That is one
    /// reason Escribir can return false.
    /// </summary>
    public static string Ruta() => Path.Combine(AppContext.BaseDirectory, NombreArchivo);

    /// <summary>
    /// Escribe el fichero. Devuelve false si no se ha podido escribir.
    /// </summary>
    public static bool Escribir(string versionPrograma, DateTime hoy)
    {
        try
        {
            // WriteAllText overwrites the file, so each call replaces the previous contents with
            // the text for this version and date.
            File.WriteAllText(Ruta(),
                LimitacionesDelPrograma.Texto(versionPrograma, hoy));
            return true;
        }
        catch (Exception)
        {
            // Un fichero no puede tumbar el programa: si no se puede
            // escribir, el programa abre igual.
            return false;
        }
    }
}
