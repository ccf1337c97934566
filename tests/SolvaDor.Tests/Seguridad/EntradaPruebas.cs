// Se compila cuando entra en la compilación LoginWindow (espera a MainMenuWindow) y EmpresaSelectionWindow (espera a BaseDatosMantenimientoService): entonces se quita este #if.
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using SolvaDor.Modules.Seguridad.Repositories;
using SolvaDor.Modules.Seguridad.Views;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Seguridad;

/// <summary>SEG-01 y SEG-03 desde sus ventanas: la entrada y la lista de empresas del catálogo.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class EntradaPruebas(EmpresaDemo demo)
{
    /// <summary>
    /// Fills in the user and a wrong password, then clicks accept. The test requires the message
    /// text and a still-visible window, so a failed login must neither close nor hide the login
    /// window.
    /// </summary>
    [AvaloniaFact]
    public void ConUnaContrasenaQueNoEsLaEntradaLoDiceYNoSigue()
    {
        var login = new LoginWindow();
        login.Show();
        login.FindControl<TextBox>("UsuarioTextBox")!.Text = "Administrador";
        login.FindControl<TextBox>("PasswordTextBox")!.Text = "no es";

        // In Avalonia, CheckBox derives from Button, so the filter skips it; the first remaining
        // button is taken as accept. Reordering the window's buttons would change which one is
        // clicked.
        login.GetLogicalDescendants().OfType<Button>().First(b => b is not CheckBox).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal("Usuario o contraseña incorrectos.", login.FindControl<TextBlock>("MensajeTextBlock")!.Text);
        Assert.True(login.IsVisible);
    }

    [AvaloniaFact]
    public void IntroEnElBotonAceptarSoloAbreUnaEleccionDeEmpresa()
    {
        var login = new LoginWindow();
        login.Show();
        login.FindControl<TextBox>("UsuarioTextBox")!.Text = "Administrador";
        var aceptar = login.GetLogicalDescendants().OfType<Button>().First(b => b is not CheckBox);

        // A KeyDown with Return is raised on the accept button itself, with no password set.
        // Assert.Single fails if that key starts the accept path more than once and opens two
        // company choices.
        aceptar.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Return, Source = aceptar });

        Assert.Single(login.OwnedWindows);
        // The owned windows are copied with ToList so that closing them does not change the
        // collection while it is being looped.
        foreach (var w in login.OwnedWindows.ToList()) w.Close();
        login.Close();
    }

    [AvaloniaFact]
    public void LaEleccionDeEmpresaEnsenaLasDelCatalogoConLaPrimeraElegida()
    {
        // The companies come from the real catalogue repository. The demo company must be among
        // them, and the grid must open with the list's first item selected.
        var empresas = new PermisosRepository().ObtenerEmpresas();
        var ventana = new EmpresaSelectionWindow(empresas);
        ventana.Show();

        Assert.Contains(ventana.Empresas, e => e.Codigo == demo.Empresa.Codigo);
        Assert.Same(ventana.Empresas[0], ventana.FindControl<DataGrid>("EmpresasGrid")!.SelectedItem);
    }
}
