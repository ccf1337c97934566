/*
 * Manages user accounts in a window whose grid is bound to the Usuarios collection. CargarAsync
 * runs when the window opens and again after every successful save or delete. It reads the users
 * from PermisosRepository on a background task, then refills the collection after the await. The
 * create, modify and password buttons open modal dialogs that are built in code and return the
 * edited data, or null when cancelled. The data is then saved through the repository, and any
 * exception is shown in an error dialog under the users title.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SolvaDor.Modules.Seguridad.Models;
using SolvaDor.Modules.Seguridad.Repositories;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Seguridad.Views;

public partial class UsuariosWindow : Window
{
    /// <summary>
    /// One repository instance serves every load, save and delete made from this window.
    /// </summary>
    private readonly PermisosRepository _repository = new();

    /// <summary>
    /// The grid shows this collection directly, so changes to it appear in the grid without
    /// rebinding.
    /// </summary>
    public ObservableCollection<UsuarioRegistro> Usuarios { get; } = new();

    public UsuariosWindow()
    {
        InitializeComponent();
        UsuariosGrid.ItemsSource = Usuarios;
        // Loading waits for Opened so that error dialogs have a visible owner window.
        Opened += async (_, _) => await CargarAsync();
    }

    private async Task CargarAsync()
    {
        try
        {
            // The repository call runs off the UI thread, while the code after the await updates
            // the bound collection.
            List<UsuarioRegistro> usuarios = await Task.Run(_repository.ObtenerUsuarios);

            // The collection is cleared and refilled rather than replaced, because the grid keeps
            // a reference to this same instance.
            Usuarios.Clear();
            foreach (var usuario in usuarios)
            {
                Usuarios.Add(usuario);
            }
        }
        catch (Exception exception)
        {
            // A failed load leaves the collection as it was before the call.
            await DialogService.MostrarErrorAsync(this, LanguageService.T("Seguridad.Usuarios.Titulo"), exception.Message);
        }
    }

    private void SalirButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void NuevoButton_Click(object? sender, RoutedEventArgs e)
    {
        // New users start with es-ES, which is also the language the edit dialog preselects.
        var nuevo = new UsuarioRegistro { Idioma = "es-ES" };
        var resultado = await MostrarEdicionAsync(nuevo, esNuevo: true);
        if (resultado is null)
        {
            return;
        }

        try
        {
            // The list is reloaded only after the save succeeds. The grid then shows the stored
            // data, including anything the repository sets on save.
            await Task.Run(() => _repository.GuardarUsuario(resultado));
            await CargarAsync();
        }
        catch (Exception exception)
        {
            await DialogService.MostrarErrorAsync(this, LanguageService.T("Seguridad.Usuarios.Titulo"), exception.Message);
        }
    }

    private async void ModificarButton_Click(object? sender, RoutedEventArgs e)
    {
        if (UsuariosGrid.SelectedItem is not UsuarioRegistro seleccionado)
        {
            await DialogService.MostrarErrorAsync(this, LanguageService.T("Seguridad.Usuarios.Titulo"), LanguageService.T("Seguridad.Usuarios.SeleccionaUsuario"));
            return;
        }

        // The dialog edits a copy of the selected user, so a cancelled or rejected edit leaves the
        // grid item unchanged. The copy keeps Contrasena because the edit dialog only writes the
        // password for new users.
        var copia = new UsuarioRegistro
        {
            IdUsuario = seleccionado.IdUsuario,
            Usuario = seleccionado.Usuario,
            Contrasena = seleccionado.Contrasena,
            Administrador = seleccionado.Administrador,
            Idioma = seleccionado.Idioma,
            CodAlmacenDefecto = seleccionado.CodAlmacenDefecto
        };

        var resultado = await MostrarEdicionAsync(copia, esNuevo: false);
        if (resultado is null)
        {
            return;
        }

        try
        {
            await Task.Run(() => _repository.GuardarUsuario(resultado));
            await CargarAsync();
        }
        catch (Exception exception)
        {
            await DialogService.MostrarErrorAsync(this, LanguageService.T("Seguridad.Usuarios.Titulo"), exception.Message);
        }
    }

    private async void BorrarButton_Click(object? sender, RoutedEventArgs e)
    {
        if (UsuariosGrid.SelectedItem is not UsuarioRegistro seleccionado)
        {
            await DialogService.MostrarErrorAsync(this, LanguageService.T("Seguridad.Usuarios.Titulo"), LanguageService.T("Seguridad.Usuarios.SeleccionaUsuario"));
            return;
        }

        // The confirmation message inserts the user name into the localized text with
        // string.Format. The delete goes ahead only if the user confirms.
        var confirmar = await DialogService.PreguntarSiNoAsync(
            this,
            LanguageService.T("Seguridad.Usuarios.BorrarTitulo"),
            string.Format(LanguageService.T("Seguridad.Usuarios.BorrarMensaje"), seleccionado.Usuario),
            LanguageService.T("Seguridad.Usuarios.Borrar"),
            LanguageService.T("Common.Cancel"));
        if (!confirmar)
        {
            return;
        }

        try
        {
            // Deletion goes by IdUsuario alone.
            await Task.Run(() => _repository.BorrarUsuario(seleccionado.IdUsuario));
            await CargarAsync();
        }
        catch (Exception exception)
        {
            await DialogService.MostrarErrorAsync(this, LanguageService.T("Seguridad.Usuarios.Titulo"), exception.Message);
        }
    }

    private async void CambiarContrasenaButton_Click(object? sender, RoutedEventArgs e)
    {
        if (UsuariosGrid.SelectedItem is not UsuarioRegistro seleccionado)
        {
            await DialogService.MostrarErrorAsync(this, LanguageService.T("Seguridad.Usuarios.Titulo"), LanguageService.T("Seguridad.Usuarios.SeleccionaUsuario"));
            return;
        }

        var nueva = await MostrarCambioContrasenaAsync(seleccionado.Usuario);
        if (nueva is null)
        {
            return;
        }

        try
        {
            // Unlike the modify path, this changes the selected grid item itself. If the save
            // throws, the item keeps the new value in memory, because no reload follows.
            seleccionado.Contrasena = nueva;
            await Task.Run(() => _repository.GuardarUsuario(seleccionado));
            await CargarAsync();
        }
        catch (Exception exception)
        {
            await DialogService.MostrarErrorAsync(this, LanguageService.T("Seguridad.Usuarios.Titulo"), exception.Message);
        }
    }

    /// <summary>
    /// Opens the privileges window modally and does nothing after it closes.
    /// </summary>
    private async void PrivilegiosButton_Click(object? sender, RoutedEventArgs e)
    {
        var ventana = new PrivilegiosWindow();
        await ventana.ShowDialog(this);
    }

    // ===== Edición de usuario (ventana modal nueva) =====

    private async Task<UsuarioRegistro?> MostrarEdicionAsync(UsuarioRegistro usuario, bool esNuevo)
    {
        // Builds and shows a modal edit form for the given user. On accept it writes the fields
        // back into that same instance and returns it. It returns null if the dialog is closed any
        // other way. The password box starts empty and is shown only when esNuevo is true.
        var usuarioTextBox = new TextBox { Text = usuario.Usuario, Width = 260 };
        var contrasenaTextBox = new TextBox { Width = 260, PasswordChar = '*' };
        var adminCheckBox = new CheckBox
        {
            Content = LanguageService.T("Seguridad.Usuarios.CampoAdministrador"),
            IsChecked = usuario.Administrador
        };
        var idiomaCombo = new ComboBox
        {
            Width = 260,
            ItemsSource = new[] { "es-ES", "en-US", "ca-ES", "fr-FR", "gl-ES", "oc-ES" },
            SelectedItem = string.IsNullOrWhiteSpace(usuario.Idioma) ? "es-ES" : usuario.Idioma
        };
        var almacenTextBox = new TextBox { Text = usuario.CodAlmacenDefecto, Width = 260 };
        var errorTextBlock = new TextBlock { Foreground = Avalonia.Media.Brushes.DarkRed, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        // The closure sets this value only on a valid accept. Cancel or closing the window leaves
        // it null.
        UsuarioRegistro? resultado = null;

        var dialogo = new Window
        {
            Title = LanguageService.T(esNuevo ? "Seguridad.Usuarios.NuevoTitulo" : "Seguridad.Usuarios.ModificarTitulo"),
            Width = 340,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Avalonia.Media.Brushes.White
        };

        var aceptarButton = new Button { Content = LanguageService.T(esNuevo ? "Seguridad.Usuarios.BotonCrear" : "Seguridad.Usuarios.BotonGuardar"), Width = 100, Height = 32 };
        var cancelarButton = new Button { Content = LanguageService.T("Common.Cancel"), Width = 100, Height = 32 };

        aceptarButton.Click += (_, _) =>
        {
            // A blank or whitespace-only name shows an error and keeps the dialog open. No field
            // is written to the user until validation passes.
            if (string.IsNullOrWhiteSpace(usuarioTextBox.Text))
            {
                errorTextBlock.Text = LanguageService.T("Seguridad.Usuarios.ErrorNombreVacio");
                return;
            }

            // The name is stored trimmed, so "  ana " is saved as "ana".
            usuario.Usuario = usuarioTextBox.Text.Trim();
            // For existing users the password field is not shown, so their Contrasena stays as it
            // was passed in.
            if (esNuevo)
            {
                usuario.Contrasena = contrasenaTextBox.Text ?? "";
            }

            usuario.Administrador = adminCheckBox.IsChecked == true;
            // If nothing is selected, es-ES is stored.
            usuario.Idioma = idiomaCombo.SelectedItem as string ?? "es-ES";
            usuario.CodAlmacenDefecto = almacenTextBox.Text ?? "";
            // The result is set before Close, so it is already available when ShowDialog
            // completes.
            resultado = usuario;
            dialogo.Close();
        };
        cancelarButton.Click += (_, _) => dialogo.Close();

        var contenido = new StackPanel { Spacing = 10, Margin = new Avalonia.Thickness(16) };
        contenido.Children.Add(new TextBlock { Text = LanguageService.T("Seguridad.Usuarios.CampoUsuario") });
        contenido.Children.Add(usuarioTextBox);
        // New users get a password field. Existing users get a grey note in its place.
        if (esNuevo)
        {
            contenido.Children.Add(new TextBlock { Text = LanguageService.T("Seguridad.Usuarios.CampoContrasena") });
            contenido.Children.Add(contrasenaTextBox);
        }
        else
        {
            contenido.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Seguridad.Usuarios.AvisoCambiarContrasena"),
                FontSize = 11,
                Foreground = Avalonia.Media.Brushes.Gray,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
        }
        contenido.Children.Add(adminCheckBox);
        contenido.Children.Add(new TextBlock { Text = LanguageService.T("Seguridad.Usuarios.CampoIdioma") });
        contenido.Children.Add(idiomaCombo);
        contenido.Children.Add(new TextBlock { Text = LanguageService.T("Seguridad.Usuarios.CampoAlmacen") });
        contenido.Children.Add(almacenTextBox);
        contenido.Children.Add(errorTextBlock);
        contenido.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Children = { cancelarButton, aceptarButton }
        });

        dialogo.Content = contenido;

        // Control returns here only after the dialog closes, whether through accept, cancel or the
        // window frame.
        await dialogo.ShowDialog(this);
        return resultado;
    }

    // ===== Cambio de contraseña (ventana modal nueva) =====

    private async Task<string?> MostrarCambioContrasenaAsync(string nombreUsuario)
    {
        // Asks for a new password twice and returns it once both entries match. It returns null if
        // the dialog is cancelled or closed. The user name is formatted into the window title.
        var nuevaTextBox = new TextBox { Width = 220, PasswordChar = '*' };
        var confirmarTextBox = new TextBox { Width = 220, PasswordChar = '*' };
        var errorTextBlock = new TextBlock { Foreground = Avalonia.Media.Brushes.DarkRed, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        // Stays null unless accept passes the match check.
        string? resultado = null;

        var dialogo = new Window
        {
            Title = string.Format(LanguageService.T("Seguridad.Usuarios.CambiarContrasenaTitulo"), nombreUsuario),
            Width = 320,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Avalonia.Media.Brushes.White
        };

        var aceptarButton = new Button { Content = LanguageService.T("Seguridad.Usuarios.BotonCambiar"), Width = 100, Height = 32 };
        var cancelarButton = new Button { Content = LanguageService.T("Common.Cancel"), Width = 100, Height = 32 };

        aceptarButton.Click += (_, _) =>
        {
            // Null texts are treated as empty before comparing. This means two empty boxes count
            // as a match.
            if ((nuevaTextBox.Text ?? "") != (confirmarTextBox.Text ?? ""))
            {
                errorTextBlock.Text = LanguageService.T("Seguridad.Usuarios.ErrorContrasenasNoCoinciden");
                return;
            }

            // Two empty entries give an empty string here, not null, and the caller saves it as
            // the password.
            resultado = nuevaTextBox.Text ?? "";
            dialogo.Close();
        };
        cancelarButton.Click += (_, _) => dialogo.Close();

        var contenido = new StackPanel { Spacing = 10, Margin = new Avalonia.Thickness(16) };
        contenido.Children.Add(new TextBlock { Text = LanguageService.T("Seguridad.Usuarios.CampoContrasenaNueva") });
        contenido.Children.Add(nuevaTextBox);
        contenido.Children.Add(new TextBlock { Text = LanguageService.T("Seguridad.Usuarios.CampoRepiteContrasena") });
        contenido.Children.Add(confirmarTextBox);
        contenido.Children.Add(errorTextBlock);
        contenido.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Children = { cancelarButton, aceptarButton }
        });

        dialogo.Content = contenido;

        // The result is read after the modal dialog closes, so the value captured by the accept
        // handler is final.
        await dialogo.ShowDialog(this);
        return resultado;
    }
}
