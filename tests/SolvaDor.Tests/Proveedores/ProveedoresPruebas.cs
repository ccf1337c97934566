/*
 * Tests the supplier record through its view model, window and repositories on the shared demo
 * company. Each test creates a supplier with a random 4009… code through FichaConProveedorNuevo
 * and then exercises one feature. It checks the outcome by reading the database directly with Dato
 * or through repositories. A finally block calls Limpiar, which deletes the rows tied to that code
 * in dependency order so later tests do not find them.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Modules.Clientes.Views;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Contabilidad.Views;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Modules.Proveedores.Repositories;
using SolvaDor.Modules.Proveedores.ViewModels;
using SolvaDor.Modules.Proveedores.Views;
using SolvaDor.Shared.Clientes;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.ViewModels;
using SolvaDor.Tests.Clientes;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Proveedores;

/// <summary>
/// La ficha de proveedores (ProveedoresViewModel, ProveedoresWindow) sobre la empresa de demostración,
/// con proveedores propios de cada prueba (4009……), que se quitan al acabar.
/// </summary>
[Collection(EmpresaDemo.Coleccion)]
public sealed class ProveedoresPruebas
{
    /// <summary>
    /// xUnit builds a new instance for each test, so EstructuraAlDia.Aplicar runs before every
    /// test. The demo fixture is taken only because the collection supplies it.
    /// </summary>
    public ProveedoresPruebas(EmpresaDemo empresa) { _ = empresa; EstructuraAlDia.Aplicar(); }

    /// <summary>Un código de proveedor propio, que es también su subcuenta (10 dígitos, 400…).</summary>
    private static string Codigo() => "4009" + Random.Shared.Next(100000, 999999);

    /// <summary>«Nuevo» en la ficha, «Proveedor» en el diálogo del tipo, código y nombre, y «Aceptar».</summary>
    private static ProveedoresViewModel FichaConProveedorNuevo(string codigo, string nombre)
    {
        // The handler answers the type request raised by «Nuevo» with the "40" prefix. It is
        // attached before the command runs so that request already has a listener.
        var vm = new ProveedoresViewModel();
        vm.SolicitarTipoNuevoProveedor += (_, _) => vm.ContinuarNuevoRegistroConPrefijo("40");
        vm.NuevoRegistroCommand.Execute(null);
        // Code and name are set after «Nuevo». «Aceptar» saves the record, which also writes a
        // SubCuentas08 row with the same code, as the first test checks.
        vm.CodigoProveedor = codigo;
        vm.NombreProveedor = nombre;
        vm.AceptarEdicionCommand.Execute(null);
        return vm;
    }

    /// <summary>
    /// Reads one column of the first row whose key column equals the value. Table and column names
    /// are quoted with Comillas because identifiers cannot be parameters, while the value goes as
    /// parameter 1. ExecuteScalar gives null when no row matches, which callers use to tell whether
    /// a row exists.
    /// </summary>
    private static object? Dato(string tabla, string campo, string donde, string valor)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT {DbEngineHelper.Comillas(campo)} FROM {DbEngineHelper.Comillas(tabla)} " +
                          $"WHERE {DbEngineHelper.Comillas(donde)} = {DbEngineHelper.Placeholder(1)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), valor);
        return cmd.ExecuteScalar();
    }

    /// <summary>Quita lo que deja una prueba con su proveedor: asientos, facturas, fichas de inmovilizado, su 523, sus direcciones, sus pedidos y albaranes y el proveedor.</summary>
    private static void Limpiar(string codigo, string nombre)
    {
        // Entries are deleted first, while the invoices still exist, because each entry is located
        // by reading its invoice. Once the ComFacturas rows go below, those entries could no
        // longer be found.
        var asientos = new AccessAsientoRepository();
        foreach (var f in new AccessProveedorDocumentoRepository().ObtenerDocumentos(codigo, ProveedorDocumentoFiltro.FacturasTodas, null, null, ""))
            if (new AccessInmovilizadoRepository().LeerFacturaDeProveedor(codigo, f.Numero, f.Seccion) is { TieneAsiento: true } leida)
                asientos.EliminarAsiento(new AsientoCabecera { FechaAsiento = leida.FechaAsiento!.Value, Asiento = leida.Asiento, Seccion = leida.Seccion });
        using (var cn = AppSession.CrearConexionEmpresa())
        {
            cn.Open();
            // Line tables come before their headers (ComPrevLin before ComPrev, ComAlbaLin before
            // ComAlba). SubCuentas08 is matched by title, so every subaccount named after the test
            // supplier goes, whatever its code. Addresses are keyed on CodCliente, using the
            // supplier code.
            foreach (var (tabla, campo, valor) in new[] { ("ComFacturas", "CodProveedor", codigo), ("ComRecibos", "CodProveedor", codigo),
                         ("I_Amortizacion", "Proveedor", codigo), ("SubCuentas08", "Titulo", nombre), ("Direcciones", "CodCliente", codigo),
                         ("ComPrevLin", "CodProveedor", codigo), ("ComPrev", "CodProveedor", codigo), ("ComAlbaLin", "CodProveedor", codigo), ("ComAlba", "CodProveedor", codigo) })
            {
                using var borrar = cn.CreateCommand();
                borrar.CommandText = $"DELETE FROM {DbEngineHelper.Comillas(tabla)} WHERE {DbEngineHelper.Comillas(campo)} = {DbEngineHelper.Placeholder(1)}";
                DbEngineHelper.AgregarParametro(borrar, DbEngineHelper.NombreParametro(1), valor);
                borrar.ExecuteNonQuery();
            }
        }
        // The supplier is deleted through the repository only if it still exists, since a test may
        // already have deleted it.
        if (Dato("Proveedores", "CodProveedor", "CodProveedor", codigo) is not null)
            new AccessTerceroRepository().Borrar(QueEsUnTercero.Proveedor, codigo);
    }

    /// <summary>PRO-01: el proveedor se crea, se modifica, se busca, se da de baja y se borra desde su ficha.</summary>
    [AvaloniaFact]
    public void Un_proveedor_se_crea_se_modifica_se_busca_se_da_de_baja_y_se_borra()
    {
        // The name embeds the random code, so a search by that name returns only this supplier.
        string codigo = Codigo(), nombre = "Proveedor de pruebas " + codigo;
        var vm = FichaConProveedorNuevo(codigo, nombre);
        try
        {
            string? aviso = null;
            PeticionBajaOBorrado? pregunta = null;
            // The handlers capture the notice text and the drop-or-delete request. Each new
            // request overwrites pregunta, so the later check on Opciones sees the request from
            // the second «Eliminar».
            vm.SolicitarAvisoDeTercero += (_, m) => aviso = m;
            vm.SolicitarBajaOBorrado += (_, p) => pregunta = p;
            // Saving writes both the Proveedores row and the subaccount with the same code, each
            // carrying the name.
            Assert.Equal(nombre, Dato("Proveedores", "NombreFiscal", "CodProveedor", codigo));
            Assert.Equal(nombre, Dato("SubCuentas08", "Titulo", "CodCuenta", codigo));

            vm.ModificarRegistroCommand.Execute(null);
            vm.Telefono = "600111222";
            vm.AceptarEdicionCommand.Execute(null);
            Assert.Equal("600111222", Dato("Proveedores", "Telefono", "CodProveedor", codigo));

            vm.MostrarDeBaja = true;
            vm.TextoBusqueda1 = nombre;                     // el campo de búsqueda es «Nombre»
            vm.BuscarRegistrosCommand.Execute(null);
            Assert.Equal(codigo, Assert.Single(vm.ProveedorGridRows).GetString("CodProveedor"));

            vm.PestanaActual = QueEsLaPestana.Datos;      // la baja se pide desde la pestaña de datos
            vm.EliminarRegistroCommand.Execute(null);
            // Choosing DarDeBaja on the captured request sets DadoDeBaja in the table and in the
            // view model, and the row stays.
            pregunta!.AlElegir(QueSeHaceConLaFicha.DarDeBaja);
            Assert.Equal(true, Dato("Proveedores", "DadoDeBaja", "CodProveedor", codigo));
            Assert.True(vm.DadoDeBaja);

            // A second «Eliminar» on the dropped supplier raises a request that offers Borrar.
            // Choosing it removes both the supplier row and its subaccount.
            vm.EliminarRegistroCommand.Execute(null);
            Assert.Contains(QueSeHaceConLaFicha.Borrar, pregunta.Opciones);
            pregunta.AlElegir(QueSeHaceConLaFicha.Borrar);
            Assert.Null(Dato("Proveedores", "CodProveedor", "CodProveedor", codigo));
            Assert.Null(Dato("SubCuentas08", "CodCuenta", "CodCuenta", codigo));

            // Con la búsqueda ya sin nadie, «Borrar» no tiene a quién: lo dice y no toca nada.
            Assert.Empty(vm.ProveedorGridRows);
            vm.EliminarRegistroCommand.Execute(null);
            Assert.Equal("No hay ningún proveedor guardado que borrar.", aviso);
        }
        finally { Limpiar(codigo, nombre); }
    }

    /// <summary>La etiqueta de la ficha con ese texto.</summary>
    private static TextBlock Rotulo(Window ficha, string etiqueta) =>
        ficha.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Text == etiqueta);

    /// <summary>La caja que va detrás de su etiqueta, en la misma fila de la rejilla.</summary>
    private static TextBox Caja(Window ficha, string etiqueta)
    {
        var rotulo = Rotulo(ficha, etiqueta);
        // Single throws if the label text appears twice or not at all, and the cast throws if its
        // parent is not a Grid. The box is the TextBox in the same row, one column to the right.
        return ((Grid)rotulo.Parent!).Children.OfType<TextBox>().Single(c => Grid.GetRow(c) == Grid.GetRow(rotulo) && Grid.GetColumn(c) == Grid.GetColumn(rotulo) + 1);
    }

    /// <summary>La descripción que sale al lado de la caja del código de esa etiqueta.</summary>
    private static string? Descripcion(Window ficha, string etiqueta)
    {
        var rotulo = Rotulo(ficha, etiqueta);
        // Unlike Caja, this looks in the fixed column 2: label in 0, code box in 1, description in
        // 2.
        return ((Grid)rotulo.Parent!).Children.OfType<TextBlock>().Single(t => Grid.GetRow(t) == Grid.GetRow(rotulo) && Grid.GetColumn(t) == 2).Text;
    }

    /// <summary>
    /// PRO-01: la condición de entrega y el modo de transporte Intrastat (con su descripción al
    /// lado), la sección por defecto y el descuento de línea se escriben en la ficha, se guardan en
    /// «Proveedores» y salen al volver a abrirla.
    /// </summary>
    [AvaloniaFact]
    public void Intrastat_seccion_y_descuento_de_linea_se_guardan_y_salen_al_volver_a_abrir_la_ficha()
    {
        string codigo = Codigo(), nombre = "Proveedor de pruebas " + codigo;
        // The two lookup codes are inserted first so the descriptions beside the boxes can
        // resolve. The finally block removes them.
        EmpresaDePrueba.Ejecutar("INSERT INTO \"IntrastatCondEntrega\" (\"CodCondEntrega\", \"Descripcion\") VALUES ('PRX', 'En fábrica (pruebas)'); " +
                                 "INSERT INTO \"IntrastatModosTransporte\" (\"CodModoTransporte\", \"Descripcion\") VALUES ('P9', 'Carretera (pruebas)')");
        var vm = FichaConProveedorNuevo(codigo, nombre);
        var ficha = new ProveedoresWindow { DataContext = vm };
        ProveedoresWindow? otra = null;
        try
        {
            ficha.Show();
            vm.ModificarRegistroCommand.Execute(null);
            // Values are typed into the window's boxes rather than the view model, so the bindings
            // are exercised too. RunJobs lets the UI thread process them before the descriptions
            // are read.
            Caja(ficha, "Intrastat: condición de entrega").Text = "PRX";
            Caja(ficha, "Intrastat: modo de transporte").Text = "P9";
            Caja(ficha, "Sección por defecto").Text = "0";
            Caja(ficha, "Dto. línea artículos %").Text = "7,5";
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(("En fábrica (pruebas)", "Carretera (pruebas)"),
                (Descripcion(ficha, "Intrastat: condición de entrega"), Descripcion(ficha, "Intrastat: modo de transporte")));
            vm.AceptarEdicionCommand.Execute(null);
            // The four stored columns are read back and joined with " | " so one assertion
            // compares them all.
            Assert.Equal("PRX | P9 | 0 | 7,5", string.Join(" | ", new[] { "IntrCodCondEntrega", "IntrCodModTrans", "SeccionDefecto", "DescuentoLineaArticulos" }
                .Select(campo => Dato("Proveedores", campo, "CodProveedor", codigo))));

            // A fresh view model and window load the supplier from the database. This shows the
            // values were saved and not only held by the edited view model.
            var releida = new ProveedoresViewModel { TextoBusqueda1 = nombre };
            releida.BuscarRegistrosCommand.Execute(null);
            otra = new ProveedoresWindow { DataContext = releida };
            otra.Show();
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(("PRX", "En fábrica (pruebas)", "P9", "Carretera (pruebas)", "0", "7,5"),
                (Caja(otra, "Intrastat: condición de entrega").Text, Descripcion(otra, "Intrastat: condición de entrega"),
                 Caja(otra, "Intrastat: modo de transporte").Text, Descripcion(otra, "Intrastat: modo de transporte"),
                 Caja(otra, "Sección por defecto").Text, Caja(otra, "Dto. línea artículos %").Text));
        }
        finally
        {
            // otra is still null when the test fails before the second window exists.
            otra?.Close();
            ficha.Close();
            EmpresaDePrueba.Ejecutar("DELETE FROM \"IntrastatCondEntrega\" WHERE \"CodCondEntrega\" = 'PRX'; DELETE FROM \"IntrastatModosTransporte\" WHERE \"CodModoTransporte\" = 'P9'");
            Limpiar(codigo, nombre);
        }
    }

    /// <summary>
    /// PRO-01: al lado del código de la cuenta bancaria sale el IBAN de esa cuenta del proveedor,
    /// aunque otro proveedor tenga una cuenta con el mismo código.
    /// </summary>
    [AvaloniaFact]
    public void Al_lado_de_la_cuenta_bancaria_sale_el_iban_de_la_cuenta_del_proveedor()
    {
        string otro = Codigo(), codigo = Codigo(), nombre = "Proveedor de pruebas " + codigo;
        // Both bank rows use account code '1' but belong to different codes. Only codigo becomes a
        // supplier, and the expected IBAN is its own, so the lookup has to match the owner as well
        // as the account code.
        EmpresaDePrueba.Ejecutar("INSERT INTO \"CuentasBanc\" (\"Activa\", \"CodCliente\", \"CodCuenta\", \"IBAN\") VALUES " +
                                 "(true, {0}, '1', 'ES9121000418450200051332'), (true, {1}, '1', 'ES7620770024003102575766')", otro, codigo);
        var vm = FichaConProveedorNuevo(codigo, nombre);
        var ficha = new ProveedoresWindow { DataContext = vm };
        try
        {
            ficha.Show();
            vm.ModificarRegistroCommand.Execute(null);
            var rotulo = Rotulo(ficha, "Cuenta bancaria");
            // The bank-account cell is a StackPanel in column 1 that holds the code box and the
            // TextBlock showing the IBAN.
            var cuenta = ((Grid)rotulo.Parent!).Children.OfType<StackPanel>().Single(p => Grid.GetRow(p) == Grid.GetRow(rotulo) && Grid.GetColumn(p) == 1);
            cuenta.Children.OfType<TextBox>().Single().Text = "1";
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("ES7620770024003102575766", cuenta.Children.OfType<TextBlock>().Single().Text);
        }
        finally
        {
            ficha.Close();
            // Both bank rows are deleted here, because Limpiar only handles codigo.
            EmpresaDePrueba.Ejecutar("DELETE FROM \"CuentasBanc\" WHERE \"CodCliente\" IN ({0}, {1})", otro, codigo);
            Limpiar(codigo, nombre);
        }
    }

    /// <summary>
    /// PRO-02: el botón «Direcciones» de la ficha del proveedor abre la ventana de direcciones de
    /// clientes con él; la dirección que se da de alta allí queda a nombre del proveedor.
    /// </summary>
    [AvaloniaFact]
    public void La_direccion_dada_de_alta_desde_la_ficha_queda_a_nombre_del_proveedor()
    {
        string codigo = Codigo(), nombre = "Proveedor de pruebas " + codigo;
        var vm = FichaConProveedorNuevo(codigo, nombre);
        try
        {
            var ficha = new ProveedoresWindow { DataContext = vm };
            ficha.Show();
            // Raising ClickEvent runs the button's handler as a click would. The addresses window
            // opens owned by the record window, which is how it is found.
            ficha.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Direcciones")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var ventana = Assert.Single(ficha.OwnedWindows.OfType<DireccionesClienteWindow>());
            var direcciones = (DireccionesClienteViewModel)ventana.DataContext!;
            Assert.Equal("Proveedor:", direcciones.EtiquetaEntidad);

            direcciones.NuevoRegistroCommand.Execute(null);
            direcciones.CodDireccion = "2";
            direcciones.Direccion = "Polígono Norte, nave 4";
            direcciones.AceptarEdicionCommand.Execute(null);
            ventana.Close();
            ficha.Close();

            // The address is stored under the supplier code through the customer-address
            // repository, while no Clientes row is created.
            var guardada = Assert.Single(new AccessDireccionClienteRepository().ObtenerPorCliente(codigo));
            Assert.Equal("Polígono Norte, nave 4", guardada.Direccion);
            Assert.Null(Dato("Clientes", "CodCliente", "CodCliente", codigo));
        }
        finally { Limpiar(codigo, nombre); }
    }

    /// <summary>
    /// PRO-04: la factura marcada en la ficha del proveedor pasa a inmovilizado por su ventana: una
    /// cuenta del bien que no es del grupo 2 no se deja pasar; con la 21… el asiento va al bien y a la
    /// 523, la factura queda marcada y se crea la ficha del bien.
    /// </summary>
    [AvaloniaFact]
    public void La_factura_del_proveedor_pasa_a_inmovilizado_con_su_ficha_y_su_523()
    {
        string codigo = Codigo(), nombre = "Proveedor de pruebas " + codigo;
        var vm = FichaConProveedorNuevo(codigo, nombre);
        try
        {
            // A direct invoice with a 1000 base and a 210 quota, 1210 in all; these figures give
            // the expected amounts below.
            var (nOrden, _) = new AccessDocumentoRepository().CrearFacturaDirecta(true, codigo, "0", DateTime.Today,
                [new AccessDocumentoRepository.FacturaDirectaDesglose { TipoIva = 21m, Base = 1000m, Cuota = 210m }], "INM-" + codigo, null, null, null);
            vm.FiltroDocumentosProveedor = ProveedorDocumentoFiltro.FacturasTodas;
            // Selecting the supplier's only document is what LaFacturaParaInmovilizado then
            // returns.
            vm.ActualizarSeleccionMultipleDocumentosProveedor([Assert.Single(vm.DocumentosProveedor)]);
            var marcada = vm.LaFacturaParaInmovilizado()!;
            var repo = new AccessInmovilizadoRepository();
            Assert.True(repo.TieneSitioParaLasFacturasDeInmovilizado());
            var factura = repo.LeerFacturaDeProveedor(marcada.CodProveedor, marcada.Numero, marcada.Seccion)!;
            // An empty reason means nothing blocks the transfer.
            Assert.Equal("", AccessInmovilizadoRepository.PorQueNoSePuedePasar(factura));

            var ventana = new FacturaAInmovilizadoWindow(repo, factura);
            ventana.Show();
            var cuentaDelBien = ventana.GetLogicalDescendants().OfType<LookupBox>().First();
            var pasar = ventana.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Pasar a inmovilizado");
            // A 6… account makes the window show its warning and keeps «Pasar a inmovilizado»
            // disabled.
            cuentaDelBien.Code = "6290000000";
            Assert.Contains(ventana.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.Contains("la cuenta del bien tiene que ser de inmovilizado (21…)") == true);
            Assert.False(pasar.IsEnabled);

            cuentaDelBien.Code = "2170000000";
            // The description box is found as the only TextBox with MaxLength 30.
            ventana.GetLogicalDescendants().OfType<TextBox>().Single(t => t.MaxLength == 30).Text = "Ordenador de pruebas";
            pasar.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            // After the transfer, the invoice row holds the 523 account in its
            // ColCuenta523DeLaFactura column.
            var cuenta523 = (string)Dato("ComFacturas", AccessInmovilizadoRepository.ColCuenta523DeLaFactura, "CodProveedor", codigo)!;
            Assert.StartsWith("523", cuenta523);
            var bien = Assert.Single(repo.ObtenerActivos(), a => a.Proveedor.Trim() == codigo);
            Assert.Equal(nOrden.ToString(), bien.NOrdenFactura.Trim());
            Assert.Equal(1000m, bien.ImpCompra);
            // The invoice's entry now debits the 1000 base to the asset account and credits the
            // 1210 total to the 523 account. No line uses the supplier's own account.
            var apuntes = new AccessAsientoRepository().ObtenerApuntes(factura.FechaAsiento!.Value, factura.Asiento, factura.Seccion);
            Assert.Equal(1000m, apuntes.Where(a => a.CodCuenta.Trim() == "2170000000").Sum(a => a.CantidadD));
            Assert.Equal(1210m, apuntes.Where(a => a.CodCuenta.Trim() == cuenta523).Sum(a => a.CantidadH));
            Assert.DoesNotContain(apuntes, a => a.CodCuenta.Trim() == codigo);
        }
        finally { Limpiar(codigo, nombre); }
    }

    /// <summary>
    /// PRO-05: el IVA de una factura contabilizada deja de deducirse: la factura queda marcada y su
    /// asiento lleva el IVA del 472 al gasto.
    /// </summary>
    [AvaloniaFact]
    public void El_iva_de_la_factura_deja_de_deducirse_y_pasa_al_gasto()
    {
        string codigo = Codigo(), nombre = "Proveedor de pruebas " + codigo;
        FichaConProveedorNuevo(codigo, nombre);
        try
        {
            // Base 100 at 21% gives a quota of 21, and the invoice starts out deductible.
            var (nOrden, _) = new AccessDocumentoRepository().CrearFacturaDirecta(true, codigo, "0", DateTime.Today,
                [new AccessDocumentoRepository.FacturaDirectaDesglose { TipoIva = 21m, Base = 100m, Cuota = 21m }], "IVA-" + codigo, null, null, null);
            var repo = new AccessIvaNoDeducibleRepository();
            Assert.True(repo.TieneSitio());
            var factura = new AccessInmovilizadoRepository().LeerFacturaDeProveedor(codigo, nOrden.ToString(), "0")!;
            Assert.False(ReglasIvaNoDeducible.NoDeduce(factura.IvaNoDeducible));

            // Cambiar receives the current non-deductible flag (false here) and returns the amount
            // it moved, the 21 quota.
            decimal movido = repo.Cambiar(factura, ReglasIvaNoDeducible.NoDeduce(factura.IvaNoDeducible));

            Assert.Equal(21m, movido);
            var marcada = new AccessInmovilizadoRepository().LeerFacturaDeProveedor(codigo, nOrden.ToString(), "0")!;
            Assert.True(ReglasIvaNoDeducible.NoDeduce(marcada.IvaNoDeducible));
            var apuntes = new AccessAsientoRepository().ObtenerApuntes(factura.FechaAsiento!.Value, factura.Asiento, factura.Seccion);
            Assert.DoesNotContain(apuntes, a => a.CodCuenta.Trim().StartsWith("472"));
            // No line on 472 remains, and the group-6 lines debit 121: the 100 base plus the 21
            // quota.
            Assert.Equal(121m, apuntes.Where(a => a.CodCuenta.Trim().StartsWith('6')).Sum(a => a.CantidadD));
        }
        finally { Limpiar(codigo, nombre); }
    }

    /// <summary>
    /// PRO-03: el pedido servido en un albarán desde la ficha vuelve a quedar pendiente al retroceder
    /// ese albarán a pedido (se reabre el pedido de origen, como en los de cliente).
    /// </summary>
    [AvaloniaFact]
    public void Al_retroceder_el_albaran_a_pedido_el_pedido_vuelve_a_quedar_pendiente()
    {
        string codigo = Codigo(), nombre = "Proveedor de pruebas " + codigo;
        var vm = FichaConProveedorNuevo(codigo, nombre);
        try
        {
            // The purchase order is built through the document view model with one line of 3 units
            // at 2.
            var documento = new DocumentoViewModel(DocumentoConfig.PedidoProveedor);
            documento.PrepararNuevoDocumentoDesdeSolicitud(new NuevoDocumentoRequest { CodTercero = codigo, NombreTercero = nombre, Seccion = "0" });
            documento.NuevaLineaFinalCommand.Execute(null);
            documento.LineaCodArticulo = "APRO1";
            documento.LineaDescripcion = "Artículo de las pruebas de proveedores";
            documento.LineaCantidad = "3";
            documento.LineaPrecio = "2";
            documento.AceptarLineaActualCommand.Execute(null);
            documento.AceptarEdicionCommand.Execute(null);
            var pedido = Assert.Single(new AccessDocumentoRepository().ObtenerCabecerasDeCliente(DocumentoConfig.PedidoProveedor, codigo));
            // All pending lines go into a new delivery note, so none remain pending.
            vm.CrearAlbaranDesdePedidoUnico(pedido, vm.ObtenerLineasPedidoPendientes(pedido));
            Assert.Empty(vm.ObtenerLineasPedidoPendientes(pedido));

            vm.FiltroDocumentosProveedor = ProveedorDocumentoFiltro.AlbaranesTodos;
            vm.ActualizarSeleccionMultipleDocumentosProveedor([Assert.Single(vm.DocumentosProveedor)]);
            Assert.True(vm.MostrarBotonRetrocederPedido);
            // Reversing removes the delivery note, so the list under the same filter is empty. The
            // order is listed again under pending orders with its line pending.
            vm.RetrocederAlbaranAPedido();

            Assert.Empty(vm.DocumentosProveedor);
            vm.FiltroDocumentosProveedor = ProveedorDocumentoFiltro.PedidosPendientes;
            Assert.Equal(pedido.Numero.ToString(), Assert.Single(vm.DocumentosProveedor).Numero);
            Assert.Single(vm.ObtenerLineasPedidoPendientes(pedido));
        }
        finally { Limpiar(codigo, nombre); }
    }

    /// <summary>
    /// CON-11: con «por defecto, el IVA soportado no es deducible» en la empresa, la factura que
    /// funde dos albaranes desde la ficha del proveedor también queda no deducible, como las demás.
    /// </summary>
    [AvaloniaFact]
    public async Task La_factura_de_dos_albaranes_queda_no_deducible_si_la_empresa_lo_pide()
    {
        string codigo = Codigo(), nombre = "Proveedor de pruebas " + codigo;
        var vm = FichaConProveedorNuevo(codigo, nombre);
        // Updates the setting on every row of Defecto, since there is no WHERE. It then reloads
        // the runtime context and waits for it, so the view models read the new value.
        void Opcion(bool valor)
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"UPDATE {DbEngineHelper.Comillas("Defecto")} SET {DbEngineHelper.Comillas("IvaSoportadoNoDeducible")} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), valor);
            cmd.ExecuteNonQuery();
            SolvaDor.Shared.Context.SolvaDorRuntimeContext.Current.RecargarAsync().Wait();
        }
        try
        {
            // The option is turned on before the delivery notes and the invoice are created. The
            // finally block sets it back to false even when the test fails.
            Opcion(true);
            // Two delivery notes, each with one unit at 50, both in section 0.
            for (int i = 0; i < 2; i++)
            {
                var albaran = new DocumentoViewModel(DocumentoConfig.AlbaranProveedor);
                albaran.PrepararNuevoDocumentoDesdeSolicitud(new NuevoDocumentoRequest { CodTercero = codigo, NombreTercero = nombre, Seccion = "0" });
                albaran.NuevaLineaFinalCommand.Execute(null);
                albaran.LineaCodArticulo = "APRO1";
                albaran.LineaDescripcion = "Artículo de las pruebas de proveedores";
                albaran.LineaCantidad = "1";
                albaran.LineaPrecio = "50";
                albaran.AceptarLineaActualCommand.Execute(null);
                albaran.AceptarEdicionCommand.Execute(null);
            }
            vm.FiltroDocumentosProveedor = ProveedorDocumentoFiltro.AlbaranesTodos;
            // Selecting both delivery notes makes the invoicing merge them into one invoice.
            vm.ActualizarSeleccionMultipleDocumentosProveedor(vm.DocumentosProveedor.ToList());

            Assert.Contains("fusionando 2 albaranes", await vm.FacturarAlbaranesSeleccionadosAsync());

            var factura = Assert.Single(new AccessProveedorDocumentoRepository().ObtenerDocumentos(codigo, ProveedorDocumentoFiltro.FacturasTodas, null, null, ""));
            var leida = new AccessInmovilizadoRepository().LeerFacturaDeProveedor(codigo, factura.Numero, factura.Seccion)!;
            // The single merged invoice carries the non-deductible flag.
            Assert.True(ReglasIvaNoDeducible.NoDeduce(leida.IvaNoDeducible));
        }
        finally { Opcion(false); Limpiar(codigo, nombre); }
    }
}
