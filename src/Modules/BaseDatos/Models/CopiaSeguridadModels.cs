using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolvaDor.Modules.BaseDatos.Models;

/// <summary>
/// Qué partes de la empresa se incluyen en la copia.
/// </summary>
public sealed class ContenidoCopia
{
    public bool BaseDatos { get; set; } = true;
    public bool Adjuntos { get; set; } = true;          // Documentacion\Adjuntos: albaranes, presupuestos y facturas PDF
    public bool Listados { get; set; } = true;          // Documentacion\Excel, Word y WordFechas
    public bool Remesas { get; set; } = true;           // Documentacion\Remesas y CuaderniosExcel
    public bool ImagenesArticulos { get; set; } = true; // Documentacion\ArticulosFotos

    /// <summary>
    /// Catálogo y configuración del programa. No son datos de negocio, pero sí cambian cómo se pinta
    /// el programa.
    /// </summary>
    public bool CatalogoYConfiguracion { get; set; } = true;

    /// <summary>
    /// Copies every flag into a new instance, so the clone can be edited without touching the
    /// original.
    /// </summary>
    public ContenidoCopia Clonar() => new()
    {
        BaseDatos = BaseDatos, Adjuntos = Adjuntos, Listados = Listados, Remesas = Remesas,
        ImagenesArticulos = ImagenesArticulos, CatalogoYConfiguracion = CatalogoYConfiguracion
    };

    /// <summary>
    /// Keeps CatalogoYConfiguracion on while every file folder is off, so a database-only copy
    /// still carries the catalog and settings.
    /// </summary>
    public static ContenidoCopia SoloBaseDatos() => new() { BaseDatos = true, Adjuntos = false, Listados = false, Remesas = false, ImagenesArticulos = false, CatalogoYConfiguracion = true };

    /// <summary>
    /// Lists the chosen parts in a fixed order, for example "base de datos, adjuntos"; with every
    /// flag off it returns "(nada)" rather than an empty string.
    /// </summary>
    public string Resumen()
    {
        var partes = new List<string>();
        if (BaseDatos) partes.Add("base de datos");
        if (Adjuntos) partes.Add("adjuntos");
        if (Listados) partes.Add("listados");
        if (Remesas) partes.Add("remesas");
        if (ImagenesArticulos) partes.Add("imágenes");
        if (CatalogoYConfiguracion) partes.Add("catálogo y configuración");
        return partes.Count == 0 ? "(nada)" : string.Join(", ", partes);
    }
}

/// <summary>
/// Un fichero del paquete y su huella (sha256).
/// </summary>
public sealed class FicheroCopia
{
    /// <summary>
    /// Always '/' as separator, whatever the separator on the machine that made the copy.
    /// </summary>
    public string Ruta { get; set; } = "";      // Relativa a la raíz (adjuntos/x.pdf), siempre con '/'
    public long Bytes { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// El manifiesto que lleva dentro cada ZIP (copia.json).
/// </summary>
public sealed class ManifiestoCopia
{
    public const string NombreFichero = "copia.json";
    /// <summary>
    /// Version defaults to this value, so every manifest built here is stamped with the current
    /// format.
    /// </summary>
    public const int VersionActual = 1;

    public int Version { get; set; } = VersionActual;
    public string Programa { get; set; } = "solvaDor";
    public string VersionPrograma { get; set; } = "";
    public DateTime FechaUtc { get; set; }
    public string FechaTexto { get; set; } = "";   // Legible, en la zona en que se hizo la copia
    public string CodigoEmpresa { get; set; } = "";
    public string NombreEmpresa { get; set; } = "";

    /// <summary>"Access" o "PostgreSQL": el motor de la empresa que hizo la copia.</summary>
    public string Motor { get; set; } = "";

    /// <summary>
    /// Empty when the engine is Access; RutaBaseDatos and NombreBaseDatos are the Access
    /// counterparts.
    /// </summary>
    public string BaseDatosPostgres { get; set; } = "";
    public string RutaBaseDatos { get; set; } = "";     // Solo Access: la ruta relativa a la raíz del árbol
    public string NombreBaseDatos { get; set; } = "";   // Solo Access (breve, para reconocerla de un vistazo)

    /// <summary>Carpeta de la empresa en el equipo que hizo la copia.</summary>
    public string CarpetaEmpresaOriginal { get; set; } = "";

    public string Motivo { get; set; } = "";
    public string Usuario { get; set; } = "";
    public string Equipo { get; set; } = "";
    public ContenidoCopia Contenido { get; set; } = new();

    public long TotalBytes { get; set; }
    public int UsuariosConectados { get; set; }
    public List<FicheroCopia> Ficheros { get; set; } = new();

    /// <summary>
    /// Computed from Ficheros, so it is never written to copia.json and can never disagree with the
    /// list.
    /// </summary>
    [JsonIgnore]
    public int TotalFicheros => Ficheros.Count;
}

/// <summary>Lo que devuelve GestorCopiaSeguridad.Crear: si falla, un mensaje que el botón puede enseñar
/// tal cual.</summary>
public sealed class ResultadoCopia
{
    public bool Correcto { get; set; }
    public string Mensaje { get; set; } = "";
    public string RutaZip { get; set; } = "";
    public long Bytes { get; set; }
    public int Ficheros { get; set; }
    public TimeSpan Duracion { get; set; }
    /// <summary>
    /// Getter only: warnings are added to the list, which is never replaced.
    /// </summary>
    public List<string> Avisos { get; } = new();
}

/// <summary>Una copia guardada en disco, para la lista de Herramientas del sistema / Restaurar.</summary>
public sealed class CopiaExistente
{
    public string Ruta { get; set; } = "";
    public string Nombre { get; set; } = "";
    /// <summary>
    /// Set from the manifest only when it could be read.
    /// </summary>
    public DateTime Fecha { get; set; }            // Del manifiesto si se pudo leer
    public long Bytes { get; set; }
    public int NumeroFicheros { get; set; }
    public string Empresa { get; set; } = "";
    public string Motor { get; set; } = "";
    public string Motivo { get; set; } = "";
    public string Contenido { get; set; } = "";
    public string Puesto { get; set; } = "";  // Quién hizo la copia, para reconocerla sin abrirla
    /// <summary>
    /// Empty means the copy can be restored straight away.
    /// </summary>
    public string Problema { get; set; } = ""; // No vacío: está ahí pero no se puede restaurar de seguido

    /// <summary>
    /// Recomputed from Bytes on every read.
    /// </summary>
    public string TamanoTexto => CopiaSeguridadTextos.Tamano(Bytes);
}

/// <summary>
/// Tamaños legibles en B, KB, MB y GB (múltiplos de 1.024).
/// </summary>
public static class CopiaSeguridadTextos
{
    /// <summary>
    /// Divides by 1024 at each step; KB shows no decimals, MB one and GB two, in the current
    /// culture. For example 1536 bytes is "2 KB" and 1572864 bytes is "1.5 MB" in an English
    /// culture.
    /// </summary>
    public static string Tamano(long bytes)
    {
        // Below 1024 the raw count is shown with no culture formatting, such as "512 B".
        if (bytes < 1024) return bytes + " B";
        var kb = bytes / 1024.0;
        if (kb < 1024) return kb.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " KB";
        var mb = kb / 1024.0;
        if (mb < 1024) return mb.ToString("N1", System.Globalization.CultureInfo.CurrentCulture) + " MB";
        // GB is the largest unit, so a terabyte shows as a GB figure above 1024.
        return (mb / 1024.0).ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " GB";
    }
}
