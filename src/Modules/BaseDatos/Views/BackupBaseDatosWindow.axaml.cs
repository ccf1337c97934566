/*
 * Avalonia window that backs up and restores a PostgreSQL database through
 * PostgreSqlBackupService, using connection fields pre-filled from app configuration and the
 * active company. The backup and restore handlers follow the same sequence: read the text boxes
 * into options, validate them, disable both action buttons, await the service, then re-enable the
 * buttons in finally. The service sends its progress text to BackupLog, which posts onto the UI
 * thread, so the service may call it from any thread. Errors go to the status line, the log and an
 * error dialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SolvaDor.Modules.BaseDatos.Services;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using System;

namespace SolvaDor.Modules.BaseDatos.Views;

public partial class BackupBaseDatosWindow : Window
{
    /// <summary>
    /// One service instance is shared by the tool check, backup and restore handlers.
    /// </summary>
    private readonly PostgreSqlBackupService _backupService = new();

    public BackupBaseDatosWindow()
    {
        InitializeComponent();
        PrellenarDesdeConfiguracion();
    }

    private void PrellenarDesdeConfiguracion()
    {
        // With no Postgres configuration loaded, every box keeps its designed value.
        if (AppConfig.Postgres is not { } pg) return;

        BackupHostBox.Text = pg.Host;
        BackupPortBox.Text = pg.Puerto.ToString();
        BackupUserBox.Text = pg.Usuario;

        // The password box is filled only when a password is configured, so it can stay blank.
        if (pg.TieneContrasenaConfigurada)
            BackupPasswordBox.Text = pg.ObtenerContrasenaEnClaro();

        // The database box is filled only when a company is active and names a non-blank database.
        if (AppSession.HasCompany && !string.IsNullOrWhiteSpace(AppSession.CurrentCompany?.BaseDatosPostgres))
            BackupDatabaseBox.Text = AppSession.CurrentCompany.BaseDatosPostgres;
    }

    /// <summary>
    /// Each fallback applies only when a box's Text is null. A blank host stays an empty string
    /// after Trim and does not become "localhost". A port that fails to parse, such as "54x2",
    /// becomes 5432. The password is not trimmed.
    /// </summary>
    private PostgreSqlBackupOptions BackupOptions() => new PostgreSqlBackupOptions(
        BackupHostBox.Text?.Trim() ?? "localhost",
        int.TryParse(BackupPortBox.Text, out var port) ? port : 5432,
        BackupDatabaseBox.Text?.Trim() ?? "",
        BackupUserBox.Text?.Trim() ?? "postgres",
        BackupPasswordBox.Text ?? "");

    private void BackupLog(string text)
    {
        // Posting keeps the text box updates on the UI thread even when the service calls back
        // from a worker thread.
        Dispatcher.UIThread.Post(() =>
        {
            BackupLogBox.Text += $"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}";
            // Places the caret after the appended line so the newest entry is in view.
            BackupLogBox.CaretIndex = BackupLogBox.Text?.Length ?? 0;
        });
    }

    private async void BackupCheckTools_Click(object? sender, RoutedEventArgs e)
    {
        BackupStatusText.Text = LanguageService.T("BaseDatos.Status.Trabajando");
        try
        {
            var info = await _backupService.GetToolInfoAsync();
            // The two tool versions are shown joined with " | ".
            BackupToolsText.Text = info.PgDumpVersion + " | " + info.PgRestoreVersion;
            BackupStatusText.Text = LanguageService.T("BaseDatos.Migrar.Status.ConexionesOk");
            BackupLog("pg_dump: " + info.PgDumpPath);
            BackupLog("pg_restore: " + info.PgRestorePath);
        }
        catch (Exception ex)
        {
            BackupToolsText.Text = LanguageService.T("BaseDatos.Status.Error");
            BackupStatusText.Text = LanguageService.T("BaseDatos.Status.Error");
            BackupLog("ERROR: " + ex.Message);
            await DialogService.MostrarErrorAsync(this, LanguageService.T("BaseDatos.Status.Error"), ex.Message);
        }
    }

    private async void BackupBrowseOutput_Click(object? sender, RoutedEventArgs e)
    {
        // The suggested name has the form <database>_yyyyMMdd_HHmmss.backup, with "postgres" used
        // when the database box is blank.
        var baseName = string.IsNullOrWhiteSpace(BackupDatabaseBox.Text) ? "postgres" : BackupDatabaseBox.Text.Trim();
        var defaultName = $"{baseName}_{DateTime.Now:yyyyMMdd_HHmmss}.backup";

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = LanguageService.T("BaseDatos.Backup.Field.ArchivoDestino"),
            SuggestedFileName = defaultName,
            DefaultExtension = "backup",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Backup PostgreSQL") { Patterns = new[] { "*.backup" } }
            }
        });

        // TryGetLocalPath can return null for non-local storage, which leaves the box without
        // text; CreateBackup_Click then passes an empty path.
        if (file is not null)
            BackupOutputPathBox.Text = file.TryGetLocalPath();
    }

    private async void RestoreBrowseInput_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = LanguageService.T("BaseDatos.Backup.Field.ArchivoOrigen"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Backup PostgreSQL") { Patterns = new[] { "*.backup", "*.dump", "*.bak" } },
                new FilePickerFileType(LanguageService.T("BaseDatos.Backup.Field.TodosLosArchivos")) { Patterns = new[] { "*" } }
            }
        });

        // A cancelled picker returns an empty list, which leaves the previous path in place.
        if (files.Count == 1)
            RestoreInputPathBox.Text = files[0].TryGetLocalPath();
    }

    private async void CreateBackup_Click(object? sender, RoutedEventArgs e)
    {
        // Disabling both buttons stops backup and restore from running at the same time; finally
        // turns them back on even after a failure.
        CreateBackupButton.IsEnabled = RestoreBackupButton.IsEnabled = false;
        BackupProgress.IsIndeterminate = true;
        // Clearing the log means each run shows only its own output.
        BackupLogBox.Text = "";

        try
        {
            var options = BackupOptions();
            // Any exception from Validate is caught below, so invalid input produces the error
            // dialog rather than a service call.
            options.Validate();
            var outputPath = BackupOutputPathBox.Text?.Trim() ?? "";

            BackupStatusText.Text = LanguageService.T("BaseDatos.Status.Trabajando");
            await _backupService.CreateBackupAsync(options, outputPath, BackupLog);

            BackupStatusText.Text = LanguageService.T("BaseDatos.Backup.Status.CopiaOk");
        }
        catch (Exception ex)
        {
            BackupStatusText.Text = LanguageService.T("BaseDatos.Status.Error");
            BackupLog("ERROR: " + ex.Message);
            await DialogService.MostrarErrorAsync(this, LanguageService.T("BaseDatos.Status.Error"), ex.Message);
        }
        finally
        {
            BackupProgress.IsIndeterminate = false;
            CreateBackupButton.IsEnabled = RestoreBackupButton.IsEnabled = true;
        }
    }

    private async void RestoreBackup_Click(object? sender, RoutedEventArgs e)
    {
        // "?" is used only in the confirmation text, shown when no database name is entered.
        var target = string.IsNullOrWhiteSpace(BackupDatabaseBox.Text) ? "?" : BackupDatabaseBox.Text.Trim();
        var confirmed = await DialogService.PreguntarSiNoAsync(
            this,
            LanguageService.T("BaseDatos.Backup.Confirm.RestaurarTitulo"),
            string.Format(LanguageService.T("BaseDatos.Backup.Confirm.RestaurarMensaje"), target),
            LanguageService.T("BaseDatos.Backup.Confirm.RestaurarBoton"),
            LanguageService.T("Common.Cancel"));

        // Declining returns before any control changes, so the window stays as it was.
        if (!confirmed) return;

        CreateBackupButton.IsEnabled = RestoreBackupButton.IsEnabled = false;
        BackupProgress.IsIndeterminate = true;
        BackupLogBox.Text = "";

        try
        {
            var options = BackupOptions();
            options.Validate();
            var inputPath = RestoreInputPathBox.Text?.Trim() ?? "";

            BackupStatusText.Text = LanguageService.T("BaseDatos.Status.Trabajando");
            // IsChecked is a nullable bool, and comparing it with true treats an unset checkbox as
            // false.
            await _backupService.RestoreBackupAsync(
                options,
                inputPath,
                RestoreCreateDatabaseBox.IsChecked == true,
                RestoreCleanBox.IsChecked == true,
                BackupLog);

            BackupStatusText.Text = LanguageService.T("BaseDatos.Backup.Status.RestauracionOk");
        }
        catch (Exception ex)
        {
            BackupStatusText.Text = LanguageService.T("BaseDatos.Status.Error");
            BackupLog("ERROR: " + ex.Message);
            await DialogService.MostrarErrorAsync(this, LanguageService.T("BaseDatos.Status.Error"), ex.Message);
        }
        finally
        {
            BackupProgress.IsIndeterminate = false;
            CreateBackupButton.IsEnabled = RestoreBackupButton.IsEnabled = true;
        }
    }
}
