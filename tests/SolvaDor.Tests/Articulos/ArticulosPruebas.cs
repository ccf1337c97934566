// Estas pruebas esperan a que entren en la compilación las clases de las que tiran (AccessConciliacionBancariaRepository,
// EfectosViewModel, GeneracionRecibosAlFacturarService, ArticulosViewModel, AccessMateriasPrimasRepository), que a su vez
// esperan a AccessAsientoRepository, AccessInmovilizadoRepository y AccessAnaliticaRepository (Contabilidad) y a
// AccessClienteRepository y AccessProveedorRepository (Clientes). Cuando entren, se quita este #if.
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Modules.Articulos.ViewModels;
using SolvaDor.Modules.Articulos.Views;
using SolvaDor.Modules.Clientes.Views;
using SolvaDor.Shared.Controls;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Articulos;

/// <summary>La ficha de artículos (ART-01) y sus materias primas (ART-05).</summary>
[Collection(EmpresaDemo.Coleccion)]
public class ArticulosPruebas
{
    /// <summary>
    /// xUnit builds a new instance for every test, so EstructuraAlDia.Aplicar runs before each one.
    /// The EmpresaDemo argument is only taken so the class joins the shared collection.
    /// </summary>
    public ArticulosPruebas(EmpresaDemo _) { SolvaDor.Tests.Clientes.EstructuraAlDia.Aplicar(); }

    [AvaloniaFact]
    public void Da_de_alta_un_articulo_y_sin_codigo_no_lo_guarda()
    {
        var vm = new ArticulosViewModel();
        int antes = vm.ArticuloGridRows.Count;

        vm.NuevoRegistroCommand.Execute(null);
        Assert.True(vm.IsEnEdicion);
        // Accepting with no code must leave the form in edit mode and must not add a row to the
        // grid.
        vm.AceptarEdicionCommand.Execute(null);
        // Sin código: el aviso del programa y la ficha sigue en edición, sin guardar nada.
        Assert.True(vm.IsEnEdicion);
        Assert.Equal(antes, vm.ArticuloGridRows.Count);

        // Adds the first 8 hex digits of a new Guid, upper-cased, to the prefix, for example "PRU"
        // + "1A2B3C4D". This gives a different code on every run, so repeated runs never collide.
        string codigo = "PRU" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        vm.CodigoArticulo = codigo;
        vm.NombreArticulo = "Artículo de prueba";
        // The price is typed as text with a comma as the decimal separator, the way a user enters
        // it.
        vm.Pvp1 = "12,50";
        vm.AceptarEdicionCommand.Execute(null);

        Assert.False(vm.IsEnEdicion);
        // Codes are compared after Trim on both sides, because the stored code is read back
        // trimmed.
        Assert.Contains(vm.ArticuloGridRows, r => r.GetString("CodArticulo").Trim() == codigo);
        Assert.Equal(codigo, vm.CodigoArticulo);
    }

    /// <summary>ART-01: al modificar la ficha, la descripción nueva se guarda en la tabla de artículos.</summary>
    [AvaloniaFact]
    public void Modifica_la_descripcion_de_un_articulo_y_queda_guardada()
    {
        var vm = new ArticulosViewModel();
        string codigo = "PRD" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        vm.NuevoRegistroCommand.Execute(null);
        vm.CodigoArticulo = codigo;
        vm.NombreArticulo = "Descripción de alta";
        vm.AceptarEdicionCommand.Execute(null);

        // ModificarRegistro edits the current record, which is still the article just created.
        vm.ModificarRegistroCommand.Execute(null);
        vm.NombreArticulo = "Descripción cambiada";
        vm.AceptarEdicionCommand.Execute(null);

        Assert.False(vm.IsEnEdicion);
        // Reads the article through the repository, so the check is made against the table and not
        // against the view model.
        var guardado = new AccessArticuloRepository().ObtenerTodos().Single(a => a.Codigo.Trim() == codigo);
        Assert.Equal("Descripción cambiada", guardado.Nombre);
    }

    /// <summary>ART-01: en la ventana, desde la pestaña de datos, «Eliminar» y «Borrar definitivamente» borran el artículo y sus equivalencias.</summary>
    [AvaloniaFact]
    public async Task Borra_un_articulo_desde_su_ficha_con_sus_equivalencias()
    {
        var abiertas = new List<Window>();
        using var vigia = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => abiertas.Add((Window)s!));
        var vm = new ArticulosViewModel();
        var ventana = new ArticulosWindow { DataContext = vm };
        ventana.Show();
        await Esperar();
        string codigo = "PRB" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        // Uses the first existing article as the equivalence. This makes the delete warning count
        // exactly 1 equivalence.
        string equivalente = new AccessArticuloRepository().ObtenerTodos().First().Codigo.Trim();
        vm.NuevoRegistroCommand.Execute(null);
        vm.CodigoArticulo = codigo;
        vm.NombreArticulo = "Artículo para borrar";
        vm.AceptarEdicionCommand.Execute(null);
        vm.EquivalenciaInput = equivalente;
        vm.AnadirEquivalenciaCommand.Execute(null);

        // Switches to the second tab, the data tab, before the delete command runs from the record
        // bar.
        ventana.GetLogicalDescendants().OfType<TabControl>().First().SelectedIndex = 1;
        ventana.GetLogicalDescendants().OfType<RegistroBar>().Single().EliminarButton.Command!.Execute(null);
        await Esperar();
        // Takes the most recently opened window as the confirmation question, so its text is
        // checked before answering.
        var pregunta = abiertas.Last();
        Assert.Contains(pregunta.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Se va a borrar el artículo " + codigo + ", y con él 1 equivalencias.") == true);
        pregunta.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Borrar definitivamente")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Esperar();

        Assert.DoesNotContain(new AccessArticuloRepository().ObtenerTodos(), a => a.Codigo.Trim() == codigo);
        // The deleted code must also be gone from the other article's list of equivalences.
        Assert.DoesNotContain(new AccessEquivalenciasRepository().ObtenerEquivalencias(equivalente), e => e.CodEquivalente == codigo);
        ventana.Close();
    }

    /// <summary>ART-05: en la ventana de materias primas, el artículo elegido en la lista (con «-» en el código, como los de la demostración) recibe el componente buscado con «…».</summary>
    [AvaloniaFact]
    public async Task El_articulo_elegido_en_la_lista_de_materias_primas_recibe_su_componente()
    {
        var repositorio = new AccessMateriasPrimasRepository();
        // Picks the last and the first articles whose code contains '-', as the test summary
        // requires. Any existing link between them is removed first so the test can be run again.
        var (compuesto, descripcion) = repositorio.ObtenerArticulos().Where(a => a.CodArticulo.Contains('-')).Last();
        var (componente, descripcionComponente) = repositorio.ObtenerArticulos().Where(a => a.CodArticulo.Contains('-')).First();
        if (repositorio.ObtenerPorArticulo(compuesto).Any(m => m.CodMP == componente))
            repositorio.Eliminar(compuesto, componente);
        var abiertas = new List<Window>();
        using var vigia = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => abiertas.Add((Window)s!));
        var ventana = new MateriasPrimasWindow();
        ventana.Show();
        await Esperar();
        // The combo and the code box have no names, so they are found by width (260 and 120).
        // Changing either width in the view breaks this lookup.
        var lista = ventana.GetLogicalDescendants().OfType<ComboBox>().Single(c => c.Width == 260);
        // The list items have the form "code - description".
        lista.SelectedItem = $"{compuesto} - {descripcion}";
        await Esperar();
        Assert.Equal(compuesto, ventana.GetLogicalDescendants().OfType<TextBox>().First(t => t.Width == 120).Text);

        var barra = ventana.GetLogicalDescendants().OfType<ErpActionToolbar>().Single();
        barra.NuevoButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Esperar();
        ventana.GetLogicalDescendants().OfType<Button>().Distinct().Last(b => Equals(b.Content, "…")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Esperar();
        var buscador = abiertas.OfType<TarifaLookupWindow>().Single();
        var filtro = buscador.GetLogicalDescendants().OfType<TextBox>().First();
        filtro.Text = componente;
        // A KeyUp with Enter applies the filter in the lookup window before "Aceptar" takes the
        // selected row.
        filtro.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = Key.Enter });
        buscador.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Aceptar")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Esperar();
        barra.AceptarButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Esperar();

        // The tuple comparison also expects the default quantity of 1 and the component's own
        // description.
        Assert.Contains(repositorio.ObtenerPorArticulo(compuesto), m => (m.CodMP, m.DescripcionMP, m.Cantidad) == (componente, descripcionComponente, 1m));
        // Y se quita con «Eliminar», para no dejarlo en la demostración.
        barra.EliminarButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // This is checked right after the click, so «Eliminar» must remove the row with no
        // confirmation in between.
        Assert.DoesNotContain(repositorio.ObtenerPorArticulo(compuesto), m => m.CodMP == componente);
        ventana.Close();
    }

    /// <summary>ART-01: en la ficha de un artículo de la demostración, el campo libre 1, el centro de coste (sale su descripción)
    /// y la referencia propia se guardan en la tabla de artículos y vuelven a salir al abrir la ventana otra vez.</summary>
    [AvaloniaFact]
    public async Task El_campo_libre_del_articulo_se_guarda_y_se_relee_en_la_ficha()
    {
        var leer = new SolvaDor.Shared.Repositories.GenericAccessLookupRepository();
        string codigo = new AccessArticuloRepository().ObtenerTodos().Last(a => a.Codigo.Contains('-')).Codigo.Trim();
        // Saves the three original column values so the finally block can write them back.
        var antes = new[] { "CodLibre1", "CodCentroCoste", "Entrada" }.ToDictionary(c => c, c => leer.ObtenerDescripcion("Articulos", "CodArticulo", codigo, c));
        // The value is deleted before it is inserted, so a row left by an earlier run does not
        // cause a duplicate.
        EmpresaDePrueba.Ejecutar("DELETE FROM \"CampoLibre1\" WHERE \"Codigo\" = {0}", "LIB1");
        EmpresaDePrueba.Ejecutar("INSERT INTO \"CampoLibre1\" (\"Codigo\", \"Descripcion\") VALUES ({0}, {1})", "LIB1", "Libre uno");
        try
        {
            var ventana = await AbrirFicha(codigo);
            ventana.GetLogicalDescendants().OfType<RegistroBar>().Single().EditarButton.Command!.Execute(null);
            // Setting Code directly is enough; after Esperar, each box shows the description from
            // its own table.
            Caja(ventana, "CampoLibre1").Code = "LIB1";
            Caja(ventana, "CentrosCoste").Code = "DEL01";
            TextoTras(ventana, "Ref. propia").Text = "REF-PROPIA";
            await Esperar();
            Assert.Equal("Libre uno", Caja(ventana, "CampoLibre1").Description);
            Assert.Equal("Delegación Bilbao", Caja(ventana, "CentrosCoste").Description);
            ventana.GetLogicalDescendants().OfType<RegistroBar>().Single().AceptarButton.Command!.Execute(null);
            await Esperar();
            ventana.Close();

            Assert.Equal("LIB1", leer.ObtenerDescripcion("Articulos", "CodArticulo", codigo, "CodLibre1"));
            Assert.Equal("DEL01", leer.ObtenerDescripcion("Articulos", "CodArticulo", codigo, "CodCentroCoste"));
            Assert.Equal("REF-PROPIA", leer.ObtenerDescripcion("Articulos", "CodArticulo", codigo, "Entrada"));
            var otra = await AbrirFicha(codigo);
            Assert.Equal("LIB1", Caja(otra, "CampoLibre1").Code);
            Assert.Equal("Delegación Bilbao", Caja(otra, "CentrosCoste").Description);
            Assert.Equal("REF-PROPIA", TextoTras(otra, "Ref. propia").Text);
            otra.Close();
        }
        finally
        {
            // Se deja el artículo de la demostración como estaba.
            EmpresaDePrueba.Ejecutar("UPDATE \"Articulos\" SET \"CodLibre1\" = {0}, \"CodCentroCoste\" = {1}, \"Entrada\" = {2} WHERE \"CodArticulo\" = {3}",
                [.. antes.Values.Select(v => v.Length == 0 ? DBNull.Value : (object)v), codigo]);
            EmpresaDePrueba.Ejecutar("DELETE FROM \"CampoLibre1\" WHERE \"Codigo\" = {0}", "LIB1");
        }
    }

    /// <summary>
    /// Opens a new articles window, selects the grid row for the code, and switches to the data
    /// tab, waiting after each step.
    /// </summary>
    private static async Task<ArticulosWindow> AbrirFicha(string codigo)
    {
        var vm = new ArticulosViewModel();
        var ventana = new ArticulosWindow { DataContext = vm };
        ventana.Show();
        await Esperar();
        ventana.FindControl<DataGrid>("ArticulosGrid")!.SelectedItem = vm.ArticuloGridRows.Single(f => f.GetString("CodArticulo").Trim() == codigo);
        ventana.GetLogicalDescendants().OfType<TabControl>().First().SelectedIndex = 1;
        await Esperar();
        return ventana;
    }

    /// <summary>
    /// Single throws when no LookupBox, or more than one, uses that table name. Distinct drops
    /// repeats from the logical-tree enumeration first.
    /// </summary>
    private static LookupBox Caja(Window ventana, string tabla) =>
        ventana.GetLogicalDescendants().OfType<LookupBox>().Distinct().Single(l => l.TableName == tabla);

    /// <summary>
    /// Finds the label and returns the child right after it in the same panel. This throws if the
    /// parent is not a Panel or the next child is not a TextBox.
    /// </summary>
    private static TextBox TextoTras(Window ventana, string etiqueta)
    {
        var rotulo = ventana.GetLogicalDescendants().OfType<TextBlock>().Distinct().Single(t => t.Text == etiqueta);
        var fila = (Panel)rotulo.Parent!;
        return (TextBox)fila.Children[fila.Children.IndexOf(rotulo) + 1];
    }

    /// <summary>
    /// Runs the dispatcher queue ten times with a 20 ms delay each time, about 200 ms in all, so UI
    /// work and loads queued on the dispatcher get time to finish.
    /// </summary>
    private static async Task Esperar()
    {
        for (int i = 0; i < 10; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
    }

    [Fact]
    public void Un_articulo_lleva_otro_como_materia_prima_una_sola_vez()
    {
        var repositorio = new AccessMateriasPrimasRepository();
        // Needs at least two articles: the first one gets the second as a component.
        var articulos = repositorio.ObtenerArticulos().Take(2).ToList();
        string compuesto = articulos[0].CodArticulo, componente = articulos[1].CodArticulo;
        if (repositorio.ObtenerPorArticulo(compuesto).Any(m => m.CodMP == componente))
            repositorio.Eliminar(compuesto, componente);

        repositorio.Insertar(new MateriaPrimaArticulo { CodArticulo = compuesto, CodMP = componente, Cantidad = 3 });

        Assert.Contains(repositorio.ObtenerPorArticulo(compuesto), m => m.CodMP == componente && m.Cantidad == 3);
        // A second insert of the same pair, even with a different quantity, must throw and must
        // not add a second row.
        var error = Assert.Throws<InvalidOperationException>(() =>
            repositorio.Insertar(new MateriaPrimaArticulo { CodArticulo = compuesto, CodMP = componente, Cantidad = 1 }));
        Assert.StartsWith("Ya existe la materia prima", error.Message);
    }
}
