/*
 * Headless Avalonia tests that open DocumentoWindow on the shared demo company and drive its
 * DocumentoViewModel and named controls. Each test seeds or clears its own rows with raw SQL
 * through Ejecutar, works the window as a user would, and then either reads the stored row back
 * with Leer or opens a second window to check what is shown on reload. The constructor runs before
 * every test, builds the tables and resets the rows owned by these tests, so the tests depend on
 * that order. After each command or control change, Dispatcher.UIThread.RunJobs is called so that
 * queued UI work and bindings settle before the next assertion. Every window is closed in a
 * finally block, so a failed assertion does not leave it open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Modules.Documentos.Views;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Documentos;

/// <summary>
/// La ventana del documento (DocumentoWindow) con lo que su DocumentoViewModel da a la pantalla: las
/// líneas de los albaranes de una factura, los recuadros de la cabecera y los campos de la línea,
/// guardados y releídos. El cliente, la agencia, el descuento y el estado son los de estas pruebas
/// (CDOC2, AGDOC, DDOC, EDOC), para no tocar los de nadie.
/// </summary>
[Collection(EmpresaDemo.Coleccion)]
public class VentanaDocumentoPruebas
{
    /// <summary>
    /// Customer code used by every new albarán in these tests. The constructor deletes its
    /// albaranes, lines and invoices, so each test starts with no documents for it, and Leer's
    /// single-row reads pick up only what that test saved.
    /// </summary>
    private const string Cliente = "CDOC2";

    /// <summary>
    /// xUnit builds a new instance for each test, so this reset runs before every test. Spanish is
    /// loaded because the assertions compare against Spanish messages and dd/MM/yyyy dates.
    /// </summary>
    public VentanaDocumentoPruebas(EmpresaDemo demo)
    {
        SolvaDor.Shared.I18n.LanguageService.Load("es-ES");
        // Applies the instructions in EstructuraInicial.dbq to the demo company, so the tables
        // exist before the deletes and inserts below run.
        var estructura = new DbEstructuraUpdateService();
        estructura.ActualizarEmpresa(demo.Empresa,
            estructura.LeerInstrucciones(Path.Combine(AppContext.BaseDirectory, "EstructuraInicial.dbq")));

        // Clears the test customer's headers, lines and invoices. This includes invoice 9903,
        // which the rectificativa test inserts and does not delete itself.
        Ejecutar("DELETE FROM \"VenAlba\" WHERE \"CodCliente\" = ?", Cliente);
        Ejecutar("DELETE FROM \"VenAlbaLin\" WHERE \"CodCliente\" = ?", Cliente);
        Ejecutar("DELETE FROM \"VenFacturas\" WHERE \"CodCliente\" = ?", Cliente);
        // Each seeded row is deleted first, so the insert cannot collide with a row left by an
        // earlier run.
        Ejecutar("DELETE FROM \"Agencias\" WHERE \"CodAgencia\" = ?", "AGDOC");
        // The phone and contact are checked later as texts shown in the header once AGDOC is
        // chosen.
        Ejecutar("INSERT INTO \"Agencias\" (\"CodAgencia\", \"NombreAgencia\", \"Telefono\", \"PersonaContacto\") VALUES (?, ?, ?, ?)", "AGDOC", "Agencia de las pruebas", "911222333", "Marta");
        Ejecutar("DELETE FROM \"Descuentos\" WHERE \"CodDescuento\" = ?", "DDOC");
        // Every parameter is passed as a string, so the value needs a CAST. The 5 stored here is
        // what DDOC puts into Descuento1 in the line test.
        Ejecutar("INSERT INTO \"Descuentos\" (\"CodDescuento\", \"Descripcion\", \"Descuento\") VALUES (?, ?, CAST(? AS double precision))", "DDOC", "Descuento de las pruebas", "5");
        Ejecutar("DELETE FROM \"Estados\" WHERE \"Estado\" = ?", "EDOC");
        Ejecutar("INSERT INTO \"Estados\" (\"Estado\", \"Descripcion\") VALUES (?, ?)", "EDOC", "Estado de las pruebas");
    }

    /// <summary>
    /// Opens a new company connection for each call. It numbers the ? placeholders and binds the
    /// values to 1-based parameter names in order. All values are strings, so typed columns need a
    /// CAST in the SQL.
    /// </summary>
    private static void Ejecutar(string sql, params string[] valores)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        for (int i = 0; i < valores.Length; i++)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), valores[i]);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Una fila de la tabla, con las columnas pedidas como texto.</summary>
    private static string[] Leer(string sql, params string[] valores)
    {
        // Same binding as Ejecutar. The reader returns only the first row, and the test fails if
        // the query gives none.
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        for (int i = 0; i < valores.Length; i++)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), valores[i]);
        using var lector = cmd.ExecuteReader();
        // Without this Read, a query that matches nothing would fail later with a confusing error
        // instead of a failed assertion.
        Assert.True(lector.Read());
        // Each column is turned into text with the invariant culture. Null and DBNull become "",
        // booleans become "True" or "False", and decimals use a dot, which is the form Guardado
        // expects.
        return Enumerable.Range(0, lector.FieldCount).Select(i => Convert.ToString(lector.GetValue(i), System.Globalization.CultureInfo.InvariantCulture) ?? "").ToArray();
    }

    /// <summary>
    /// Parses a stored number as Leer returns it. For example "12" or "12.00" both give 12m, and
    /// decimal equality ignores trailing zeros, so either matches 12m.
    /// </summary>
    private static decimal Guardado(string texto) => decimal.Parse(texto, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses the number the screen shows, using the current culture and NumberStyles.Any, so the
    /// box's formatting does not matter to the comparison.
    /// </summary>
    private static decimal Numero(string texto) => decimal.Parse(texto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Finds a control by name. The test fails if the control is missing or of another type, and
    /// otherwise the control is returned typed.
    /// </summary>
    private static T Control<T>(Window ventana, string nombre) where T : Control => Assert.IsAssignableFrom<T>(ventana.FindControl<T>(nombre));

    /// <summary>Un albarán nuevo en la ventana, como con «Nuevo».</summary>
    private static (DocumentoWindow Ventana, DocumentoViewModel Vm) AlbaranNuevo()
    {
        // Show builds the visual tree, so FindControl and the bindings work before the view model
        // is touched.
        var ventana = new DocumentoWindow(DocumentoConfig.AlbaranCliente, Cliente);
        ventana.Show();
        var vm = Assert.IsType<DocumentoViewModel>(ventana.DataContext);
        // Puts the view model into a new document for the test customer in section "0", as the
        // «Nuevo» command would.
        vm.PrepararNuevoDocumentoDesdeSolicitud(new NuevoDocumentoRequest
        {
            CodTercero = Cliente, NombreTercero = "Cliente de las pruebas de la ventana", Seccion = "0",
        });
        // Flushes the work queued by the preparation, so the controls reflect the new document
        // before the caller writes into them.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return (ventana, vm);
    }

    /// <summary>Un documento guardado abierto en su ventana, como desde la ficha del cliente o del proveedor.</summary>
    private static (DocumentoWindow Ventana, DocumentoViewModel Vm) DocumentoAbierto(DocumentoConfig config, string tercero, string seccion, string numero)
    {
        // The window is built for a given config and third party, and the document is then loaded
        // by section, number and third party.
        var ventana = new DocumentoWindow(config, tercero);
        ventana.Show();
        var vm = Assert.IsType<DocumentoViewModel>(ventana.DataContext);
        vm.CargarDocumentoDeCliente("", seccion, numero, tercero);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return (ventana, vm);
    }

    /// <summary>Una línea nueva en la ventana: un artículo de las pruebas, cantidad 1 a 10.</summary>
    private static void LineaDeUnArticulo(DocumentoWindow ventana, DocumentoViewModel vm)
    {
        // RunJobs after the command lets the line editors bind to the new line before text is
        // typed into them.
        vm.NuevaLineaFinalCommand.Execute(null);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // Article and quantity go in through the text boxes, as typed input. The price is set on
        // the view model instead: quantity 1 at price 10.
        Control<TextBox>(ventana, "LineaArticuloTextBox").Text = "ADOC1";
        Control<TextBox>(ventana, "LineaCantidadTextBox").Text = "1";
        vm.LineaPrecio = "10";
    }

    /// <summary>VEN-04 / DOC-04: una factura de la demostración enseña, a la derecha de su cabecera, las líneas de su albarán, con el número del albarán.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void LaFacturaEnsenaLasLineasDeSuAlbaran()
    {
        // Demo invoice 1 of customer 4300000011, section "0", whose albarán has four lines.
        var (ventana, _) = DocumentoAbierto(DocumentoConfig.FacturaCliente, "4300000011", "0", "1");
        try
        {
            var rejilla = Control<DataGrid>(ventana, "LineasOrigenFacturaGrid");
            Assert.True(rejilla.IsEffectivelyVisible);
            var filas = rejilla.GetVisualDescendants().OfType<DataGridRow>().ToList();
            // Counts the realized rows of the origin grid, which at the starting size are all four
            // lines of the albarán.
            Assert.Equal(4, filas.Count);
            // The row is picked by Index 0 rather than by position in the visual tree. Its first
            // TextBlock holds the albarán number, "4".
            var primera = filas.Single(f => f.Index == 0).GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Equal("4", primera[0]);
            // The notice for an invoice without an albarán stays hidden, because this invoice has
            // origin lines.
            Assert.False(Control<TextBlock>(ventana, "AvisoOrigenFacturaTexto").IsEffectivelyVisible);
        }
        finally
        {
            ventana.Close();
        }
    }

    /// <summary>
    /// Maqueta: a su tamaño de partida (1180×820), en una factura las líneas de su albarán no pisan ni las líneas ni
    /// el detalle de la línea, y el final de la cabecera (el volumen) se alcanza desplazándola.
    /// </summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void AlTamanoDePartidaNadaSePisaYLaCabeceraSeAlcanza()
    {
        var (ventana, _) = DocumentoAbierto(DocumentoConfig.FacturaCliente, "4300000011", "0", "1");
        try
        {
            // Box of a control in window coordinates: its top-left corner translated into the
            // window, plus its own size.
            Rect Caja(string nombre)
            {
                var control = Control<Control>(ventana, nombre);
                return new Rect(control.TranslatePoint(default, ventana)!.Value, control.Bounds.Size);
            }
            var origen = Caja("LineasOrigenFacturaGrid");
            // The origin grid must overlap neither the line grid nor the line detail.
            Assert.False(origen.Intersects(Caja("DetalleLineaGrid")) || origen.Intersects(Caja("LineasGrid")));

            // BringIntoView scrolls the header. After layout, the volume box's right edge must lie
            // inside the window width, which shows that the end of the header can be reached.
            Control<TextBox>(ventana, "VolumenTextBox").BringIntoView();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.True(Caja("VolumenTextBox").Right <= ventana.Bounds.Width);
        }
        finally
        {
            ventana.Close();
        }
    }

    /// <summary>
    /// DOC-07: una factura sin albarán enseña el aviso en lugar de las líneas; una rectificativa, su banda y las
    /// líneas de la factura que rectifica; y la rectificada, la banda de aviso con el número de su rectificativa.
    /// </summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void SinAlbaranSaleElAvisoYLaRectificativaSuBanda()
    {
        // Copies invoice 1's row under a new number. The parameters are, in order: the new number,
        // the Rectificativa flag, the related document, the related customer, and the customer
        // whose invoice 1 is copied.
        const string copia = "INSERT INTO \"VenFacturas\" (\"CodCliente\", \"NumFactura\", \"Seccion\", \"FechaFactura\", \"Rectificativa\", " +
                             "\"DocRelacionadoEC\", \"CliProRelacionadoEC\") SELECT \"CodCliente\", CAST(? AS integer), \"Seccion\", \"FechaFactura\", " +
                             "CAST(? AS boolean), ?, ? FROM \"VenFacturas\" WHERE \"CodCliente\" = ? AND \"NumFactura\" = 1";
        // Removes copies left by an earlier run before inserting them again.
        Ejecutar("DELETE FROM \"VenFacturas\" WHERE \"CodCliente\" = ? AND \"NumFactura\" IN (9901, 9902)", "4300000011");
        // 9901 has no related invoice and no albarán, so its window shows the notice in place of
        // the origin lines.
        Ejecutar(copia, "9901", "false", "", "", "4300000011");
        // 9902 is marked rectificativa and points to invoice 1 of the same customer. Its band
        // appears, and the origin grid shows invoice 1's four lines.
        Ejecutar(copia, "9902", "true", "1", "4300000011", "4300000011");
        var (ventana, vm) = DocumentoAbierto(DocumentoConfig.FacturaCliente, "4300000011", "0", "9901");
        try
        {
            Assert.True(Control<TextBlock>(ventana, "AvisoOrigenFacturaTexto").IsEffectivelyVisible);
            Assert.False(vm.MostrarBandaRectificativa);

            // Reloads in the same window and view model, so the band state must change with the
            // document loaded.
            vm.CargarDocumentoDeCliente("", "0", "9902", "4300000011");
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.True(vm.MostrarBandaEsUnaRectificativa);
            Assert.Contains(ventana.GetVisualDescendants().OfType<TextBlock>(), b => b.IsEffectivelyVisible && b.Text == vm.BandaRectificativa);
            Assert.Equal(4, Control<DataGrid>(ventana, "LineasOrigenFacturaGrid").GetVisualDescendants().OfType<DataGridRow>().Count());

            // Going back to invoice 1, the band becomes a notice that names its rectificativa,
            // 9902.
            vm.CargarDocumentoDeCliente("", "0", "1", "4300000011");
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.True(vm.BandaRectificativaEsAviso);
            Assert.Contains("9902", vm.BandaRectificativa);
        }
        finally
        {
            ventana.Close();
            // The copies are deleted in the finally block, so they are removed even when an
            // assertion fails.
            Ejecutar("DELETE FROM \"VenFacturas\" WHERE \"CodCliente\" = ? AND \"NumFactura\" IN (9901, 9902)", "4300000011");
        }
    }

    /// <summary>DOC-01 / VEN-03: la agencia, los bultos, el peso, el volumen, los portes, el técnico, la moneda y el descuento comercial de un albarán se guardan en su cabecera y se ven al volver a abrirlo.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void LaCabeceraDelAlbaranSeGuardaYSeRelee()
    {
        var (ventana, vm) = AlbaranNuevo();
        try
        {
            // Setting Code on the lookup is enough for the view model to fill in the description.
            // That is why the assertion below runs before RunJobs.
            Control<LookupBox>(ventana, "AgenciaLookup").Code = "AGDOC";
            Control<TextBox>(ventana, "BultosTextBox").Text = "3";
            Control<TextBox>(ventana, "PesoTextBox").Text = "12";
            Control<TextBox>(ventana, "VolumenTextBox").Text = "2";
            Control<TextBox>(ventana, "TipoPortesTextBox").Text = "D";
            Control<TextBox>(ventana, "ImportePorteTextBox").Text = "7";
            Control<TextBox>(ventana, "TecnicoTextBox").Text = "TDOC";
            Control<LookupBox>(ventana, "MonedaLookup").Code = "EUR";
            Control<TextBox>(ventana, "DescuentoComercialTextBox").Text = "DC1";
            Assert.Equal("Agencia de las pruebas", vm.DescripcionAgenciaTransporte);
            // The agency's phone and contact reach their boxes only after the queued UI work runs.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            var textos = ventana.GetVisualDescendants().OfType<TextBox>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
            Assert.Contains("911222333", textos);
            Assert.Contains("Marta", textos);
            // Saves the document. IsEnEdicion false means the save finished, and ArticuloAviso is
            // the failure message if it did not.
            vm.AceptarEdicionCommand.Execute(null);
            Assert.False(vm.IsEnEdicion, vm.ArticuloAviso);
        }
        finally
        {
            ventana.Close();
        }

        // Only one albarán exists for the test customer, so the single row read here is the one
        // just saved.
        var fila = Leer("SELECT \"CodAgenciaTransporte\", \"Bultos\", \"Peso\", \"Volumen\", \"TipoPortes\", \"ImportePorte\", \"CodTecnico\", \"CodMoneda\", \"DescuentoComercial\" FROM \"VenAlba\" WHERE \"CodCliente\" = ?", Cliente);
        Assert.Equal(("AGDOC", 3m, 12m, 2m, "D", 7m, "TDOC", "EUR", "DC1"),
            (fila[0], Guardado(fila[1]), Guardado(fila[2]), Guardado(fila[3]), fila[4], Guardado(fila[5]), fila[6], fila[7], fila[8]));

        // A second window for the same customer, with no document number. The assertions expect it
        // to show the albarán just saved, the only one this customer has.
        var otra = new DocumentoWindow(DocumentoConfig.AlbaranCliente, Cliente);
        otra.Show();
        try
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            var agencia = Control<LookupBox>(otra, "AgenciaLookup");
            Assert.Equal(("AGDOC", "Agencia de las pruebas"), (agencia.Code, agencia.Description));
            Assert.Equal(3m, Numero(Control<TextBox>(otra, "BultosTextBox").Text!));
            Assert.Equal(12m, Numero(Control<TextBox>(otra, "PesoTextBox").Text!));
            Assert.Equal(2m, Numero(Control<TextBox>(otra, "VolumenTextBox").Text!));
            Assert.Equal(7m, Numero(Control<TextBox>(otra, "ImportePorteTextBox").Text!));
            Assert.Equal("D", Control<TextBox>(otra, "TipoPortesTextBox").Text);
            Assert.Equal("TDOC", Control<TextBox>(otra, "TecnicoTextBox").Text);
            // The description "Euro" comes from the currency lookup, not from the albarán row.
            Assert.Equal(("EUR", "Euro"), (Control<LookupBox>(otra, "MonedaLookup").Code, Control<LookupBox>(otra, "MonedaLookup").Description));
            Assert.Equal("DC1", Control<TextBox>(otra, "DescuentoComercialTextBox").Text);
            // Fuera de la edición los recuadros no se tocan, tampoco después de cancelarla.
            var bultos = Control<TextBox>(otra, "BultosTextBox");
            // Starts edit mode and then cancels it, to check that cancelling makes the boxes
            // read-only again.
            var vm2 = Assert.IsType<DocumentoViewModel>(otra.DataContext);
            Assert.True(bultos.IsReadOnly);
            vm2.ModificarRegistroCommand.Execute(null);
            Assert.False(bultos.IsReadOnly);
            vm2.CancelarEdicionCommand.Execute(null);
            Assert.True(bultos.IsReadOnly);
        }
        finally
        {
            otra.Close();
        }
    }

    /// <summary>DOC-01 / ANA: el código de IVA, el de descuento, los descuentos 2 y 3, el estado, la fecha de entrega y el centro de coste de una línea se guardan en la tabla de líneas y se ven al volver a abrir el albarán.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void LosCamposDeLaLineaSeGuardanYSeReleen()
    {
        var (ventana, vm) = AlbaranNuevo();
        try
        {
            LineaDeUnArticulo(ventana, vm);
            // Each code is set on the line's lookups and text boxes, as the user would set it.
            Control<LookupBox>(ventana, "LineaIvaLookup").Code = "10";
            // Choosing DDOC gives Descuento1 the 5 seeded in the constructor, which the row read
            // below expects.
            Control<LookupBox>(ventana, "LineaDescuentoLookup").Code = "DDOC";
            Control<TextBox>(ventana, "LineaDescuento2TextBox").Text = "2";
            Control<TextBox>(ventana, "LineaDescuento3TextBox").Text = "1";
            Control<TextBox>(ventana, "LineaEstadoTextBox").Text = "EDOC";
            Control<TextBox>(ventana, "LineaFechaEntregaTextBox").Text = "31/12/2030";
            Control<LookupBox>(ventana, "LineaCentroCosteLookup").Code = "DEL01";
            // The line is accepted into the document first, and only then is the document saved.
            vm.AceptarLineaActualCommand.Execute(null);
            vm.AceptarEdicionCommand.Execute(null);
            Assert.False(vm.IsEnEdicion, vm.ArticuloAviso);
        }
        finally
        {
            ventana.Close();
        }

        // The saved line is read back. FechaEntrega is parsed with the invariant culture and
        // reduced to its date, so the time part is ignored. "31/12/2030" typed on screen must come
        // back as 2030-12-31.
        var fila = Leer("SELECT \"CodIVA\", \"CodDescuento\", \"Descuento1\", \"Descuento2\", \"Descuento3\", \"CodEstado\", \"FechaEntrega\", \"CodCentroCoste\" FROM \"VenAlbaLin\" WHERE \"CodCliente\" = ?", Cliente);
        Assert.Equal(("10", "DDOC", 5m, 2m, 1m, "EDOC", new DateTime(2030, 12, 31), "DEL01"),
            (fila[0], fila[1], Guardado(fila[2]), Guardado(fila[3]), Guardado(fila[4]), fila[5],
             DateTime.Parse(fila[6], System.Globalization.CultureInfo.InvariantCulture).Date, fila[7]));

        var otra = new DocumentoWindow(DocumentoConfig.AlbaranCliente, Cliente);
        otra.Show();
        try
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            // The description "Reducido 10%" comes from the VAT table of the demo data.
            Assert.Equal(("10", "Reducido 10%"), (Control<LookupBox>(otra, "LineaIvaLookup").Code, Control<LookupBox>(otra, "LineaIvaLookup").Description));
            Assert.Equal(("DDOC", "Descuento de las pruebas"), (Control<LookupBox>(otra, "LineaDescuentoLookup").Code, Control<LookupBox>(otra, "LineaDescuentoLookup").Description));
            Assert.Equal(2m, Numero(Control<TextBox>(otra, "LineaDescuento2TextBox").Text!));
            Assert.Equal(1m, Numero(Control<TextBox>(otra, "LineaDescuento3TextBox").Text!));
            Assert.Equal("EDOC", Control<TextBox>(otra, "LineaEstadoTextBox").Text);
            Assert.Equal("31/12/2030", Control<TextBox>(otra, "LineaFechaEntregaTextBox").Text);
            Assert.Equal("DEL01", Control<LookupBox>(otra, "LineaCentroCosteLookup").Code);
        }
        finally
        {
            otra.Close();
        }
    }

    /// <summary>
    /// Finds a button by its text. Single fails the test if no button, or more than one, has that
    /// text.
    /// </summary>
    private static Button Boton(Window ventana, string texto)
        => ventana.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, texto));

    /// <summary>
    /// DOC-07 / VEN-03: un albarán marcado «Rectificativa» guarda la marca, la factura origen y su fecha, y se ven al
    /// volver a abrirlo; «Verificar factura origen» da sus avisos y «Facturar albarán» lo lleva por el camino de la
    /// rectificativa (sin fecha origen, su aviso; con ella, el aviso de la edición gratuita).
    /// </summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void LaRectificativaDelAlbaranSeGuardaYSeFacturaComoRectificativa()
    {
        // Origin invoice 9903 for the test customer, dated 2023-03-15. The constructor's delete of
        // VenFacturas removes it before the next test.
        Ejecutar("INSERT INTO \"VenFacturas\" (\"CodCliente\", \"NumFactura\", \"Seccion\", \"FechaFactura\", \"Rectificativa\") " +
                 "VALUES (?, 9903, '0', CAST(? AS timestamp), false)", Cliente, "2023-03-15");
        var (ventana, vm) = AlbaranNuevo();
        try
        {
            // The albarán is saved once with one line, then reopened for editing so the
            // rectificativa fields apply to an existing record.
            LineaDeUnArticulo(ventana, vm);
            vm.AceptarLineaActualCommand.Execute(null);
            vm.AceptarEdicionCommand.Execute(null);
            vm.ModificarRegistroCommand.Execute(null);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            // The checkbox has no name, so it is found by its text.
            ventana.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "Rectificativa")).IsChecked = true;
            // Setting the origin number on the view model checks it at once. A number with no
            // invoice for the customer gives the not-found message, and 9903 is found.
            vm.DocRelacionadoEC = "9999";
            Assert.Equal("No existe la factura origen 9999 para el cliente CDOC2.", vm.ArticuloAviso);
            vm.DocRelacionadoEC = "9903";
            Assert.StartsWith("Factura origen 9903 encontrada", vm.ArticuloAviso);
            vm.AceptarEdicionCommand.Execute(null);
            Assert.False(vm.IsEnEdicion, vm.ArticuloAviso);
        }
        finally
        {
            ventana.Close();
        }

        // The flag is read as "True" through the invariant conversion. The origin date was never
        // typed: it was filled from invoice 9903's 2023-03-15 and is stored as "15/03/2023".
        var fila = Leer("SELECT \"Rectificativa\", \"DocRelacionadoEC\", \"FechaFacturaRelacionadoEC\" FROM \"VenAlba\" WHERE \"CodCliente\" = ?", Cliente);
        Assert.Equal(new[] { "True", "9903", "15/03/2023" }, fila);

        var otra = new DocumentoWindow(DocumentoConfig.AlbaranCliente, Cliente);
        otra.Show();
        try
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            var vm2 = Assert.IsType<DocumentoViewModel>(otra.DataContext);
            Assert.Equal((true, "9903", "15/03/2023"), (vm2.Rectificativa, vm2.DocRelacionadoEC, vm2.FechaFacturaRelacionadoEC));
            // The button's command is run directly.
            Boton(otra, "Verificar factura origen").Command!.Execute(null);
            Assert.Equal("Factura origen 9903 validada correctamente con fecha 15/03/2023.", vm2.ArticuloAviso);

            var facturar = Boton(otra, "Facturar albarán");
            vm2.FechaFacturaRelacionadoEC = "";
            // Raising ClickEvent runs the button's click handler. With the origin date cleared,
            // the rectificativa path stops with the message asking for invoice and date.
            facturar.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Assert.Equal("Para una rectificativa hay que informar factura origen y fecha origen.", vm2.ArticuloAviso);
            vm2.FechaFacturaRelacionadoEC = "15/03/2023";
            facturar.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            // With the date restored, the check goes further and stops at the message that the
            // company does not issue sales invoices.
            Assert.Contains("no emite facturas de venta", vm2.ArticuloAviso);
        }
        finally
        {
            otra.Close();
        }
    }

    /// <summary>
    /// DOC-07: recorrer con la barra dos albaranes rectificativos con el mismo número y distinto cliente (y uno sin
    /// marcar) no escribe en ninguna fila de VenAlba, y cada uno enseña su marca, su factura origen y su fecha.
    /// </summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void RecorrerLosAlbaranesNoEscribeYCadaUnoEnsenaSuOrigen()
    {
        const string otro = "CDOC3";
        // Inserts an albarán in section "0" dated today. The parameters are, in order: customer,
        // number, flag, origin document, origin customer, origin date.
        const string alta = "INSERT INTO \"VenAlba\" (\"CodCliente\", \"NumAlbaran\", \"Seccion\", \"FechaAlbaran\", \"Rectificativa\", " +
                            "\"DocRelacionadoEC\", \"CliProRelacionadoEC\", \"FechaFacturaRelacionadoEC\") " +
                            "VALUES (?, CAST(? AS integer), '0', CURRENT_DATE, CAST(? AS boolean), ?, ?, ?)";
        // Folds every matching row into one string, ordered by customer and number, as a snapshot
        // of the rows. Comparing it before and after shows whether navigating wrote anything.
        const string filas = "SELECT string_agg(concat_ws('|', \"CodCliente\", \"NumAlbaran\", \"Rectificativa\", \"DocRelacionadoEC\", " +
                             "\"CliProRelacionadoEC\", \"FechaFacturaRelacionadoEC\"), ';' ORDER BY \"CodCliente\", \"NumAlbaran\") " +
                             "FROM \"VenAlba\" WHERE \"CodCliente\" IN (?, ?)";
        Ejecutar("DELETE FROM \"VenAlba\" WHERE \"CodCliente\" = ?", otro);
        // Both rectificativa albaranes are number 1 for different customers. A lookup by number
        // alone could not tell them apart.
        Ejecutar(alta, Cliente, "1", "true", "9903", Cliente, "15/03/2023");
        Ejecutar(alta, otro, "1", "true", "9904", otro, "20/04/2023");
        Ejecutar(alta, Cliente, "2", "false", "", "", "");
        var antes = Leer(filas, Cliente, otro);
        // No third party is given, so navigation can move between albaranes of different
        // customers.
        var ventana = new DocumentoWindow(DocumentoConfig.AlbaranCliente);
        ventana.Show();
        try
        {
            var vm = Assert.IsType<DocumentoViewModel>(ventana.DataContext);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            // Loads a document and returns its position in the navigation. Positions, not numbers,
            // are the keys of the expected values.
            int Indice(string cliente, int numero)
            {
                vm.CargarDocumento("", "0", numero.ToString(), cliente);
                return vm.RegistroActualNumero;
            }
            var esperado = new Dictionary<int, (bool, string, string, string)>
            {
                [Indice(Cliente, 1)] = (true, "9903", Cliente, "15/03/2023"),
                [Indice(otro, 1)] = (true, "9904", otro, "20/04/2023"),
                [Indice(Cliente, 2)] = (false, "", "", ""),
            };
            vm.CargarDocumento("", "0", "1", Cliente);
            // The visit order moves forward and backward across the three albaranes and ends back
            // at CDOC3's.
            foreach (var destino in new[] { Indice(otro, 1), Indice(Cliente, 2), Indice(Cliente, 1), Indice(otro, 1) })
            {
                // Steps one record at a time with the next or previous command until the position
                // matches, so each visit goes through the navigation commands being tested.
                while (vm.RegistroActualNumero != destino)
                    (destino > vm.RegistroActualNumero ? vm.RegistroSiguienteCommand : vm.RegistroAnteriorCommand).Execute(null);
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                Assert.Equal(esperado[destino], (vm.Rectificativa, vm.DocRelacionadoEC, vm.CliProRelacionadoEC, vm.FechaFacturaRelacionadoEC));
            }
        }
        finally
        {
            ventana.Close();
        }
        // The snapshot must be identical after navigating, and the extra customer's rows are then
        // removed.
        Assert.Equal(antes, Leer(filas, Cliente, otro));
        Ejecutar("DELETE FROM \"VenAlba\" WHERE \"CodCliente\" = ?", otro);
    }

    /// <summary>
    /// COM-03: un albarán de proveedor marcado «Rectificativa» se factura como los demás («Facturar albarán» abre la
    /// facturación del proveedor) y no enseña «Verificar factura origen», que es de los albaranes de cliente.
    /// </summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void ElAlbaranDeProveedorRectificativoSeFacturaComoLosDemas()
    {
        const string proveedor = "PDOC2";
        Ejecutar("DELETE FROM \"ComAlba\" WHERE \"CodProveedor\" = ?", proveedor);
        // A supplier albarán number 1, marked rectificativa and with no origin invoice.
        Ejecutar("INSERT INTO \"ComAlba\" (\"CodProveedor\", \"NumAlbaran\", \"Seccion\", \"FechaAlbaran\", \"Rectificativa\") " +
                 "VALUES (?, 1, '0', CURRENT_DATE, true)", proveedor);
        var ventana = new DocumentoWindow(DocumentoConfig.AlbaranProveedor, proveedor);
        ventana.Show();
        try
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.True(Assert.IsType<DocumentoViewModel>(ventana.DataContext).Rectificativa);
            // The verify button exists in the supplier window but is not visible.
            Assert.False(Boton(ventana, "Verificar factura origen").IsVisible);
            Boton(ventana, "Facturar albarán").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            // Clicking «Facturar albarán» must leave exactly one owned window, the supplier's
            // new-invoice window, which is then closed.
            var facturar = Assert.IsType<NuevaFacturaWindow>(Assert.Single(ventana.OwnedWindows));
            facturar.Close();
        }
        finally
        {
            ventana.Close();
            Ejecutar("DELETE FROM \"ComAlba\" WHERE \"CodProveedor\" = ?", proveedor);
        }
    }

    /// <summary>
    /// Maqueta: a 1180×820 la marca de agua de una factura de la demostración y el motivo por el que no se edita una
    /// factura de proveedor que sale de un albarán se leen enteros (nada que los contenga los recorta).
    /// </summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void AlTamanoDePartidaLaMarcaDeAguaYElMotivoSeLeenEnteros()
    {
        // Takes the control's box in window coordinates, including any transforms. Every ancestor
        // that clips to its bounds must contain that box, and a failure names the container that
        // clips it.
        static void Entero(Window ventana, Control control)
        {
            var caja = new Rect(control.Bounds.Size).TransformToAABB(control.TransformToVisual(ventana)!.Value);
            foreach (var contenedor in control.GetVisualAncestors().OfType<Visual>().Where(v => v.ClipToBounds))
                Assert.True(new Rect(contenedor.TranslatePoint(default, ventana)!.Value, contenedor.Bounds.Size).Contains(caja),
                    $"{contenedor.GetType().Name} recorta {caja}");
        }

        var (factura, _) = DocumentoAbierto(DocumentoConfig.FacturaCliente, "4300000011", "0", "1");
        try
        {
            var marca = Control<TextBlock>(factura, "MarcaDeAguaPantalla");
            // Waits up to 100 × 50 ms, that is 5 s, for the watermark to become visible, pumping
            // the dispatcher each time, because it appears only after queued work runs.
            for (int i = 0; i < 100 && !marca.IsVisible; i++)
            {
                Thread.Sleep(50);
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            }
            Assert.True(marca.IsVisible);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            // The laid-out line count must equal the number of lines separated by '\n'. For
            // example "A\nB" must lay out as two lines and no more, so the text did not wrap.
            Assert.Equal(marca.Text!.Split('\n').Length, marca.TextLayout.TextLines.Count);
            Entero(factura, marca);
        }
        finally
        {
            factura.Close();
        }

        // The supplier invoice is opened with an empty section.
        var (deProveedor, vm) = DocumentoAbierto(DocumentoConfig.FacturaProveedor, "4000000003", "", "1");
        try
        {
            // The reason text is found by matching the view model's text, which must not be empty,
            // so Single finds the one TextBlock that shows it.
            var motivo = deProveedor.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == vm.MotivoParaNoEditarLaFacturaDeProveedor && t.Text.Length > 0);
            Entero(deProveedor, motivo);
        }
        finally
        {
            deProveedor.Close();
        }
    }
}
