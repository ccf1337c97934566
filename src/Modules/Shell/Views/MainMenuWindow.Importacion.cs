using SolvaDor.Modules.Importacion.Repositories;
using SolvaDor.Modules.Importacion.ViewModels;
using SolvaDor.Modules.Importacion.Views;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Shell.Views;

public partial class MainMenuWindow
{
    /// <summary>Menú Utilidades › Importar Excel: el asistente de importación sobre la empresa abierta.</summary>
    partial void AbrirDeImportacion(int id, ref Task? tarea)
    {
        if (id != 1132) return;
        var asistente = new AsistenteViewModel(new AccessContextoImportacion(), new AccessEscritorImportacion(),
            new AlmacenPlantillasDeLaEmpresa(), AppSession.UsuarioActualOElDeWindows(),
            lotes: new RegistroLotesDeLaEmpresa());
        new AsistenteImportacionWindow(asistente).Show();
        tarea = Task.CompletedTask;
    }
}
