/*
 * Drives MainMenuWindow headlessly against the shared demo company. It checks which menus the
 * permission tree shows and what opening certain nodes does. PermisosContexto, AppSession and
 * SolvaDorRuntimeContext hold global state, so each test sets them first. The tests that change
 * them for another company put the demo company back in a finally block.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolvaDor.Modules.Dashboard.Views;
using SolvaDor.Modules.Seguridad.Models;
using SolvaDor.Modules.Seguridad.Repositories;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Modules.Seguridad.Views;
using SolvaDor.Modules.Shell.Views;
using SolvaDor.Modules.Tablas.Generic.ViewModels;
using SolvaDor.Modules.Tablas.Generic.Views;
using SolvaDor.Shared.Context;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Arranque;

/// <summary>
/// SEG-03 termina en el menú principal: sus menús salen del árbol de permisos, y lo que un usuario
/// tiene oculto (permiso "0") no aparece.
/// </summary>
[Collection(EmpresaDemo.Coleccion)]
public class MenuPrincipalPruebas(EmpresaDemo demo)
{
    /// <summary>
    /// Reads the first Menu in the window's logical tree and returns its top-level item headers in
    /// order. This throws if the window has no Menu or if a header is not a string.
    /// </summary>
    private static List<string> Menus(MainMenuWindow ventana) =>
        ventana.GetLogicalDescendants().OfType<Menu>().First().Items.OfType<MenuItem>().Select(m => (string)m.Header!).ToList();

    [AvaloniaFact]
    public void ElAdministradorVeTodosLosMenusDelArbol()
    {
        PermisosContexto.Inicializar(demo.Empresa.Codigo, demo.Usuario.IdUsuario, esAdministrador: true);
        var menus = Menus(new MainMenuWindow());
        // Assert.Equal compares the two sequences item by item, so the menus must match the root's
        // children both in text and in order.
        Assert.Equal(CatalogoPermisos.MenuRaiz.Hijos.Select(n => n.Texto), menus);
    }

    [AvaloniaFact]
    public void UnMenuOcultoAlUsuarioNoSaleYLoDemasSi()
    {
        // Uses a separate company code so that the permission rows written here never touch the
        // demo company's rows.
        const string empresa = "MENU_PRUEBA";
        var repositorio = new PermisosRepository();
        var usuario = repositorio.ObtenerUsuarios().First(u => !u.Administrador);
        // ClaveDe splits the node into the three keys (form, sub-form, item) that a permission row
        // is stored under.
        var tablas = MainMenuWindow.Nodo(38)!;
        var (f, s, i) = CatalogoPermisos.ClaveDe(tablas);
        // Any rows left from an earlier run are deleted first, so the only permission saved is the
        // single "0" row below.
        repositorio.BorrarTodosLosPermisos(empresa, usuario.IdUsuario);
        repositorio.GuardarPermiso(new PermisoRegistro
        {
            CodEmpresa = empresa, CodUsuario = usuario.IdUsuario,
            CodFormulario = f, CodSubFormulario = s, CodItemSubFormulario = i, CodPermiso = "0",
        });
        try
        {
            PermisosContexto.Inicializar(empresa, usuario.IdUsuario, esAdministrador: false);
            var menus = Menus(new MainMenuWindow());
            Assert.DoesNotContain(tablas.Texto, menus);
            // A second node must still show, which proves that only the hidden node was removed
            // and not the whole menu.
            Assert.Contains(MainMenuWindow.Nodo(45)!.Texto, menus);
        }
        finally
        {
            repositorio.BorrarTodosLosPermisos(empresa, usuario.IdUsuario);
            // Resets the global permission context, so later tests do not start with this
            // non-administrator user.
            PermisosContexto.Limpiar();
        }
    }

    [AvaloniaFact]
    public async Task UnaEntradaSinVentanaLoDiceEnElAviso()
    {
        PermisosContexto.Inicializar(demo.Empresa.Codigo, demo.Usuario.IdUsuario, esAdministrador: true);
        var ventana = new MainMenuWindow();
        // Opening node 1006 is awaited and then the notice is looked for among the main window's
        // own TextBlocks.
        await ventana.AbrirNodoAsync(1006);
        Assert.Contains(ventana.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Esta opción todavía no está disponible.");
    }

    /// <summary>IMP-05: Ventas › CRM › Panel abre el Dashboard del CRM con las cifras de la empresa.</summary>
    [AvaloniaFact]
    public async Task ElPanelDelCrmAbreElDashboard()
    {
        AppSession.SetCompany(demo.Empresa);
        PermisosContexto.Inicializar(demo.Empresa.Codigo, demo.Usuario.IdUsuario, esAdministrador: true);
        var abiertas = new List<Window>();
        // The class handler records every window opened from here on. Disposing it at the end of
        // the test removes the handler.
        using var _ = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => abiertas.Add(w));

        await new MainMenuWindow().AbrirNodoAsync(1066);

        // Exactly one DashboardWindow must have opened, and its KPIs must not be empty for the
        // demo company.
        var panel = Assert.Single(abiertas.OfType<DashboardWindow>());
        Assert.NotEmpty(panel.Datos!.Kpis);
        panel.Close();
    }

    /// <summary>TAB-06: Tablas › Artículos › Tallas abre la tabla general de tallas, y la talla que se da de alta queda en la base.</summary>
    [AvaloniaFact]
    public async Task TallasDelMenuAbreSuTablaYDaDeAlta()
    {
        AppSession.SetCompany(demo.Empresa);
        PermisosContexto.Inicializar(demo.Empresa.Codigo, demo.Usuario.IdUsuario, esAdministrador: true);
        // Deletes XXL first so that adding it again does not clash with a row left by an earlier
        // run.
        EmpresaDePrueba.Ejecutar("DELETE FROM \"Tallas\" WHERE \"CodTalla\" = 'XXL'");
        GenericTableWindow? tabla = null;
        using var _ = Window.WindowOpenedEvent.AddClassHandler<GenericTableWindow>((w, _) => tabla = w);
        var menu = new MainMenuWindow();
        menu.Show();

        // The opening task is kept and awaited only after the table window closes, so the test can
        // use the table while the task is still running.
        var abierta = menu.AbrirNodoAsync(1145);
        // Runs the queued dispatcher work so the table window opens and the handler can capture
        // it.
        Dispatcher.UIThread.RunJobs();
        var vm = Assert.IsType<GenericTableViewModel>(tabla!.DataContext);
        // Waits for the columns to load, checking up to 40 times with 50 ms between checks (about
        // 2 s), before adding a row.
        for (int i = 0; i < 40 && vm.Columns.Count == 0; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        await vm.NewAsync();
        vm.SelectedGridRow!["CodTalla"] = "XXL";
        vm.SelectedGridRow!["Descripcion"] = "Muy grande";
        await vm.AcceptAsync();
        tabla.Close();
        await abierta;
        menu.Close();

        // Reads the row straight from the company database, so the assertion checks what was
        // actually stored and not what the view model holds.
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT \"Descripcion\" FROM \"Tallas\" WHERE \"CodTalla\" = 'XXL'";
        Assert.Equal("Muy grande", cmd.ExecuteScalar());
    }

    /// <summary>SEG-03: tras Utilidades › Cambiar empresa, los datos de la empresa que leen los documentos son los de la elegida.</summary>
    [AvaloniaFact]
    public async Task TrasCambiarDeEmpresaLosDatosDeLaEmpresaSonLosDeLaElegida()
    {
        // Activar sets up another company whose Configuracion table holds a known NIF and makes it
        // the current company. The test then captures that company and switches back to the demo
        // company.
        EmpresaDePrueba.Activar("SEGCAMBIO", "Otra empresa", "seguridad_cambio",
            "CREATE TABLE \"Configuracion\" (\"NIF\" varchar(20)); INSERT INTO \"Configuracion\" VALUES ('B87654324')");
        var otra = AppSession.CurrentCompany!;
        AppSession.SetCompany(demo.Empresa);
        var permisos = new PermisosRepository();
        // The other company is deleted before it is created, so a row left from an earlier run
        // cannot cause a duplicate.
        permisos.BorrarEmpresa(otra.Codigo);
        permisos.CrearEmpresa(otra);
        PermisosContexto.Inicializar(demo.Empresa.Codigo, demo.Usuario.IdUsuario, esAdministrador: true);
        // Reloads the runtime context with the demo company, so the final NIF can only come from
        // the company chosen in the dialog.
        await SolvaDorRuntimeContext.Current.RecargarAsync();
        var ventana = new MainMenuWindow();
        try
        {
            ventana.Show();
            // Not awaited yet, because the selection dialog stays open as an owned window until
            // the test picks a row and clicks "Elegir".
            var cambio = ventana.AbrirNodoAsync(1105);
            var eleccion = Assert.Single(ventana.OwnedWindows.OfType<EmpresaSelectionWindow>());
            eleccion.FindControl<DataGrid>("EmpresasGrid")!.SelectedItem = eleccion.Empresas.Single(e => e.Codigo == otra.Codigo);
            eleccion.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Elegir").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await cambio;

            Assert.Equal("B87654324", SolvaDorRuntimeContext.Empresa.Nif);
        }
        finally
        {
            // Puts back the demo company, its runtime context and its administrator permissions,
            // and removes the other company. This runs even when an assertion fails.
            ventana.Close();
            AppSession.SetCompany(demo.Empresa);
            await SolvaDorRuntimeContext.Current.RecargarAsync();
            permisos.BorrarEmpresa(otra.Codigo);
            PermisosContexto.Inicializar(demo.Empresa.Codigo, demo.Usuario.IdUsuario, esAdministrador: true);
        }
    }
}
