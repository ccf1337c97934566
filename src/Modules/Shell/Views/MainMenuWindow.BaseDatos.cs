using SolvaDor.Modules.BaseDatos.Services;
using SolvaDor.Modules.BaseDatos.Views;

namespace SolvaDor.Modules.Shell.Views;

public partial class MainMenuWindow
{
    /// <summary>Menú Utilidades › Base de datos › Copias de seguridad.</summary>
    partial void AbrirDeBaseDatos(int id, ref Task? tarea)
    {
        if (id != 1099) return;
        new CopiasSeguridadWindow().Show();
        tarea = Task.CompletedTask;
    }

    /// <summary>Las copias automáticas cada N horas se programan al abrirse la empresa.</summary>
    partial void AlAbrirCopias() => CopiasAutomaticasService.ReajustarTemporizador();
}
