/*
 * Exercises the client record screen through ClientesViewModel and ClientesWindow against the demo
 * company database, and the CRM tab's opportunity list. Each test makes a client code from a
 * four-digit prefix plus six random digits, inserts or saves the client, and deletes its rows in a
 * finally block. The helpers check results directly in the database with Leer and find controls in
 * the window by their visible text. AbrirFicha loads a client into a shown window, and Caja finds
 * the input box next to a label. Each instance first calls EstructuraAlDia.Aplicar, which updates
 * the database structure only on the first call in the process.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Modules.Clientes.Views;
using SolvaDor.Modules.Crm.Views;
using SolvaDor.Shared.Clientes;
using SolvaDor.Shared.Crm;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Views;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Clientes;

/// <summary>CLI-01 (la ficha de clientes, por su ClientesViewModel) y CLI-08 (las oportunidades del cliente en su pestaña CRM).</summary>
[Collection(EmpresaDemo.Coleccion)]
public sealed class FichaClientePruebas
{
    public FichaClientePruebas(EmpresaDemo empresa) { _ = empresa; EstructuraAlDia.Aplicar(); }

    /// <summary>CLI-01: alta, búsqueda, cambio, baja y borrado de un cliente con el view model de ClientesWindow; sin código no se guarda.</summary>
    [AvaloniaFact]
    public void Un_cliente_se_da_de_alta_se_busca_se_cambia_se_da_de_baja_y_se_borra()
    {
        // Random.Next(100000, 999999) returns 100000 to 999998, so codes run from "4399100000" to
        // "4399999998", always ten characters. Each test uses its own prefix, so its rows don't
        // clash with another test's.
        string codigo = "4399" + Random.Shared.Next(100000, 999999);
        var avisos = new List<string>();
        // Each AvisoBloqueanteWindow that opens is recorded as the text of all its TextBlocks
        // joined by " | ". Disposing the handler at the end of the test stops the recording.
        using var _ = Window.WindowOpenedEvent.AddClassHandler(typeof(AvisoBloqueanteWindow),
            (s, _) => avisos.Add(string.Join(" | ", ((Window)s!).GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text))));
        var vm = new ClientesViewModel();
        // The handler reads this variable when it runs, so changing it later (to Borrar) changes
        // the answer to the next request without adding another handler.
        QueSeHaceConLaFicha eleccion = QueSeHaceConLaFicha.DarDeBaja;
        vm.SolicitarBajaOBorrado += (_, peticion) => peticion.AlElegir(eleccion);
        try
        {
            vm.NuevoRegistroCommand.Execute(null);
            // An empty code is the case that must fail; the edit stays open, so the same record is
            // saved again below once a code is set.
            vm.CodigoCliente = "";
            vm.NombreCliente = "Cliente de la ficha " + codigo;
            vm.AceptarEdicionCommand.Execute(null);
            // Assert.Single also checks that exactly one warning opened; its two texts are the
            // title and the message.
            Assert.Equal("No se ha podido guardar | No se puede guardar: el código del cliente está vacío.", Assert.Single(avisos));

            vm.CodigoCliente = codigo;
            vm.AceptarEdicionCommand.Execute(null);
            // Leaving edit mode is what shows the save succeeded.
            Assert.False(vm.IsEnEdicion);

            vm.CampoBusquedaSeleccionado = "Nombre";
            // The random code in the name makes the search match only this client, so the total
            // must be exactly 1.
            vm.TextoBusqueda1 = "ficha " + codigo;
            vm.BuscarRegistrosCommand.Execute(null);
            Assert.Equal((1, codigo), (vm.TotalRegistros, vm.CodigoCliente));

            vm.ModificarRegistroCommand.Execute(null);
            vm.Telefono = "600123456";
            vm.AceptarEdicionCommand.Execute(null);
            // Leer reads the column straight from Clientes, so this checks what was saved and not
            // what the view model still holds.
            Assert.Equal("600123456", Leer(codigo, "Telefono"));

            vm.PestanaActual = QueEsLaPestana.Datos;
            vm.EliminarRegistroCommand.Execute(null);
            // The first deletion is answered with DarDeBaja, so the row stays and only gets the
            // deactivation flag and a date.
            Assert.True((bool)Leer(codigo, "DadoDeBaja")!);
            Assert.False(string.IsNullOrEmpty(Leer(codigo, "FechaBaja") as string));

            // With deactivated clients shown, the same client stays current, so the next deletion
            // acts on it.
            vm.MostrarDeBaja = true;
            Assert.Equal(codigo, vm.CodigoCliente);
            eleccion = QueSeHaceConLaFicha.Borrar;
            vm.EliminarRegistroCommand.Execute(null);
            // ExecuteScalar gives null when no row matches, which shows the row was really
            // deleted.
            Assert.Null(Leer(codigo, "CodCliente"));
        }
        finally
        {
            // Runs whether or not the assertions passed; both statements go in one call and match
            // on the same code.
            EmpresaDePrueba.Ejecutar($"DELETE FROM \"Clientes\" WHERE \"CodCliente\" = '{codigo}'; DELETE FROM \"SubCuentas08\" WHERE \"CodCuenta\" = '{codigo}'");
        }
    }

    /// <summary>CLI-01: la ficha que se limpia para un cliente nuevo no se queda con las marcas fiscales del cliente que se estaba viendo.</summary>
    [AvaloniaFact]
    public void Un_cliente_nuevo_no_hereda_las_marcas_del_que_se_estaba_viendo()
    {
        var vm = new ClientesViewModel();
        vm.ExtraComunitario = true;
        vm.CriterioCaja = true;
        vm.ImpresoRiesgo = true;

        vm.NuevoRegistroCommand.Execute(null);

        // NuevoRegistro must clear all three flags set on the previous client.
        Assert.Equal((false, false, false), (vm.ExtraComunitario, vm.CriterioCaja, vm.ImpresoRiesgo));
    }

    /// <summary>CLI-01: buscado por nombre y luego por código, el cliente enseña y guarda sus datos; la dirección comercial de «Generales» (la de «Direcciones», CLI-02) no se escribe allí.</summary>
    [AvaloniaFact]
    public void El_cliente_buscado_por_nombre_y_luego_por_codigo_conserva_sus_datos()
    {
        string codigo = "4397" + Random.Shared.Next(100000, 999999);
        EmpresaDePrueba.Ejecutar($"INSERT INTO \"Clientes\" (\"CodCliente\", \"Nombre\", \"NIF\", \"Telefono\", \"Mail\") VALUES ('{codigo}', 'Buscado {codigo}', '12345678Z', '911223344', 'buscado@prueba.es')");
        var vm = new ClientesViewModel();
        var ficha = new ClientesWindow { DataContext = vm };
        try
        {
            ficha.Show();
            vm.CampoBusquedaSeleccionado = "Nombre";
            vm.TextoBusqueda1 = "Buscado " + codigo;
            vm.BuscarRegistrosCommand.Execute(null);
            vm.CampoBusquedaSeleccionado = "Código";
            vm.TextoBusqueda1 = codigo;
            vm.BuscarRegistrosCommand.Execute(null);
            // After the second search (by code), the fields loaded from the inserted row must
            // match it.
            Assert.Equal((codigo, "12345678Z", "911223344", "buscado@prueba.es"), (vm.CodigoCliente, vm.Nif, vm.Telefono, vm.Email));

            vm.ModificarRegistroCommand.Execute(null);
            (vm.Fax, vm.Direccion, vm.Poblacion) = ("917000000", "Calle de la prueba", "Villa de la prueba");
            // Running the queued UI jobs lets the bindings push the new values into the TextBoxes
            // before they are looked up by their text.
            Dispatcher.UIThread.RunJobs();
            var cajas = ficha.FindControl<TabItem>("Clientes_Tab_Generales")!.GetLogicalDescendants().OfType<TextBox>()
                .Where(t => t.Text is "Calle de la prueba" or "Villa de la prueba").ToList();
            // Both address boxes in «Generales» must be read-only, so the address can't be edited
            // there.
            Assert.Equal((2, true), (cajas.Count, cajas.All(t => t.IsReadOnly)));
            vm.AceptarEdicionCommand.Execute(null);
            // The database is checked only for NIF and FAX (the column is spelled "FAX"); the
            // typed address is not.
            Assert.Equal(("12345678Z", "917000000"), (Leer(codigo, "NIF"), Leer(codigo, "FAX")));
        }
        finally
        {
            ficha.Close();
            EmpresaDePrueba.Ejecutar($"DELETE FROM \"Clientes\" WHERE \"CodCliente\" = '{codigo}'");
        }
    }

    /// <summary>
    /// CLI-01: en «Otros datos» de ClientesWindow el horario, las copias de factura, la oficina contable (FACe) y
    /// el centro de coste por defecto se guardan en Clientes y, al volver a abrir la ficha, se ven (el centro con
    /// su descripción).
    /// </summary>
    [AvaloniaFact]
    public void Los_otros_datos_se_guardan_y_se_ven_al_volver_a_abrir_la_ficha()
    {
        string codigo = "4394" + Random.Shared.Next(100000, 999999);
        // The values go in through the {0}–{2} placeholders instead of being written into the SQL
        // text.
        EmpresaDePrueba.Ejecutar("INSERT INTO \"Clientes\" (\"CodCliente\", \"Nombre\", \"NIF\") VALUES ({0}, {1}, {2})", codigo, "Otros datos " + codigo, "12345678Z");
        var ficha = AbrirFicha(codigo);
        try
        {
            // AbrirFicha sets a new ClientesViewModel as the DataContext, so the window's view
            // model is taken from there.
            var vm = (ClientesViewModel)ficha.DataContext!;
            vm.ModificarRegistroCommand.Execute(null);
            var otros = ficha.FindControl<TabItem>("Clientes_Tab_OtrosDatos")!;
            // Typing into the boxes goes through their bindings, as a user's input would.
            Caja(otros, "Horario").Text = "9-14";
            Caja(otros, "Nº copias factura").Text = "2";
            Caja(otros, "Oficina contable").Text = "L01234567";
            Caja(otros, "Centro de coste").Text = "DEL01";
            vm.AceptarEdicionCommand.Execute(null);
            // NumCopiasFra comes back as a decimal, hence 2m rather than the typed text "2".
            Assert.Equal(("9-14", 2m, "L01234567", "DEL01"), (Leer(codigo, "Horario"), Leer(codigo, "NumCopiasFra"), Leer(codigo, "OficinaContable"), Leer(codigo, "CentroCosteDefecto")));
            ficha.Close();

            // A new window and view model load the client from the database, so the values seen
            // below can't be left over in memory.
            ficha = AbrirFicha(codigo);
            otros = ficha.FindControl<TabItem>("Clientes_Tab_OtrosDatos")!;
            // The copies box is parsed so that the number is compared, whatever text format the
            // box shows it in.
            Assert.Equal(("9-14", 2m, "L01234567", "DEL01"), (Caja(otros, "Horario").Text, decimal.Parse(Caja(otros, "Nº copias factura").Text!), Caja(otros, "Oficina contable").Text, Caja(otros, "Centro de coste").Text));
            // A TextBlock in the tab must show the description of centre DEL01.
            Assert.Contains(otros.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Delegación Bilbao");
        }
        finally
        {
            // ficha now refers to the reopened window; the first one was already closed.
            ficha.Close();
            EmpresaDePrueba.Ejecutar("DELETE FROM \"Clientes\" WHERE \"CodCliente\" = {0}", codigo);
        }
    }

    /// <summary>CLI-01: al lado de la cuenta bancaria sale el IBAN de esa cuenta del cliente, no el de la cuenta con el mismo número de otro.</summary>
    [AvaloniaFact]
    public void Al_lado_de_la_cuenta_bancaria_sale_el_iban_de_la_cuenta_del_cliente()
    {
        // Both clients get the same bank account code '1', but only codigo gets a Clientes row.
        string otro = "4393" + Random.Shared.Next(100000, 999999), codigo = "4393" + Random.Shared.Next(100000, 999999);
        EmpresaDePrueba.Ejecutar("INSERT INTO \"Clientes\" (\"CodCliente\", \"Nombre\", \"NIF\", \"CodCuentaBancaria\") VALUES ({0}, {1}, {2}, '1')", codigo, "Cuenta " + codigo, "12345678Z");
        // The two accounts differ only in client and IBAN, so the IBAN shown tells which client's
        // account was read.
        EmpresaDePrueba.Ejecutar("INSERT INTO \"CuentasBanc\" (\"Activa\", \"CodCliente\", \"CodCuenta\", \"IBAN\") VALUES " +
                                 "(true, {0}, '1', 'ES9121000418450200051332'), (true, {1}, '1', 'ES7620770024003102575766')", otro, codigo);
        var ficha = AbrirFicha(codigo);
        try
        {
            // The account box sits in a StackPanel together with the TextBlock that shows the
            // IBAN.
            var celda = (StackPanel)Caja(ficha.FindControl<TabItem>("Clientes_Tab_OtrosDatos")!, "Cuenta bancaria").Parent!;
            // The expected IBAN is the one inserted for codigo, not the one for otro.
            Assert.Equal("ES7620770024003102575766", celda.Children.OfType<TextBlock>().Single().Text);
        }
        finally
        {
            ficha.Close();
            // Both bank rows are deleted, because otro has no Clientes row to go with them.
            EmpresaDePrueba.Ejecutar("DELETE FROM \"CuentasBanc\" WHERE \"CodCliente\" IN ({0}, {1})", otro, codigo);
            EmpresaDePrueba.Ejecutar("DELETE FROM \"Clientes\" WHERE \"CodCliente\" = {0}", codigo);
        }
    }

    /// <summary>
    /// Leaves the window open with the client loaded; the caller must close it.
    /// </summary>
    private static ClientesWindow AbrirFicha(string codigo)
    {
        var vm = new ClientesViewModel();
        var ficha = new ClientesWindow { DataContext = vm };
        ficha.Show();
        vm.CampoBusquedaSeleccionado = "Código";
        vm.TextoBusqueda1 = codigo;
        vm.BuscarRegistrosCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // Fails straight away if the search didn't load the client.
        Assert.Equal(codigo, vm.CodigoCliente);
        return ficha;
    }

    /// <summary>La caja de la fila de la etiqueta, en la columna de al lado (sola o con su descripción).</summary>
    private static TextBox Caja(TabItem pestana, string etiqueta)
    {
        // Single throws unless exactly one TextBlock in the tab has this exact text.
        var rotulo = pestana.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Text == etiqueta);
        // The label's parent must be a Grid; the cell is the child in the same row and the next
        // column, e.g. a label at row 3, column 0 gives the child at row 3, column 1.
        var celda = ((Grid)rotulo.Parent!).Children.Single(c => Grid.GetRow(c) == Grid.GetRow(rotulo) && Grid.GetColumn(c) == Grid.GetColumn(rotulo) + 1);
        // When the cell is a StackPanel (a code with its description), its first TextBox is the
        // one returned.
        return celda as TextBox ?? ((StackPanel)celda).Children.OfType<TextBox>().First();
    }

    /// <summary>CLI-08: «Nueva oportunidad» en la pestaña CRM de ClientesWindow da de alta la oportunidad del cliente y, al cerrar el CRM, sale en la lista de la pestaña.</summary>
    [AvaloniaFact]
    public void La_oportunidad_nueva_del_cliente_sale_en_su_pestana_crm()
    {
        string codigo = "4398" + Random.Shared.Next(100000, 999999);
        EmpresaDePrueba.Ejecutar($"INSERT INTO \"Clientes\" (\"CodCliente\", \"Nombre\") VALUES ('{codigo}', 'Cliente del CRM {codigo}')");
        var vm = new ClientesViewModel();
        var ficha = new ClientesWindow { DataContext = vm };
        try
        {
            ficha.Show();
            vm.CampoBusquedaSeleccionado = "Nombre";
            vm.TextoBusqueda1 = "CRM " + codigo;
            vm.BuscarRegistrosCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(codigo, vm.CodigoCliente);

            // Raising Click directly runs the button's handler without any pointer input.
            Boton(ficha, "Nueva oportunidad").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            // The button opens the CRM window owned by the record window, and that window opens
            // the quick-add window, owned by itself.
            var crm = Assert.IsType<CrmOportunidadesWindow>(Assert.Single(ficha.OwnedWindows));
            var alta = Assert.IsType<AltaRapidaOportunidadWindow>(Assert.Single(crm.OwnedWindows));
            // The title box is taken by position, as the third TextBox; a change in the quick-add
            // layout moves it.
            alta.GetLogicalDescendants().OfType<TextBox>().ElementAt(2).Text = "Reforma del almacén";
            Boton(alta, "Aceptar").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            // Closing the CRM window and running the queued jobs is what brings the new
            // opportunity into the tab's list.
            crm.Close();
            Dispatcher.UIThread.RunJobs();

            // The grid is recognised by the type of its items, not by name.
            var lista = ficha.GetLogicalDescendants().OfType<DataGrid>().Single(g => g.ItemsSource is IEnumerable<OportunidadDelListado>);
            var oportunidad = Assert.Single(lista.ItemsSource!.Cast<OportunidadDelListado>());
            Assert.Equal(("Reforma del almacén", codigo), (oportunidad.Titulo, oportunidad.CodCliente));
        }
        finally
        {
            ficha.Close();
            EmpresaDePrueba.Ejecutar($"DELETE FROM \"CRMOportunidades\" WHERE \"CodCliente\" = '{codigo}'; DELETE FROM \"Clientes\" WHERE \"CodCliente\" = '{codigo}'");
        }
    }

    /// <summary>
    /// First, not Single: if several buttons have the same text, the first in the logical tree is
    /// used.
    /// </summary>
    private static Button Boton(Window ventana, string rotulo) =>
        ventana.GetLogicalDescendants().OfType<Button>().First(b =>
            b.Content as string == rotulo || b.Content is StackPanel p && p.Children.OfType<TextBlock>().Any(t => t.Text == rotulo));

    private static object? Leer(string codigo, string columna)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        // Reads one column of the client's row; the column name and code are written into the SQL
        // text.
        cmd.CommandText = $"SELECT \"{columna}\" FROM \"Clientes\" WHERE \"CodCliente\" = '{codigo}'";
        return cmd.ExecuteScalar();
    }
}
