/*
 * Collects Access-to-PostgreSQL migration settings from the window's controls, prefills the server
 * fields from application configuration, and passes them to a MigrationService for a connection
 * test or a full migration. Both buttons go through Run, which locks the buttons, clears the log,
 * builds and validates the options, and then shows the returned status or reports the error. Log
 * lines are timestamped and posted to the UI thread, and migration progress drives the progress
 * bar and status text.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using SolvaDor.Modules.BaseDatos.Services;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.BaseDatos.Views;

public partial class MigrarAccessPostgresWindow : Window
{
    private readonly MigrationService _service = new();

    public MigrarAccessPostgresWindow()
    {
        InitializeComponent();
        PrellenarDesdeConfiguracion();
    }

    private void PrellenarDesdeConfiguracion()
    {
        // Without Postgres configuration, none of the fields are prefilled.
        if (AppConfig.Postgres is null) return;

        var pg = AppConfig.Postgres;
        HostBox.Text = pg.Host;
        PortBox.Text = pg.Puerto.ToString();
        UserBox.Text = pg.Usuario;

        // The stored password is copied in only when one is configured.
        if (pg.TieneContrasenaConfigurada)
            PgPasswordBox.Text = pg.ObtenerContrasenaEnClaro();
    }

    private async void Browse_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = SolvaDor.Shared.I18n.LanguageService.T("BaseDatos.Field.RutaAccess"),
            AllowMultiple = false,
            FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("Access") { Patterns = ["*.accdb", "*.mdb"] }]
        });

        // Cancelling the picker yields no files and keeps the current path; TryGetLocalPath gives
        // null for non-local items.
        if (files.Count == 1)
            AccessPathBox.Text = files[0].TryGetLocalPath();
    }

    /// <summary>
    /// Fallbacks apply only to null text: a blank host trims to "" rather than becoming localhost,
    /// while an unparsable port such as "abc" becomes 5432.
    /// </summary>
    private MigrationOptions Options() => new()
    {
        AccessPath = AccessPathBox.Text?.Trim() ?? "",
        AccessPassword = AccessPasswordBox.Text ?? "",
        Host = HostBox.Text?.Trim() ?? "localhost",
        Port = int.TryParse(PortBox.Text, out var port) ? port : 5432,
        AdminDatabase = AdminDbBox.Text?.Trim() ?? "postgres",
        Username = UserBox.Text?.Trim() ?? "postgres",
        PostgreSqlPassword = PgPasswordBox.Text ?? "",
        TargetDatabase = TargetDbBox.Text?.Trim() ?? "",
        Schema = SchemaBox.Text?.Trim() ?? "public",
        IncludeData = StructureAndDataRadio.IsChecked == true,
        DropExistingTables = DropExistingBox.IsChecked == true
    };

    /// <summary>
    /// Posting makes Log callable from service callbacks on any thread; moving the caret to the end
    /// keeps the newest line in view.
    /// </summary>
    private void Log(string t) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    { LogBox.Text += $"[{DateTime.Now:HH:mm:ss}] {t}{Environment.NewLine}"; LogBox.CaretIndex = LogBox.Text?.Length ?? 0; });

    private async void Test_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e) => await Run(async o =>
    {
        await _service.TestAsync(o, Log, CancellationToken.None);
        return SolvaDor.Shared.I18n.LanguageService.T("BaseDatos.Migrar.Status.ConexionesOk");
    });

    private async void Migrate_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The confirmation runs before Run, so declining leaves the log, buttons and progress
        // untouched; a blank target shows as "?".
        if (DropExistingBox.IsChecked == true)
        {
            var target = string.IsNullOrWhiteSpace(TargetDbBox.Text) ? "?" : TargetDbBox.Text.Trim();
            if (!await DialogService.PreguntarSiNoAsync(
                this,
                SolvaDor.Shared.I18n.LanguageService.T("BaseDatos.Migrar.Confirm.RecrearTitulo"),
                string.Format(SolvaDor.Shared.I18n.LanguageService.T("BaseDatos.Migrar.Confirm.RecrearMensaje"), target),
                SolvaDor.Shared.I18n.LanguageService.T("BaseDatos.Migrar.Confirm.RecrearBoton"),
                SolvaDor.Shared.I18n.LanguageService.T("Common.Cancel")))
                return;
        }

        await Run(async o =>
        {
            // Progress<T> created here captures the UI context, so its callback can set controls
            // directly.
            var progress = new Progress<MigrationProgress>(x =>
            {
                Progress.Value = x.Percent;
                StatusText.Text = x.Message;
            });
            await _service.MigrateAsync(o, Log, progress, CancellationToken.None);
            return SolvaDor.Shared.I18n.LanguageService.T("BaseDatos.Migrar.Status.MigracionOk");
        });
    }

    private async Task Run(Func<MigrationOptions, Task<string>> action)
    {
        TestButton.IsEnabled = MigrateButton.IsEnabled = false;
        Progress.Value = 0;
        LogBox.Text = "";
        try
        {
            var o = Options();
            // An exception from Validate reaches the catch before any service call is made.
            o.Validate();
            StatusText.Text = SolvaDor.Shared.I18n.LanguageService.T("BaseDatos.Status.Trabajando");
            StatusText.Text = await action(o);
            // Only success sets 100; after a failure the bar stays where it stopped.
            Progress.Value = 100;
        }
        catch (Exception ex)
        {
            StatusText.Text = SolvaDor.Shared.I18n.LanguageService.T("BaseDatos.Status.Error");
            Log("ERROR: " + ex.Message);
            // The second entry logs the full exception text, including inner exceptions and stack
            // trace.
            Log(ex.ToString());
            await DialogService.MostrarErrorAsync(this, SolvaDor.Shared.I18n.LanguageService.T("BaseDatos.Status.Error"), ex.Message);
        }
        finally { TestButton.IsEnabled = MigrateButton.IsEnabled = true; }
    }
}
