using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SolvaDor.Modules.BaseDatos.Services;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Modules.Seguridad.Views;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Views;
using System;
using System.IO;
using System.Runtime.ExceptionServices;

namespace SolvaDor;

public class App : Application
{
    /// <summary>
    /// Si no es nula, el programa arranca como servicio de WhatsApp de esa empresa y no como entorno.
    /// </summary>
    public static string? EmpresaDelServicioWhatsApp { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Logs every first-chance Npgsql exception, even ones later caught, so the file also gathers
    /// errors that never reach the user.
    /// </summary>
    private static void ActivarDiagnosticoConcurrenciaPostgres()
    {
        AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
        {
            var tipo = e.Exception.GetType().FullName ?? string.Empty;
            // Only exception types whose full name contains "Npgsql" are written; every other
            // first-chance exception returns at once.
            if (!tipo.Contains("Npgsql", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                var ruta = Path.Combine(AppContext.BaseDirectory, "diagnostico_postgres_concurrencia.txt");
                // Each entry carries a millisecond timestamp, the type, message and stack trace,
                // and ends with a blank line so entries stay apart.
                var linea = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [POSTGRES CONCURRENCIA V1] {tipo}: {e.Exception.Message}{Environment.NewLine}{e.Exception.StackTrace}{Environment.NewLine}{Environment.NewLine}";
                // Appends from whatever thread threw; a failure to write is swallowed so that
                // logging can never raise a new exception inside the handler.
                File.AppendAllText(ruta, linea);
            }
            catch
            {
            }
        };
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Diagnostics are on when Postgres is the chosen engine or Postgres connection data exists
        // at all, even if another engine is selected.
        if (AppConfig.Motor == SolvaDor.Shared.Config.MotorBaseDatos.Postgres || AppConfig.Postgres != null)
            ActivarDiagnosticoConcurrenciaPostgres();
        LanguageService.Load("es-ES");

        // Service mode skips the keyboard helpers, the printer warm-up, the exit backup and the
        // login; it needs both a company name and a classic desktop lifetime.
        if (EmpresaDelServicioWhatsApp is { } servicioWhatsApp
            && ApplicationLifetime is IClassicDesktopStyleApplicationLifetime servicio)
        {
            SolvaDor.Modules.SoporteWhatsApp.Services.ArranqueServicioWhatsApp.Iniciar(servicio, servicioWhatsApp);
            // The base call still has to run before returning, in service mode too.
            base.OnFrameworkInitializationCompleted();
            return;
        }

        // Se arrancan aquí los ayudantes del teclado: así valen para cualquier grid o caja de texto.
        CambioDePestanaConTeclado.Iniciar();

        // Igual que arriba: el botón de calendario y la apertura al clicar valen para todos
        FechasDeLosDatePicker.Iniciar();

        // Alt+Intro es el atajo universal de Aceptar: va aquí para que valga en cualquier pantalla
        AceptarConAltIntro.Iniciar();

        // Las impresoras del sistema se leen en segundo plano para que el diálogo de imprimir salga al momento
        Shared.Services.ImpresorasDelSistema.Precalentar();

        Shared.Fiscal.Oficial.LimitacionesArchivo.Escribir(Shared.Fiscal.Oficial.Espana.Verifactu.VersionSistemaInformatico.Actual, DateTime.Today);

        // La base en uso se cierra al cerrar la aplicación, para que la copia automática se haga entonces
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime clasico)
        {
            // Backup and disconnection log run only if a company is open at exit; a failed
            // disconnection log is ignored so it cannot block closing.
            clasico.Exit += (_, _) =>
            {
                var empresa = AppSession.CurrentCompany;
                if (empresa is not null)
                {
                    CopiasAutomaticasService.CopiarAlCerrarSiProcede();
                    try { new AccessVitacoraRepository().RegistrarDesconexion(empresa.NombreEmpresa); } catch { }
                }
            };

            // An old-format settings file blocks startup: the notice becomes the only window, and
            // closing it ends the application.
            if (AppConfig.RevisionDelFichero is { } revision)
            {
                var aviso = new AvisoBloqueanteWindow(
                    "El fichero BBDD.txt tiene el formato antiguo",
                    revision.Aviso + Environment.NewLine + Environment.NewLine
                    + "El fichero está en: " + AppConfig.RutaDelFicheroBbdd);
                aviso.Closed += (_, _) => clasico.Shutdown();
                clasico.MainWindow = aviso;
            }
            else
            {
                // The first window is only assigned, not shown, because the lifetime shows
                // MainWindow itself once startup finishes.
                AbrirEntrada(clasico, mostrar: false);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Postgres arranca de primeras: si falta algo, o el catálogo todavía no exige contraseña y no lo puede
    /// hacer él solo, se le enseña a quien instala la primera vez qué le falta, con su botón para arreglarlo.
    /// Así, entrar en Access (o en un Postgres al que sí puede conectarse sin contraseña) no cambia.
    /// </summary>
    private static void AbrirEntrada(IClassicDesktopStyleApplicationLifetime desktop, bool mostrar)
    {
        var postgres = AppConfig.Postgres;
        // With no stored password the connection tries use an empty string.
        var clave = postgres?.TieneContrasenaConfigurada == true ? postgres.ObtenerContrasenaEnClaro() : "";

        // The catalog and connection checks are passed as lambdas, so the decision makes them only
        // when it needs them; the null-forgiving postgres is read there and needs connection data.
        var (decision, porQue) = ArranqueConPostgres.Decidir(
            permisosConPostgres: AppConfig.Motor == SolvaDor.Shared.Config.MotorBaseDatos.Postgres,
            esWindows: OperatingSystem.IsWindows(),
            hayFichero: AppConfig.HayFicheroBbdd,
            hayServidor: postgres != null,
            hayContrasena: postgres?.TieneContrasenaConfigurada == true,
            existeElCatalogo: () => CatalogoPermisosPostgresService.Existe(
                postgres!.Host, postgres.Puerto, postgres.Usuario, clave, "WELBEVIO_permisos"),
            errorAlEntrarEnElCatalogo: () => DbEngineHelper.ProbarConexionPostgres(
                postgres!.Host, postgres.Puerto, postgres.Usuario, clave, "WELBEVIO_permisos"));

        // Both ask-for-connection outcomes open the same window; only the warning variant gets the
        // reason text added to its message.
        if (decision is QueHacerAlArrancar.PedirConexion or QueHacerAlArrancar.PedirConexionConAviso)
        {
            PedirConexion(desktop,
                decision == QueHacerAlArrancar.PedirConexionConAviso
                    ? LanguageService.T("Postgres.Conexion.NoResponde", "No se ha podido conectar con lo que hay guardado. Revisa los datos:") + " " + porQue
                    : null,
                mostrar);
            return;
        }

        if (decision == QueHacerAlArrancar.CrearCatalogo)
        {
            var ventanaCatalogo = new CrearCatalogoPermisosWindow(
                $"{postgres!.Host}:{postgres.Puerto}", "WELBEVIO_permisos",
                () => CatalogoPermisosPostgresService.Crear(postgres.Host, postgres.Puerto, postgres.Usuario, clave, "WELBEVIO_permisos"));

            ventanaCatalogo.Closed += (_, _) =>
            {
                // Closing the catalog window without creating the catalog ends the application, as
                // there is no database to go to.
                if (!ventanaCatalogo.Creado) { desktop.Shutdown(); return; }

                // Una vez creado, se entra con su clave (vacía) y el catálogo sigue solo, como con los demás servidores
                var login = new LoginWindow();
                desktop.MainWindow = login;
                login.Show();
            };

            desktop.MainWindow = ventanaCatalogo;
            // From a later step the window has to be shown by hand, because the lifetime only
            // shows MainWindow on its own at startup.
            if (mostrar) ventanaCatalogo.Show();
            return;
        }

        // En Access, y también en un Postgres al que se puede entrar sin contraseña: el arranque de siempre
        var login2 = new LoginWindow();
        desktop.MainWindow = login2;
        if (mostrar) login2.Show();
    }

    private static void PedirConexion(IClassicDesktopStyleApplicationLifetime desktop, string? porQue, bool mostrar)
    {
        var actual = AppConfig.Postgres;
        var ventana = new ConexionPostgresWindow(actual?.Host, actual?.Puerto, actual?.Usuario, porQue);

        ventana.Closed += (_, _) =>
        {
            // Settings are written only after the window is confirmed; declining ends the
            // application.
            if (!ventana.Confirmado) { desktop.Shutdown(); return; }   // se ha dicho que no y no hay base a la que ir

            try { AppConfig.GuardarConexionPostgres(ventana.Servidor, ventana.Puerto, ventana.Usuario, ventana.Contrasena); }
            catch (Exception ex)
            {
                // If saving fails, a blocking notice replaces the window and closing it ends the
                // application, so it never goes on with unsaved data.
                var enUso = new AvisoBloqueanteWindow(
                    LanguageService.T("Postgres.Conexion.Titulo", "Conectar con PostgreSQL"),
                    LanguageService.T("Postgres.Conexion.NoSeGuarda", "La conexión funciona, pero no se ha podido guardar en") + " " + AppConfig.RutaDelFicheroBbdd + ": " + ex.Message);
                enUso.Closed += (_, _) => desktop.Shutdown();
                desktop.MainWindow = enUso;
                enUso.Show();
                return;
            }

            // Runs the whole startup decision again with the new data, now showing windows itself,
            // so it may come back to this window.
            AbrirEntrada(desktop, mostrar: true);
        };

        desktop.MainWindow = ventana;
        if (mostrar) ventana.Show();
    }
}
