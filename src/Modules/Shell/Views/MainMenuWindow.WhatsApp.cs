/*
 * Opens the WhatsApp simulator for node 1148 and reports it done; any other id leaves tarea
 * untouched.
 */
using SolvaDor.Modules.SoporteWhatsApp.Views;

namespace SolvaDor.Modules.Shell.Views;

public partial class MainMenuWindow
{
    /// <summary>Menú Utilidades › Simulador WhatsApp.</summary>
    partial void AbrirDeWhatsApp(int id, ref Task? tarea)
    {
        if (id != 1148) return;
        new SimuladorWhatsAppWindow().Show();
        tarea = Task.CompletedTask;
    }
}
