using SolvaDor.Modules.Importacion.Repositories;
using SolvaDor.Modules.Importacion.ViewModels;
using SolvaDor.Modules.Importacion.Views;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Shell.Views;

public partial class MainMenuWindow
{
    /// <summary>Menú Utilidades › Importar Excel: el asistente de importación.</summary>
    partial void AbrirDeImportacion(int id, ref Task? tarea)
    {
        if (id != 1132) return;
        new AsistenteImportacionWindow(AsistenteDeImportacion()).Show();
        tarea = Task.CompletedTask;
    }

    /// <summary>
    /// El asistente empieza en la base de prueba: la empresa abierta, en un ensayo que no deja nada
    /// escrito. Para importar de verdad se conecta a una base (la de la empresa, que ya viene puesta,
    /// o una copia suya).
    /// </summary>
    public static AsistenteViewModel AsistenteDeImportacion()
    {
        var asistente = new AsistenteViewModel(new AccessContextoImportacion(), new AccessEscritorImportacion(ensayo: true),
            new AlmacenPlantillasDeLaEmpresa(), AppSession.UsuarioActualOElDeWindows(), new ConectorBaseDatosImportacion());
        if (AppConfig.MotorEmpresaActiva == MotorBaseDatos.Postgres)
        {
            var pg = AppConfig.Postgres;
            asistente.PgServidor = pg.Host;
            asistente.PgPuerto = pg.Puerto;
            asistente.PgUsuario = pg.Usuario;
            asistente.PgClave = pg.TieneContrasenaConfigurada ? pg.ObtenerContrasenaEnClaro() : "";
            asistente.PgBaseDatos = AppSession.CurrentCompany?.BaseDatosPostgres ?? "";
        }
        else
            asistente.RutaAccess = AppSession.RutaBaseDatosEmpresa;
        return asistente;
    }
}
