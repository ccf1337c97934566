/*
 * Finds where the company's Anagrama.png image is read from and saved to. The company's own copy
 * sits under its files folder in WELBEVIO_Listados. If that is missing, Buscar tries older
 * "Listados" folders: a fixed Windows path and the nearest ancestor of the current and base
 * directories. DondeEscribir and Buscar take their disk checks as delegates. The *EmpresaActiva
 * wrappers bind those delegates to BuscadorImpresos disk listers and to the active AppSession
 * company. Folder and file names are matched without regard to case, so a copy with different
 * casing is still found and reused.
 */
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Impresos.Services;

public static class AnagramaDeLaEmpresa
{
    public const string NombreFichero = "Anagrama.png";

    public const string CarpetaDeImpresosDeLaEmpresa = "WELBEVIO_Listados";

    private static readonly HashSet<string> ExtensionesDeImagen =
        new(StringComparer.OrdinalIgnoreCase) { ".png", ".bmp", ".jpg", ".jpeg", ".gif", ".webp" };

    private const string NombreSinExtension = "Anagrama";

    private const string RutaHeredadaIxtanex = "C:\\FuentesIxtanex\\SolvaDor";

    /// <summary>
    /// True only for a bare file name, after trimming spaces and surrounding quotes, whose stem is
    /// Anagrama in any case and whose extension is in the image set: "\"anagrama.JPG\"" gives true,
    /// "img/Anagrama.png" gives false because of the separator.
    /// </summary>
    public static bool EsElAnagrama(string pedido)
    {
        if (string.IsNullOrWhiteSpace(pedido))
            return false;
        var limpio = pedido.Trim().Trim('"', '\'');
        if (limpio.Length == 0)
            return false;
        if (Path.IsPathRooted(limpio))
            return false;
        if (limpio.IndexOfAny(['/', '\\']) >= 0)
            return false;
        return string.Equals(Path.GetFileNameWithoutExtension(limpio), NombreSinExtension,
                   StringComparison.OrdinalIgnoreCase)
               && ExtensionesDeImagen.Contains(Path.GetExtension(limpio));
    }

    /// <summary>
    /// Builds the expected path without touching disk and returns null for a blank folder; on
    /// Windows " D:\Emp " gives D:\Emp\WELBEVIO_Listados\Anagrama.png.
    /// </summary>
    public static string? DondeVa(string? carpetaEmpresa)
    {
        if (string.IsNullOrWhiteSpace(carpetaEmpresa))
            return null;
        return Path.Combine(carpetaEmpresa.Trim(), CarpetaDeImpresosDeLaEmpresa, NombreFichero);
    }

    /// <summary>
    /// Chooses the folder first: the exact-case subfolder if it is listed, else a subfolder
    /// matching without case, else the expected name. It then reuses an existing file whose name
    /// differs only in case, taking the first in ordinal order, so a save overwrites that file
    /// rather than adding a second one. If none exists, it returns a new path in that folder.
    /// </summary>
    public static string? DondeEscribir(
        string? carpetaEmpresa,
        Func<string, IEnumerable<string>> listarCarpeta,
        Func<string, IEnumerable<string>> listarSubcarpetas)
    {
        var propia = DondeVa(carpetaEmpresa);
        if (propia is null)
            return null;

        // DondeVa always joins a directory part, so GetDirectoryName cannot return null here.
        var carpeta = Path.GetDirectoryName(propia)!;

        var carpetaReal = listarSubcarpetas(carpetaEmpresa!.Trim()).Any(c =>
                              string.Equals(c, carpeta, StringComparison.Ordinal))
                              ? carpeta
                              : BuscadorImpresos.CarpetaSinDistinguirMayusculas(carpeta, listarSubcarpetas) ?? carpeta;

        return listarCarpeta(carpetaReal)
                   .Where(f => string.Equals(Path.GetFileName(f), NombreFichero, StringComparison.OrdinalIgnoreCase))
                   .OrderBy(f => f, StringComparer.Ordinal)
                   .FirstOrDefault()
               ?? Path.Combine(carpetaReal, NombreFichero);
    }

    /// <summary>
    /// DeLaEmpresa is true when the hit came from the company folder and false when it came from
    /// one of the older sites.
    /// </summary>
    public sealed record Encontrado(string Ruta, bool DeLaEmpresa);

    public static Encontrado? Buscar(
        string? carpetaEmpresa,
        IEnumerable<string> sitiosViejos,
        Func<string, bool> existe,
        Func<string, IEnumerable<string>> listarCarpeta,
        Func<string, IEnumerable<string>> listarSubcarpetas)
    {
        var propia = DondeVa(carpetaEmpresa);
        if (propia is not null)
        {
            var hallada = existe(propia)
                ? propia
                : BuscadorImpresos.SinDistinguirMayusculas(propia, listarCarpeta, listarSubcarpetas);

            // The existence check runs again on a case-insensitive hit because the lister can
            // report a file that existe rejects, such as a zero-length one under
            // ExisteYNoEstaVacio.
            if (hallada is not null && existe(hallada))
                return new Encontrado(hallada, DeLaEmpresa: true);
        }

        // Old sites are tried in the given order, with blank entries dropped; an exact match beats
        // a case-insensitive one at any position.
        var heredada = BuscadorImpresos.PrimeraQueExista(
            sitiosViejos.Where(s => !string.IsNullOrWhiteSpace(s)),
            existe, listarCarpeta, listarSubcarpetas);
        return heredada is not null ? new Encontrado(heredada, DeLaEmpresa: false) : null;
    }

    /// <summary>
    /// Lazily yields Listados/Anagrama.png under each old root, normalized by GetFullPath. Roots
    /// that fail to normalize are skipped, and duplicates are compared without case, because the
    /// walks from the current and the base directory can reach the same root.
    /// </summary>
    public static IEnumerable<string> SitiosViejos()
    {
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raiz in RaicesDelProgramaViejas())
        {
            string lista;
            try
            {
                lista = Path.GetFullPath(Path.Combine(raiz, "Listados", NombreFichero));
            }
            catch
            {
                continue;
            }

            if (vistos.Add(lista))
                yield return lista;
        }
    }

    private static IEnumerable<string> RaicesDelProgramaViejas()
    {
        // The fixed root is offered only on Windows and only when its Listados folder exists.
        if (OperatingSystem.IsWindows() && Directory.Exists(Path.Combine(RutaHeredadaIxtanex, "Listados")))
            yield return RutaHeredadaIxtanex;

        var puntos = new[] { Environment.CurrentDirectory, AppContext.BaseDirectory };
        foreach (var punto in puntos)
        {
            DirectoryInfo? carpeta = null;
            try
            {
                carpeta = new DirectoryInfo(punto);
            }
            catch
            {
            }

            // Walks upward from each start, including the start itself, and yields the nearest
            // folder holding a Listados subfolder in any case, then stops for that start; a start
            // that fails to parse leaves carpeta null and is skipped.
            for (; carpeta is not null; carpeta = carpeta.Parent)
            {
                if (BuscadorImpresos.CarpetaSinDistinguirMayusculas(
                        Path.Combine(carpeta.FullName, "Listados"),
                        BuscadorImpresos.ListarSubcarpetasEnDisco) is not null)
                {
                    yield return carpeta.FullName;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Null when no company is active or reading the session throws; DondeVa then gives null, so
    /// writing yields no path and searching goes straight to the old sites.
    /// </summary>
    private static string? CarpetaDeLaEmpresaActiva()
    {
        try
        {
            return AppSession.HasCompany ? AppSession.CurrentCompany?.PathFicheros : null;
        }
        catch
        {
            return null;
        }
    }

    public static string? RutaParaGuardarEnLaEmpresaActiva()
        => DondeEscribir(
            CarpetaDeLaEmpresaActiva(),
            BuscadorImpresos.ListarCarpetaEnDisco,
            BuscadorImpresos.ListarSubcarpetasEnDisco);

    public static Encontrado? BuscarEnLaEmpresaActiva()
        => Buscar(CarpetaDeLaEmpresaActiva(), SitiosViejos(), ExisteYNoEstaVacio,
            BuscadorImpresos.ListarCarpetaEnDisco, BuscadorImpresos.ListarSubcarpetasEnDisco);

    public static string? PropioDeLaEmpresaActiva()
    {
        // An empty list of old sites means only the company's own file can be returned.
        var encontrado = Buscar(CarpetaDeLaEmpresaActiva(), [], ExisteYNoEstaVacio,
            BuscadorImpresos.ListarCarpetaEnDisco, BuscadorImpresos.ListarSubcarpetasEnDisco);
        return encontrado?.DeLaEmpresa == true ? encontrado.Ruta : null;
    }

    /// <summary>
    /// A zero-length file or any I/O error counts as missing, so an empty company file makes Buscar
    /// fall back to the old sites.
    /// </summary>
    private static bool ExisteYNoEstaVacio(string ruta)
    {
        try
        {
            return File.Exists(ruta) && new FileInfo(ruta).Length > 0;
        }
        catch
        {
            return false;
        }
    }
}
