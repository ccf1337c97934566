using System.Threading.Tasks;

namespace SolvaDor.Modules.Importacion.ViewModels;

/// <summary>
/// Los diálogos que el asistente pide a su ventana: elegir el fichero que se importa, elegir la
/// copia de Access en la que ensayar y dónde guardar el informe. null es que se ha cancelado.
/// </summary>
public interface IDialogosAsistente
{
    Task<string?> ElegirFicheroAsync();
    Task<string?> ElegirBaseAccessAsync();
    Task<string?> GuardarInformeAsync(string nombreSugerido);
}

/// <summary>
/// Abre otra base de datos en la que importar (una copia para ensayar): devuelve con qué leer y
/// escribir en ella. Lanza si no se puede abrir.
/// </summary>
public interface IConectorBaseDatos
{
    /// <summary>Si este equipo puede abrir bases de Access (el proveedor OLE DB solo está en Windows).</summary>
    bool AccessDisponible { get; }
    ConexionAbierta AbrirAccess(string ruta);
    ConexionAbierta AbrirPostgres(string servidor, int puerto, string baseDatos, string usuario, string clave);
}

/// <summary>Qué es cada opción del desplegable de una columna.</summary>
public enum TipoOpcion
{
    NoImportar,
    Campo,
    CpYPoblacion,
    DireccionCompleta,
    /// <summary>La asignación que ya tiene la columna, cuando no cabe en ninguna otra opción.</summary>
    Actual,
}
