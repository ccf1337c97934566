using SolvaDor.Modules.Asistente.Services;
using SolvaDor.Modules.Asistente.Views;
using SolvaDor.Modules.Tablas.ValoresPorDefecto.Repositories;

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

    /// <summary>Con «Cargar el reconocimiento de voz al iniciar» (valores por defecto), el modelo se carga ya, de fondo.</summary>
    partial void AlAbrirAsistente()
    {
        Opened += (_, _) =>
        {
            if (new AccessValoresPorDefectoRepository().Obtener().CargarVozAlIniciar)
                ReconocimientoVozService.PrecargarSiConfiguradoEnSegundoPlano();
        };
    }
}
