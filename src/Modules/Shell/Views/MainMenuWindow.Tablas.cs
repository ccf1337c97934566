using Avalonia.Threading;
using SolvaDor.Modules.Asistente.Services;
using SolvaDor.Modules.Tablas.Configuracion.Services;
using SolvaDor.Modules.Tablas.Configuracion.Views;

namespace SolvaDor.Modules.Shell.Views;

public partial class MainMenuWindow
{
    /// <summary>Menú Tablas › Artículos › Tallas y Colores (tablas generales) y Menú Utilidades › Revisar NIF y tipo de IVA.</summary>
    partial void AbrirDeTablas(int id, ref Task? tarea)
    {
        if (id is 1145 or 1146) tarea = CatalogoVentanasPrograma.AbrirTablaGenericaAsync(this, id == 1145 ? "Tallas" : "Colores");
        if (id != 1103) return;
        new RevisionNifWindow().Show();
        tarea = Task.CompletedTask;
    }

    /// <summary>
    /// El envío automático a la AEAT arranca con el menú y se para al cerrarlo; su estado es el
    /// aviso de arriba de la ventana.
    /// </summary>
    partial void AlAbrirVerifactu()
    {
        var turno = EnvioAutomaticoVerifactu.Iniciar();
        EventHandler<EstadoAvisoVerifactu> alCambiar = (_, estado) => Dispatcher.UIThread.Post(() => Avisar(estado.TextoCorto()));
        EnvioAutomaticoVerifactu.EstadoCambiado += alCambiar;
        Avisar(EnvioAutomaticoVerifactu.Estado.TextoCorto());
        Closed += (_, _) =>
        {
            EnvioAutomaticoVerifactu.EstadoCambiado -= alCambiar;
            EnvioAutomaticoVerifactu.Detener(turno);
        };
    }
}
