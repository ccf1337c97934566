/*
 * Runs the sign-in flow for the login window. Return or the OK button starts one attempt: it
 * checks the credentials against the permissions repository, stores the user in the shared
 * session, then asks the user to pick a company. Once a company is chosen, the window logs the
 * connection, may ask the user to accept the program's limitations, sets up permissions and loads
 * the configured language. The connection log, limitations, permissions and language steps each
 * swallow their own errors. The window then hands over to the main menu, while Escape or Cancel
 * closes it.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SolvaDor.Modules.Seguridad.Repositories;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Modules.Shell.Views;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Seguridad.Views;

public partial class LoginWindow : Window
{
    /// <summary>
    /// One repository instance serves both credential validation and the company list for every
    /// attempt made in this window.
    /// </summary>
    private readonly PermisosRepository _repository = new();

    public LoginWindow()
    {
        InitializeComponent();

        // Tunnel routing lets the window see Return and Escape before the focused text box or
        // button handles them.
        AddHandler(KeyDownEvent, LoginWindow_KeyDown, RoutingStrategies.Tunnel);

        // Focus is set once the window has opened, so typing starts in the user field.
        Opened += (_, _) => UsuarioTextBox.Focus();
    }

    private async void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        await IntentarLoginAsync();
    }

    private void CancelarButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Return se marca como atendido antes de esperar el intento de entrada: así no llega también
    /// al botón enfocado y no arranca un segundo intento a la vez.
    /// </summary>
    private async void LoginWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            e.Handled = true;
            await IntentarLoginAsync();
            return;
        }

        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    private async Task IntentarLoginAsync()
    {
        // Clearing the message first keeps an earlier error from lingering after a new attempt.
        MensajeTextBlock.Text = "";

        // With the change-password box ticked, no login happens at all; only the notice is shown.
        if (CambiarPasswordCheckBox.IsChecked == true)
        {
            MensajeTextBlock.Text = "El cambio de contraseña se implementará en una siguiente fase.";
            return;
        }

        try
        {
            // A null text in either box is passed as an empty string.
            var user = _repository.ValidarUsuario(
                UsuarioTextBox.Text ?? "",
                PasswordTextBox.Text ?? "");

            if (user is null)
            {
                MensajeTextBlock.Text = "Usuario o contraseña incorrectos.";
                return;
            }

            // The session user is set before a company is chosen, so it stays set even if the
            // selection dialog is cancelled and the login window remains open.
            AppSession.SetUser(user);

            var empresas = _repository.ObtenerEmpresas();

            // With no companies, the limitations window opens in non-acceptance mode, and the
            // selection window still opens afterwards with the empty list.
            if (empresas.Count == 0)
            {
                try
                {
                    var limWindow = new LimitacionesWindow(false, null);
                    await limWindow.ShowDialog(this);
                }
                catch (Exception)
                {
                }
            }

            var empresaWindow = new EmpresaSelectionWindow(empresas);
            var empresaSeleccionada = await empresaWindow.ShowDialog<EmpresaInfo?>(this);

            // Closing the selection dialog without a choice yields null, and the login window
            // stays open for another attempt.
            if (empresaSeleccionada is null)
            {
                return;
            }

            AppSession.SetCompany(empresaSeleccionada);

            // == Registrar conexión en la vitácora ==
            try
            {
                SolvaDor.Modules.Documentos.Repositories.AccessVitacoraRepository vitRepo = new();
                vitRepo.RegistrarConexion(empresaSeleccionada.NombreEmpresa);
            }
            catch { }

            // == Acuse de recibo de las limitaciones del programa ==
            try
            {
                SolvaDor.Modules.Seguridad.Repositories.AccessAcuseLimitacionesRepository acuseRepo = new();
                string fechaHoraGuardada = acuseRepo.Leer();

                // The saved acknowledgement text read above decides whether the list must be shown
                // again.
                if (SolvaDor.Shared.Fiscal.Oficial.LimitacionesDelPrograma.HayQuePreguntar(fechaHoraGuardada))
                {
                    LimitacionesWindow ventanaLimitaciones = new LimitacionesWindow(
                        hayQueAceptar: true,
                        acuseGuardado: fechaHoraGuardada);
                    await ventanaLimitaciones.ShowDialog(this);

                    if (ventanaLimitaciones.Aceptada)
                    {
                        // The list is saved only when accepted, with the user name and a fixed
                        // version string. A non-empty result from Guardar is treated as a failure
                        // and shown in a blocking notice.
                        string avisoGuardar = acuseRepo.Guardar(user.Usuario, "1.1.000");
                        if (avisoGuardar.Length > 0)
                        {
                            var avisoWindow = new SolvaDor.Shared.Views.AvisoBloqueanteWindow(
                                "No se ha podido recordar que has leído la lista", avisoGuardar);
                            await avisoWindow.ShowDialog(this);
                        }
                    }
                }
            }
            catch (Exception) { }

            try
            {
                // The permissions context needs the chosen company code, so it can only be built
                // after selection.
                PermisosContexto.Inicializar(
                    empresaSeleccionada.Codigo,
                    user.IdUsuario,
                    user.Administrador);
            }
            catch
            {
            }

            // == Idioma de la aplicación ==
            // Al entrar al programa se consulta el idioma configurado y se carga.
            // Así el menú y el resto de ventanas nacen ya en ese idioma.
            try
            {
                SolvaDor.Modules.Tablas.ValoresPorDefecto.Repositories.AccessValoresPorDefectoRepository valRepo = new();
                string valDefectoIdioma = valRepo.Obtener().Idioma;
                // A blank setting leaves the current language in place.
                if (!string.IsNullOrWhiteSpace(valDefectoIdioma))
                    SolvaDor.Shared.I18n.LanguageService.Load(valDefectoIdioma);
            }
            catch { }

            var win = new MainMenuWindow();
            // The menu becomes the desktop lifetime's main window and is shown before this window
            // closes, so an open window remains throughout.
            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = win;
            win.Show();
            Close();
        }
        catch (Exception ex)
        {
            // Failures in validation, company loading or the selection dialog appear as plain text
            // in the message block.
            MensajeTextBlock.Text = ex.Message;
        }
    }
}
