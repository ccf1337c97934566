using System.IO;
using System.Text.Json;
using SolvaDor.Modules.BaseDatos.Models;

namespace SolvaDor.Modules.BaseDatos.Services;

// Qué copiar, adónde y cuándo, tal como lo ha dejado configurado el responsable.
//
// Es un fichero JSON suelto AL LADO del .exe, y no en el Registro de Windows: así también
// vale bajo Linux, donde el programa se va a correr igual.
public sealed class ConfiguracionCopias
{
    // ¿Hacer la copia automática al cerrar el programa?
    public bool CopiarAlCerrar { get; set; } = true;

    // ¿Y cada cuántas horas, estando el programa abierto? (0 = ni caso). Por defecto cada 2 h.
    public int CadaHoras { get; set; } = 2;

    // Carpeta donde se guardan las copias. Vacía = no se hacen copias (ni a mano ni automáticas).
    public string CarpetaDestino { get; set; } = "";

    // Cuántas copias se conservan: las más antiguas se borran según se van haciendo nuevas.
    public int MaximoCopias { get; set; } = 20;

    // Qué se copia.
    public ContenidoCopia Contenido { get; set; } = new();

    // Si está activado, las copias automáticas solo copian la base de datos; las demás
    // copian lo indicado en Contenido.
    public bool AutomaticasSoloBaseDatos { get; set; } = true;

    // Minutos mínimos entre dos copias automáticas de cualquier puesto (0 = sin mínimo).
    public int MinutosEntreAutomaticas { get; set; } = 60;

    // --- Último resultado, para verlo en la pantalla sin tener que buscar el registro —

    // Cuándo se hizo la última copia, haya salido bien o no.
    public DateTime? UltimaCopiaUtc { get; set; }

    /// <summary>
    /// Text of the last result, "OK " or "ERROR " followed by the message, as written by
    /// CopiasAutomaticasService.Copiar.
    /// </summary>
    public string UltimaCopiaResultado { get; set; } = "";

    /// <summary>
    /// A folder made only of spaces counts as not configured. Despite the name, this also blocks
    /// manual copies.
    /// </summary>
    public bool ListaParaAutomaticas => CarpetaDestino.Trim().Length > 0;

    // Lo que de verdad se usa en las automáticas: solo la base de datos o una copia del contenido configurado.
    public ContenidoCopia ContenidoParaAutomatica()
        => AutomaticasSoloBaseDatos ? ContenidoCopia.SoloBaseDatos() : Contenido.Clonar();
}

// Lectura y escritura del fichero, con caché: se lee el disco UNA vez.
public static class ConfiguracionCopiasService
{
    public const string NombreFichero = "copias_seguridad.json";

    /// <summary>
    /// The file is written indented so it stays readable if edited by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new() { WriteIndented = true };
    private static ConfiguracionCopias? _cache;

    public static string RutaArchivo => Path.Combine(AppContext.BaseDirectory, NombreFichero);

    public static ConfiguracionCopias Leer()
    {
        // Once the cache is set, changes to the file from outside go unseen until OlvidarCache is
        // called.
        if(_cache!=null)return _cache;
        try
        {
            // A file containing only "null" deserializes to null and falls back to the defaults.
            _cache=File.Exists(RutaArchivo)
                ? JsonSerializer.Deserialize<ConfiguracionCopias>(File.ReadAllText(RutaArchivo))??new()
                : new();
        }
        catch(Exception)
        {
            // Un fichero dañado no rompe el programa: se usan los valores por defecto.
            _cache=new();
        }
        return _cache;
    }

    public static void Guardar(ConfiguracionCopias configuracion)
    {
        // The cache is updated before writing, so the in-memory settings apply even when the write
        // fails; the write error is passed on to the caller.
        _cache=configuracion;
        File.WriteAllText(RutaArchivo,JsonSerializer.Serialize(configuracion,Opciones));
    }

    // Para que el siguiente Leer() vuelva a mirar el fichero.
    public static void OlvidarCache()
    {
        _cache=null;
    }
}
