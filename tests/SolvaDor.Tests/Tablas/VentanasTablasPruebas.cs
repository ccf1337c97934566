/*
 * Opens Tablas windows headless on the test company and drives them as a user would. Each test
 * seeds its tables with SQL, shows a window and pumps the Avalonia dispatcher with short delays so
 * background loads can post their results. It then acts through buttons, commands or text boxes,
 * checks the window or the database, and closes what it opened. The tables persist between tests,
 * so each test seeds its own rows. Two tests invoke GenericLookupSearchRuntime's private static
 * PatchWindow by reflection to attach the search bar behaviour to a window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using System.Reflection;
using SolvaDor.Modules.Tablas.Configuracion.Views;
using SolvaDor.Modules.Tablas.Generic.Services;
using SolvaDor.Modules.Tablas.Generic.ViewModels;
using SolvaDor.Modules.Tablas.Generic.Views;
using SolvaDor.Modules.Tablas.Secciones.Models;
using SolvaDor.Modules.Tablas.Secciones.Views;
using SolvaDor.Modules.Tablas.ValoresPorDefecto.Views;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Views;
using Xunit;

namespace SolvaDor.Tests.Tablas;

/// <summary>Las ventanas de Tablas se abren sobre la empresa de pruebas y cargan sus datos.</summary>
[Collection("EmpresaTablas")]
public class VentanasTablasPruebas : PruebaEnEmpresaTablas
{

    [AvaloniaFact]
    public async Task LasVentanasDeTablasSeAbren()
    {
        // ON CONFLICT DO NOTHING lets a rerun insert section '9' without a key error. That section
        // is the one the DocumentoSeccion detail window opens on.
        EmpresaTablas.Ejecutar("INSERT INTO \"Secciones\" (\"Seccion\", \"NombreSeccion\") VALUES ('9', 'Ventanas') ON CONFLICT DO NOTHING");

        // The view model is kept in its own variable so its Columns can be checked once the window
        // has loaded.
        var vm = new GenericTableViewModel(GenericTablesRegistry.Get("Países"),
            new GenericTableRepository(() => AppSession.CrearConexionEmpresa()), k => k);
        var ventanas = new List<Window>
        {
            new GenericTableWindow(vm, k => k),
            new SeccionesWindow(),
            new DocumentoSeccionDetalleWindow(new DocumentoSeccion { Seccion = "9", TipoDoc = 5 }, ["PDF"], esNuevo: true),
            new MigrarCodigosPaisWindow(),
            new RevisionNifWindow(),
            new ValoresPorDefectoWindow(),
        };
        // Showing the windows starts their loads. The loop runs 20 rounds of dispatcher jobs with
        // 50 ms waits, about one second in total, for that background work to come back.
        foreach (var v in ventanas) v.Show();
        // Las ventanas cargan al abrirse, en segundo plano.
        for (int i = 0; i < 20; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }

        // The check is only that no window closed itself while loading and that the Países table
        // produced a Pais column.
        Assert.All(ventanas, v => Assert.True(v.IsVisible));
        Assert.Contains(vm.Columns, c => c.FieldName == "Pais");
        foreach (var v in ventanas) v.Close();
    }

    /// <summary>Tras pasar los países a código ISO, el resultado se queda a la vista.</summary>
    [AvaloniaFact]
    public async Task AlPasarLosPaisesAIsoSeVeElResultado()
    {
        // A single country with CodHacienda 'FR' means exactly one change applies, which is where
        // the "1 país(es)" in the expected message comes from.
        EmpresaTablas.Ejecutar("DELETE FROM \"Paises\"; INSERT INTO \"Paises\" (\"CodPais\", \"Pais\", \"CodHacienda\") VALUES ('18', 'Francia', 'FR')");
        var ventana = new MigrarCodigosPaisWindow();
        ventana.Show();
        for (int i = 0; i < 5; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }

        // The apply button opens a confirmation window owned by this one. RunJobs lets it appear
        // before it is looked up.
        ventana.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, "Aplicar el cambio")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // Assert.Single fails if any other owned window is open. Clicking "Sí, cambiarlos"
        // confirms the change.
        Assert.Single(ventana.OwnedWindows).GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Sí, cambiarlos")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        for (int i = 0; i < 10; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }

        // The whole message text is compared, so changing its wording or the count breaks this
        // assertion.
        Assert.Contains(ventana.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Hecho: 1 país(es) cambiados.");
        ventana.Close();
    }

    /// <summary>Al modificar un registro y ponerle la clave de otro, el otro no se pisa.</summary>
    [AvaloniaFact]
    public async Task CambiarLaClaveAlModificarNoPisaOtroRegistro()
    {
        EmpresaTablas.Ejecutar("DELETE FROM \"Agencias\"; INSERT INTO \"Agencias\" VALUES ('A1', 'Uno'), ('A2', 'Dos')");
        var ventana = new GenericLookupWindow("Agencias", "CodAgencia", "NombreAgencia");
        ventana.Show();
        Dispatcher.UIThread.RunJobs();
        Button Boton(string nombre) => ventana.GetLogicalDescendants().OfType<Button>().First(b => b.Name == nombre);
        // Text boxes are located by a Tag equal to their field name, not by Name.
        TextBox Caja(string campo) => ventana.GetLogicalDescendants().OfType<TextBox>().First(t => campo.Equals(t.Tag));
        Assert.Equal("A1", Caja("CodAgencia").Text);

        // The commands are executed directly, not clicked. A1's key is changed to A2, the code of
        // the other existing row, and the edit is accepted.
        Boton("ModificarRegistroButton").Command!.Execute(null);
        Caja("CodAgencia").Text = "A2";
        Caja("NombreAgencia").Text = "Cambiado";
        Boton("AceptarEdicionButton").Command!.Execute(null);
        for (int i = 0; i < 5; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT string_agg(\"CodAgencia\" || '=' || \"NombreAgencia\", ',' ORDER BY \"CodAgencia\") FROM \"Agencias\"";
        // string_agg ordered by code yields "A1=Uno,A2=Dos" only if neither row changed. Had A2
        // been overwritten, its name would read "Cambiado".
        Assert.Equal("A1=Uno,A2=Dos", cmd.ExecuteScalar());
        // Any owned window opened during the edit is closed before the lookup itself.
        foreach (var w in ventana.OwnedWindows.ToList()) w.Close();
        ventana.Close();
    }

    /// <summary>
    /// La búsqueda hija de un campo enlazado se abre en el código que ya tiene el registro, y
    /// elegirlo no pisa el campo propio que se llama como el texto de la tabla enlazada (un código
    /// postal abarca varias localidades: la ciudad de la delegación es suya).
    /// </summary>
    [AvaloniaFact]
    public async Task ElegirElCodigoPostalDesdeSuBuscadorNoCambiaNiElCodigoNiLaCiudadPropia()
    {
        // The two postal codes share one town name, while delegation D1 has 08197 and its own
        // town, Valldoreix, which differs from the linked table's Ciudad. The tables are created
        // only if missing, because the base structure lacks them.
        EmpresaTablas.Ejecutar("""
            CREATE TABLE IF NOT EXISTS "CodigosPostales" ("CodPostal" varchar(10), "Ciudad" varchar(50));
            CREATE TABLE IF NOT EXISTS "Delegaciones" ("CodDelegacion" varchar(10) PRIMARY KEY, "Nombre" varchar(50), "CodPostal" varchar(10), "Ciudad" varchar(50));
            DELETE FROM "CodigosPostales"; INSERT INTO "CodigosPostales" VALUES ('08173', 'Sant Cugat del Vallès'), ('08197', 'Sant Cugat del Vallès');
            DELETE FROM "Delegaciones"; INSERT INTO "Delegaciones" VALUES ('D1', 'Norte', '08197', 'Valldoreix');
            """);
        var ventana = new GenericLookupWindow("Delegaciones", "CodDelegacion", "Nombre");
        ventana.Show();
        Dispatcher.UIThread.RunJobs();
        TextBox Caja(string campo) => ventana.GetLogicalDescendants().OfType<TextBox>().First(t => campo.Equals(t.Tag));
        // Modify mode is entered first so the linked-field button acts on the record being edited.
        ventana.GetLogicalDescendants().OfType<Button>().First(b => b.Name == "ModificarRegistroButton").Command!.Execute(null);

        // The "↗" button opens the child lookup for the postal code field, which should open on
        // the code the record already holds.
        ventana.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, "↗")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        for (int i = 0; i < 5; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        // Choosing the record on display must leave CodPostal as 08197. Ciudad must not be
        // replaced by the linked table's text of the same name.
        Assert.IsType<GenericLookupWindow>(Assert.Single(ventana.OwnedWindows)).ElegirLoQueSeEstaViendo();
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("08197", Caja("CodPostal").Text);
        Assert.Equal("Valldoreix", Caja("Ciudad").Text);
        ventana.Close();
    }

    /// <summary>
    /// El buscador de las ventanas lleva a su combo las columnas de la rejilla; el combo es el de
    /// la barra, no un selector propio de la ventana que vaya antes.
    /// </summary>
    [AvaloniaFact]
    public void ElBuscadorNoCambiaLosElementosDeOtroComboDeLaVentana()
    {
        // This combo sits before the bar, so a search that took the window's first ComboBox would
        // overwrite these items.
        var ejercicio = new ComboBox { ItemsSource = new[] { "2024", "2025" } };
        var barra = new RegistroBar();
        // The grid has one column, headed "Longitud", bound to each string's Length.
        var rejilla = new DataGrid { Columns = { new DataGridTextColumn { Header = "Longitud", Binding = new Avalonia.Data.Binding("Length") } }, ItemsSource = new[] { "uno", "dos" } };
        var ventana = new Window { Content = new StackPanel { Children = { ejercicio, barra, rejilla } } };
        ventana.Show();

        // The private static method is reached by reflection, so renaming it or changing its
        // signature fails only when this line runs.
        typeof(SolvaDor.Shared.Runtime.GenericLookupSearchRuntime).GetMethod("PatchWindow", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [ventana]);

        Assert.Equal(["2024", "2025"], ejercicio.ItemsSource!.Cast<string>());
        // The bar's CampoBusqueda receives the grid's column headers.
        Assert.Equal(["Longitud"], barra.CampoBusqueda.ItemsSource!.Cast<string>());
        ventana.Close();
    }

    /// <summary>El filtro de una tabla mira sus columnas, que se enlazan por índice («[Pais]»).</summary>
    [AvaloniaFact]
    public async Task ElFiltroAdicionalDeUnaTablaEncuentraSusFilas()
    {
        // Of the two countries, only Francia contains "Fran".
        EmpresaTablas.Ejecutar("DELETE FROM \"Paises\"; INSERT INTO \"Paises\" (\"CodPais\", \"Pais\", \"CodHacienda\") VALUES ('18', 'Francia', 'FR'), ('19', 'Italia', 'IT')");
        var ventana = new GenericTableWindow(new GenericTableViewModel(GenericTablesRegistry.Get("Países"),
            new GenericTableRepository(() => AppSession.CrearConexionEmpresa()), k => k), k => k);
        ventana.Show();
        for (int i = 0; i < 20; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        // PatchWindow is applied after the load so the grid already has its columns.
        typeof(SolvaDor.Shared.Runtime.GenericLookupSearchRuntime).GetMethod("PatchWindow", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [ventana]);

        // The filter box is found by its placeholder text. Setting Text, followed by RunJobs, is
        // enough to filter.
        ventana.GetLogicalDescendants().OfType<TextBox>().First(t => t.PlaceholderText == "Filtro adicional").Text = "Fran";
        Dispatcher.UIThread.RunJobs();

        // Exactly one row, Francia, must remain in the grid's items.
        Assert.Single(ventana.GetLogicalDescendants().OfType<DataGrid>().First().ItemsSource!.Cast<object>());
        ventana.Close();
    }
}
