using SolvaDor.Modules.Asistente.Views;

namespace SolvaDor.Modules.Shell.Views;

public partial class MainMenuWindow
{
    /// <summary>El botón «Preguntar a Mía» abre el asistente.</summary>
    partial void AbrirDeAsistente(int id, ref Task? tarea)
    {
        if (id != NodoAsistente) return;
        new AsistenteWindow().Show();
        tarea = Task.CompletedTask;
    }
}
