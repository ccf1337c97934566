/*
 * Headless Avalonia tests that drive ContactosClienteWindow only through its toolbar buttons, grid
 * and tab control, against the shared demo company database. Each test makes a random client code
 * so its contacts don't mix with rows left by other runs. Tests that save close the first window
 * and open a second one for the same client, so the assertions read what was stored, not the first
 * window's memory.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolvaDor.Modules.Clientes.Views;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Clientes;

/// <summary>CLI-04: los contactos de un cliente, por su ventana (ContactosClienteWindow) y su barra.</summary>
[Collection(EmpresaDemo.Coleccion)]
public sealed class ContactosPruebas
{
    /// <summary>
    /// The fixture is only taken so xUnit injects the shared company. EstructuraAlDia.Aplicar runs
    /// its update once per test run, guarded by a lock and a flag, so later constructors return at
    /// once.
    /// </summary>
    public ContactosPruebas(EmpresaDemo empresa) { _ = empresa; EstructuraAlDia.Aplicar(); }

    [AvaloniaFact]
    public void Un_contacto_nuevo_se_guarda_vuelve_a_salir_al_abrir_y_su_cliente_no_se_edita()
    {
        // Random.Shared.Next excludes its upper bound, so codes run from CT100000 to CT999998.
        // Nothing deletes these rows afterwards.
        string cliente = "CT" + Random.Shared.Next(100000, 999999);
        var ventana = new ContactosClienteWindow(cliente, "Cliente de pruebas");
        ventana.Show();
        var barra = ventana.GetLogicalDescendants().OfType<ErpActionToolbar>().Single();

        barra.NuevoButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The test relies on Nuevo leaving the added row as the grid's selected item. It edits
        // that object in place before Aceptar saves it.
        var nuevo = (ContactoClienteItem)ventana.GetLogicalDescendants().OfType<DataGrid>().First().SelectedItem!;
        nuevo.Nombre = "Ana Pérez";
        nuevo.Telefono = "600111222";
        barra.AceptarButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        ventana.Close();

        var otra = new ContactosClienteWindow(cliente, "Cliente de pruebas");
        otra.Show();
        // The reopened window loads from the database, so a single row here proves exactly one
        // contact was stored.
        var filas = otra.GetLogicalDescendants().OfType<DataGrid>().First().ItemsSource!.Cast<ContactoClienteItem>().ToList();
        var guardado = Assert.Single(filas);
        Assert.Equal("Ana Pérez", guardado.Nombre);
        // The first contact of a new client is expected to get code "1".
        Assert.Equal("1", guardado.CodContacto);

        // Con la pestaña «Generales» a la vista, al editarlo la caja del código del cliente sigue sin dejar escribir.
        otra.GetLogicalDescendants().OfType<TabControl>().Single().SelectedIndex = 1;
        // Flushes queued UI work so the selected tab's controls exist in the logical tree before
        // the label search.
        Dispatcher.UIThread.RunJobs();
        var etiqueta = otra.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == "CodCliente:");
        // Labels and boxes share a Grid, so the box is the TextBox in the same row as the label.
        var caja = ((Grid)etiqueta.Parent!).Children.OfType<TextBox>().First(c => Grid.GetRow(c) == Grid.GetRow(etiqueta));
        otra.GetLogicalDescendants().OfType<ErpActionToolbar>().Single().EditarButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The box is checked after Editar, so it must stay read-only even in edit mode.
        Assert.True(caja.IsReadOnly);
        // Ni la del nombre del cliente.
        var etiquetaNombre = otra.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == "Cliente:");
        Assert.True(((Grid)etiquetaNombre.Parent!).Children.OfType<TextBox>().First(c => Grid.GetRow(c) == Grid.GetRow(etiquetaNombre)).IsReadOnly);
        otra.Close();
    }

    [AvaloniaFact]
    public async Task Al_pasar_a_Generales_sin_modificar_la_ficha_no_deja_escribir()
    {
        var ventana = new ContactosClienteWindow("CT" + Random.Shared.Next(100000, 999999), "Cliente de pruebas");
        ventana.Show();
        // Twelve rounds of running jobs and 50 ms waits give about 600 ms for the window's loading
        // to settle before the tab changes.
        for (int i = 0; i < 12; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }

        ventana.GetLogicalDescendants().OfType<TabControl>().Single().SelectedIndex = 1;
        Dispatcher.UIThread.RunJobs();
        var etiqueta = ventana.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == "Nombre:");
        // Neither Nuevo nor Editar was pressed, so the name box must not accept typing.
        Assert.True(((Grid)etiqueta.Parent!).Children.OfType<TextBox>().First(c => Grid.GetRow(c) == Grid.GetRow(etiqueta)).IsReadOnly);
        ventana.Close();
    }

    [AvaloniaFact]
    public void Cambiar_el_codigo_de_un_contacto_al_de_otro_no_pisa_el_otro()
    {
        string cliente = "CT" + Random.Shared.Next(100000, 999999);
        using (var cn = AppSession.CrearConexionEmpresa())
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // Two contacts with codes 1 and 2 are seeded directly, bypassing the window. The
            // client code is digits plus a prefix, so inlining it in the SQL text is enough here.
            cmd.CommandText = $"INSERT INTO \"ContactosClientes\" (\"CodCliente\", \"CodContacto\", \"Nombre\") VALUES ('{cliente}', '1', 'Ana'), ('{cliente}', '2', 'Luis')";
            cmd.ExecuteNonQuery();
        }
        var ventana = new ContactosClienteWindow(cliente, "Cliente de pruebas");
        ventana.Show();
        var barra = ventana.GetLogicalDescendants().OfType<ErpActionToolbar>().Single();
        barra.EditarButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var ana = (ContactoClienteItem)ventana.GetLogicalDescendants().OfType<DataGrid>().First().SelectedItem!;
        Assert.Equal("Ana", ana.Nombre);
        // Code 2 already belongs to Luis, so saving Ana under it must not overwrite that row.
        ana.CodContacto = "2";
        barra.AceptarButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        ventana.Close();

        var otra = new ContactosClienteWindow(cliente, "Cliente de pruebas");
        otra.Show();
        var filas = otra.GetLogicalDescendants().OfType<DataGrid>().First().ItemsSource!.Cast<ContactoClienteItem>().ToList();
        // Single fails unless exactly one row has code 2, and that row must still be Luis.
        Assert.Equal("Luis", filas.Single(f => f.CodContacto == "2").Nombre);
        otra.Close();
    }
}
