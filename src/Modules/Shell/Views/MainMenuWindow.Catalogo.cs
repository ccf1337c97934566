using SolvaDor.Modules.Asistente.Services;

namespace SolvaDor.Modules.Shell.Views;

public partial class MainMenuWindow
{
    /// <summary>Las entradas del menú que están en el catálogo de ventanas se abren como él dice.</summary>
    partial void AbrirDelCatalogo(string clave, ref Task? tarea)
    {
        if (CatalogoVentanasPrograma.PorClave(clave) is { } entrada) tarea = entrada.Abrir(this);
    }
}
