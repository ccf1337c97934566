/*
 * Resolves file and folder paths when names may differ in case, using delegates to list folder
 * contents. A lookup tries an exact existence check first, then a same-name match without case in
 * the same folder, then the same match in a sibling folder whose name differs only in case. Ties
 * are broken by ordinal sort, so repeated runs pick the same entry. The disk listers return empty
 * sequences for missing folders.
 */
namespace SolvaDor.Modules.Impresos.Services;

public static class BuscadorImpresos
{
    /// <summary>
    /// Runs two passes. The first returns the earliest candidate that exists exactly, so an exact
    /// hit on a later candidate beats a case-insensitive hit on an earlier one. A null candidate
    /// list acts as empty. Without a subfolder lister, only the file name's case is relaxed, never
    /// the folder's.
    /// </summary>
    public static string? PrimeraQueExista(
        IEnumerable<string> candidatas,
        Func<string, bool> existe,
        Func<string, IEnumerable<string>> listarCarpeta,
        Func<string, IEnumerable<string>>? listarSubcarpetas = null)
    {
        var ruta = candidatas?.ToList() ?? [];
        var sinSubcarpetas = listarSubcarpetas ?? (static _ => []);

        foreach (var candidata in ruta)
        {
            if (!string.IsNullOrWhiteSpace(candidata) && existe(candidata))
                return candidata;
        }

        foreach (var candidata in ruta)
        {
            var hallada = SinDistinguirMayusculas(candidata, listarCarpeta, sinSubcarpetas);
            if (hallada is not null)
                return hallada;
        }

        return null;
    }

    public static string? SinDistinguirMayusculas(
        string rutaCandidata,
        Func<string, IEnumerable<string>> listarCarpeta)
        => SinDistinguirMayusculas(rutaCandidata, listarCarpeta, static _ => []);

    /// <summary>
    /// Relaxes case for the file name and then for the last folder segment only:
    /// "/a/LISTADOS/x.png" can match "/a/listados/X.PNG", but not "/A/listados/x.png". Errors from
    /// the delegates or from path parsing give null.
    /// </summary>
    public static string? SinDistinguirMayusculas(
        string rutaCandidata,
        Func<string, IEnumerable<string>> listarCarpeta,
        Func<string, IEnumerable<string>> listarSubcarpetas)
    {
        if (string.IsNullOrWhiteSpace(rutaCandidata))
            return null;

        try
        {
            var carpeta = Path.GetDirectoryName(rutaCandidata);
            var nombre = Path.GetFileName(rutaCandidata);
            if (string.IsNullOrEmpty(carpeta) || string.IsNullOrEmpty(nombre))
                return null;

            var hallado = EnEstaCarpeta(carpeta, nombre, listarCarpeta);
            if (hallado is not null)
                return hallado;

            var otraCarpeta = CarpetaSinDistinguirMayusculas(carpeta, listarSubcarpetas);
            if (otraCarpeta is null)
                return null;

            return EnEstaCarpeta(otraCarpeta, nombre, listarCarpeta);
        }
        catch
        {
        }

        return null;
    }

    private static string? EnEstaCarpeta(
        string carpeta,
        string nombre,
        Func<string, IEnumerable<string>> listarCarpeta)
        => listarCarpeta(carpeta)
            .Where(f => string.Equals(Path.GetFileName(f), nombre, StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f, StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>
    /// Trailing separators are stripped first, so "C:\a\Listados\" looks for a sibling named
    /// Listados under C:\a; a root alone has no parent or name and gives null.
    /// </summary>
    public static string? CarpetaSinDistinguirMayusculas(
        string carpetaPedida,
        Func<string, IEnumerable<string>> listarSubcarpetas)
    {
        if (string.IsNullOrWhiteSpace(carpetaPedida))
            return null;

        try
        {
            var limpia = carpetaPedida.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var padre = Path.GetDirectoryName(limpia);
            var nombre = Path.GetFileName(limpia);
            if (string.IsNullOrEmpty(padre) || string.IsNullOrEmpty(nombre))
                return null;

            return listarSubcarpetas(padre)
                .Where(c => string.Equals(
                    Path.GetFileName(c.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                    nombre,
                    StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c, StringComparer.Ordinal)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    public static bool ExisteEnDisco(string ruta)
        => File.Exists(ruta);

    /// <summary>
    /// A missing folder yields an empty sequence instead of a DirectoryNotFoundException.
    /// </summary>
    public static IEnumerable<string> ListarSubcarpetasEnDisco(string carpeta)
        => Directory.Exists(carpeta)
            ? Directory.EnumerateDirectories(carpeta)
            : [];

    public static IEnumerable<string> ListarCarpetaEnDisco(string carpeta)
        => Directory.Exists(carpeta)
            ? Directory.EnumerateFiles(carpeta)
            : [];
}
