/*
 * Avalonia window that lists the VERI*FACTU records stored locally for a chosen environment and
 * drives the actions on them: the local chain check, the comparison with the AEAT, sending,
 * retrying rejections, annulment, correcting invoice data, subsanación, setting non-sendable
 * records aside and re-fixing the chain witness. Construir builds the controls once. Cargar
 * refills the row collection bound to the grid, then rewrites the summary and detail boxes from
 * the repositories. The actions that change records check the company's queue data, ask for
 * confirmation and run most slow calls on a worker thread. They call Cargar before writing their
 * own message, because a successful Cargar overwrites both text boxes. Two flags, _enviando and
 * _trabajando, keep actions from overlapping, and the annul, subsanar and retry actions end by
 * calling EnviarAsync with their own lines as a preamble.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Modules.Tablas.Configuracion.Services;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Modules.Tablas.Configuracion.Views;

/// <summary>
/// Lo que se ha mandado a la AEAT por VERI*FACTU, tal como quedó grabado en esta base de datos.
///
/// Esto no sale de las facturas: lee la tabla de registros. Así, aunque se cambiara un
/// cliente después de facturar, aquí se vería el registro con el que se declaró y su huella.
/// </summary>
public sealed partial class RegistrosVerifactuWindow : Window
{
    /// <summary>
    /// Repository for the stored records: the list of environments, the rows, the send data keyed
    /// by record, and the saved XML. Every read from it here is filtered by the environment chosen
    /// in the combo.
    /// </summary>
    private readonly RegistrosOficialesRepository _repository = new();
    /// <summary>
    /// Rows shown in the grid. The grid's ItemsSource is this same collection, so Cargar clears and
    /// refills it instead of replacing it. SituacionDeLaFactura also reads from it, so its answers
    /// reflect the last load, not the database at that moment.
    /// </summary>
    private readonly ObservableCollection<FilaRegistro> _filas = new();
    /// <summary>
    /// Service used for the chain witness, the queue data (environment and issuer NIF), sending
    /// pending records, the comparison with the AEAT and the check of invoices against their
    /// records.
    /// </summary>
    private readonly ServicioEnvioVerifactu _envio = new();
    private readonly AccessEnvioVerifactuRepository _colaEnvio = new();
    private readonly AccessAnulacionVerifactuRepository _anulaciones = new();
    private readonly AccessSubsanacionVerifactuRepository _subsanaciones = new();
    private readonly AccessCorreccionFiscalFacturaRepository _correccionFiscal = new();
    /// <summary>
    /// Controls created in Construir, which the constructor runs before the window can open. The
    /// null-forgiving initialisers depend on that order, since handlers read these fields without
    /// null checks.
    /// </summary>
    private ComboBox _comboEntorno = null!;
    private DataGrid _grid = null!;
    private TextBlock _resumen = null!;
    private Button _botonCotejar = null!, _botonEnviar = null!, _botonRefijar = null!;
    private TextBox _detalle = null!;
    /// <summary>
    /// True while a send or a comparison with the AEAT is running. It blocks re-entry into
    /// EnviarAsync and makes MostrarFilaSeleccionada leave the detail box alone, so the progress
    /// lines are not replaced by the selected row's text.
    /// </summary>
    private bool _enviando;
    private ComboBox _comboEjercicio = null!;
    /// <summary>
    /// True while one of the other actions runs (refix, retry, annul, correct data, subsanar, set
    /// aside). EnviarAsync only checks _enviando, so an action holding this flag can still finish
    /// by calling EnviarAsync. Both flags are cleared in finally blocks.
    /// </summary>
    private bool _trabajando;
    /// <summary>
    /// The red chain band. PintarBandaCadena shows or hides the text, its border and _botonRefijar
    /// together.
    /// </summary>
    private TextBlock _bandaCadena = null!;
    private Border _marcoBandaCadena = null!;

    public RegistrosVerifactuWindow()
    {
        Title = "Registros de VERI*FACTU";
        Width = 1040;
        Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Content is built before the window opens, so every control field is set before any
        // handler can run.
        Content = Construir();
        // Loading waits until the window has opened and is posted at background priority, so the
        // window is drawn before the repositories are read. CargarEntornos then selects an
        // environment, and that selection change runs Cargar.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(CargarEntornos, Avalonia.Threading.DispatcherPriority.Background);
    }

    private Control Construir()
    {
        // Dock order matters. The header, the red band and the summary dock to the top in the
        // order they are added, and the detail box docks to the bottom. The grid is added last and
        // fills the remaining space because LastChildFill is true.
        var panel = new DockPanel { LastChildFill = true, Margin = new Avalonia.Thickness(10) };

        var barra = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var pieBotones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The header stacks two rows: the view and query buttons on top, and the actions that
        // change records below.
        var cabecera = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6, Margin = new Avalonia.Thickness(0, 0, 0, 8) };
        cabecera.Children.Add(barra);
        cabecera.Children.Add(pieBotones);

        barra.Children.Add(new TextBlock { Text = "Entorno:", VerticalAlignment = VerticalAlignment.Center });
        _comboEntorno = new ComboBox { Width = 160 };
        // Changing the environment reloads everything, since every read is filtered by
        // EntornoElegido.
        _comboEntorno.SelectionChanged += (_, _) => Cargar();
        barra.Children.Add(_comboEntorno);

        var refrescar = new Button { Content = "Refrescar" };
        refrescar.Click += (_, _) => Cargar();
        barra.Children.Add(refrescar);

        var comprobar = new Button { Content = "Comprobar la cadena", Background = new SolidColorBrush(Color.Parse("#2563EB")), Foreground = Brushes.White };
        ToolTip.SetTip(comprobar,
            "Repasa los registros de esta base de datos contra sí mismos: las huellas y el encadenamiento. Y desde la release627, también que cada FACTURA siga diciendo lo que se declaró de ella. No habla con la AEAT. Ojo: si falta un trozo entero de la cadena, esto sale verde — para eso está «Cotejar con la AEAT».");
        // The chain check is synchronous and runs on the UI thread, unlike the comparison with the
        // AEAT.
        comprobar.Click += (_, _) => Comprobar();
        barra.Children.Add(comprobar);

        barra.Children.Add(new TextBlock { Text = "Ejercicio:", VerticalAlignment = VerticalAlignment.Center });
        _comboEjercicio = new ComboBox { Width = 90 };
        // The year list runs from next year downwards and stops at 2024 or four years back,
        // whichever is later. With today in 2025 the loop starts at 2026 and the bound is
        // max(2024, 2021), giving 2026, 2025, 2024; in 2030 it gives 2031 down to 2026. The
        // current year is preselected. The items are boxed ints, which lets CotejarConLaAeatAsync
        // pattern-match SelectedItem as int.
        var anioActual = DateTime.Today.Year;
        for (var anio = anioActual + 1; anio >= 2024 && anio >= anioActual - 4; anio--)
            _comboEjercicio.Items.Add(anio);
        _comboEjercicio.SelectedItem = anioActual;
        barra.Children.Add(_comboEjercicio);

        _botonCotejar = new Button { Content = "Cotejar con la AEAT", Background = new SolidColorBrush(Color.Parse("#7C3AED")), Foreground = Brushes.White };
        ToolTip.SetTip(_botonCotejar,
            "Le pregunta a la AEAT qué registros tiene de ese ejercicio y lo compara con lo que hay aquí. Es lo único que detecta que se haya facturado desde OTRA copia de la base de datos, en otro ordenador. Son doce consultas (una por mes) y tarda un poco. No cambia nada: solo mira.");
        // The handler awaits CotejarConLaAeatAsync, whose own guard returns at once if a send or
        // another action is already running.
        _botonCotejar.Click += async (_, _) => await CotejarConLaAeatAsync();
        barra.Children.Add(_botonCotejar);

        var xml = new Button { Content = "Ver el XML del registro" };
        xml.Click += (_, _) => VerXml();
        barra.Children.Add(xml);

        var guardarXml = new Button { Content = "Guardar el XML" };
        ToolTip.SetTip(guardarXml, "Guarda en un fichero el XML del registro elegido, tal como se firmó y se envió a la AEAT. No es una reconstrucción: es lo que se mandó.");
        guardarXml.Click += async (_, _) => await GuardarXmlAsync();
        barra.Children.Add(guardarXml);

        var copiar = new Button { Content = "Copiar el texto" };
        ToolTip.SetTip(copiar, "Copia al portapapeles todo lo que hay en el cuadro de abajo (el resumen y el detalle), para pegarlo en un correo o guardarlo.");
        copiar.Click += async (_, _) => await CopiarTextoAsync();
        barra.Children.Add(copiar);

        var cerrar = new Button { Content = "Cerrar" };
        cerrar.Click += (_, _) => Close();
        barra.Children.Add(cerrar);

        pieBotones.Children.Add(new TextBlock { Text = "Acciones:", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse("#475569")) });
        _botonEnviar = new Button { Content = "Enviar a la AEAT", Background = new SolidColorBrush(Color.Parse("#047857")), Foreground = Brushes.White };
        _botonEnviar.Click += async (_, _) => await EnviarAsync();
        pieBotones.Children.Add(_botonEnviar);

        var reintentar = new Button { Content = "Reintentar los rechazados" };
        reintentar.Click += async (_, _) => await ReintentarRechazadosAsync();
        pieBotones.Children.Add(reintentar);

        var corregirRechazo = new Button { Content = "Corregir el registro (subsanar)" };
        pieBotones.Children.Add(corregirRechazo);

        var corregirDatos = new Button { Content = "Corregir los datos de la factura" };
        ToolTip.SetTip(corregirDatos,
            "Cambia el NIF, el nombre fiscal, el país y las casillas fiscales que lleva la FACTURA (no la ficha del cliente). Solo se puede cuando la AEAT ha RECHAZADO su registro, que es cuando no tiene nada de ella en sus libros. Queda apuntado en la Vitácora.");
        corregirDatos.Click += async (_, _) => await CorregirDatosDeLaFacturaAsync();
        pieBotones.Children.Add(corregirDatos);

        var anular = new Button { Content = "Anular el registro" };
        pieBotones.Children.Add(anular);

        // These two handlers are wired after both buttons are in the panel. Wiring order has no
        // effect on the position of the buttons.
        corregirRechazo.Click += async (_, _) => await SubsanarAsync();
        anular.Click += async (_, _) => await AnularAsync();

        var ajustarCola = new Button { Content = "Apartar los que no se pueden enviar" };
        ajustarCola.Click += async (_, _) => await ApartarNoEnviablesAsync();
        pieBotones.Children.Add(ajustarCola);

        // Hidden at start. It appears only when PintarBandaCadena finds an alarm in the chain
        // witness.
        _botonRefijar = new Button { Content = "Seguir con esta base de datos…", Background = new SolidColorBrush(Color.Parse("#B91C1C")), Foreground = Brushes.White, IsVisible = false };
        ToolTip.SetTip(_botonRefijar,
            "Cuando la base de datos buena ya no existe: vuelve a fijar el testigo de la cadena donde está ahora y quita el aviso rojo. En Producción sube antes los contadores de las series para que ningún número oficial se repita.");
        _botonRefijar.Click += async (_, _) => await RefijarTestigoAsync();
        pieBotones.Children.Add(_botonRefijar);

        DockPanel.SetDock(cabecera, Dock.Top);
        panel.Children.Add(cabecera);

        _bandaCadena = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.Bold,
            FontSize = 15,
            Foreground = Brushes.White,
            IsVisible = false
        };
        _marcoBandaCadena = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#B91C1C")),
            BorderBrush = new SolidColorBrush(Color.Parse("#7F1D1D")),
            BorderThickness = new Avalonia.Thickness(3),
            CornerRadius = new Avalonia.CornerRadius(4),
            Padding = new Avalonia.Thickness(12),
            Margin = new Avalonia.Thickness(0, 0, 0, 8),
            IsVisible = false,
            Child = _bandaCadena
        };
        DockPanel.SetDock(_marcoBandaCadena, Dock.Top);
        panel.Children.Add(_marcoBandaCadena);

        _resumen = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(_resumen, Dock.Top);
        panel.Children.Add(_resumen);

        // Monospaced and without wrapping, so the aligned "ERROR" and "aviso" prefixes keep their
        // columns. It is read-only but still selectable, so its text can be copied by hand as well
        // as with the copy button.
        _detalle = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            Height = 150,
            TextWrapping = Avalonia.Media.TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas, Menlo, monospace")
        };
        DockPanel.SetDock(_detalle, Dock.Bottom);
        panel.Children.Add(_detalle);

        // Columns are declared by hand and bound by property name to FilaRegistro. Single
        // selection matches every action that reads one SelectedItem.
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _filas,
        };
        _grid.Columns.Add(new DataGridTextColumn { Header = "Orden", Binding = new Avalonia.Data.Binding(nameof(FilaRegistro.Orden)), Width = new DataGridLength(70) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Nº de factura", Binding = new Avalonia.Data.Binding(nameof(FilaRegistro.NumSerieFactura)), Width = new DataGridLength(150) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Registro", Binding = new Avalonia.Data.Binding(nameof(FilaRegistro.TipoTexto)), Width = new DataGridLength(95) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Fecha", Binding = new Avalonia.Data.Binding(nameof(FilaRegistro.Fecha)), Width = new DataGridLength(100) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Tipo", Binding = new Avalonia.Data.Binding(nameof(FilaRegistro.TipoFactura)), Width = new DataGridLength(60) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Cuota", Binding = new Avalonia.Data.Binding(nameof(FilaRegistro.Cuota)), Width = new DataGridLength(100) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Total", Binding = new Avalonia.Data.Binding(nameof(FilaRegistro.Total)), Width = new DataGridLength(110) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Estado", Binding = new Avalonia.Data.Binding(nameof(FilaRegistro.Estado)), Width = new DataGridLength(100) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Huella (principio)", Binding = new Avalonia.Data.Binding(nameof(FilaRegistro.Huella)), Width = new DataGridLength(180) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Viene de", Binding = new Avalonia.Data.Binding(nameof(FilaRegistro.Enlace)), Width = new DataGridLength(160) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Enviado", Binding = new Avalonia.Data.Binding(nameof(FilaRegistro.Enviado)), Width = new DataGridLength(130) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "CSV de la AEAT", Binding = new Avalonia.Data.Binding(nameof(FilaRegistro.Csv)), Width = new DataGridLength(170) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Respuesta de la AEAT", Binding = new Avalonia.Data.Binding(nameof(FilaRegistro.Error)), Width = new DataGridLength(280) });
        // Selecting a row replaces the detail box with that row's explanation, except while a send
        // or comparison is running.
        _grid.SelectionChanged += (_, _) => MostrarFilaSeleccionada();
        panel.Children.Add(_grid);

        return panel;
    }

    /// <summary>
    /// Copia al portapapeles lo que hay en el cuadro de arriba y en el de abajo.
    /// </summary>
    private async System.Threading.Tasks.Task CopiarTextoAsync()
    {
        // Joins the non-blank summary and detail with a blank line between them. If both are
        // blank, it only writes a hint into the summary. If the top level offers no clipboard, it
        // says so. Any exception from the clipboard ends in the red message.
        try
        {
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(_resumen.Text)) partes.Add(_resumen.Text!);
            if (!string.IsNullOrWhiteSpace(_detalle.Text)) partes.Add(_detalle.Text!);
            if (partes.Count == 0)
            {
                _resumen.Foreground = Brushes.Black;
                _resumen.Text = "No hay nada que copiar todavía: primero comprueba la cadena, envía algo o coteja con la AEAT.";
                return;
            }

            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
            {
                _resumen.Foreground = Brushes.DarkRed;
                _resumen.Text = "Este sistema no deja copiar al portapapeles desde aquí.";
                return;
            }

            await global::Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(
                clipboard, string.Join(Environment.NewLine + Environment.NewLine, partes));
            _resumen.Foreground = Brushes.DarkGreen;
            // The "Copiado al portapapeles." prefix is added only once. Pressing the button again
            // while the prefix is already there leaves the summary as it is.
            var actual = _resumen.Text ?? "";
            _resumen.Text = actual.StartsWith("Copiado al portapapeles. ", StringComparison.Ordinal)
                ? actual
                : "Copiado al portapapeles. " + actual;
        }
        catch (Exception ex)
        {
            _resumen.Foreground = Brushes.DarkRed;
            _resumen.Text = "No se ha podido copiar: " + ex.Message;
        }
    }

    private void MostrarFilaSeleccionada()
    {
        try
        {
            // During a send or comparison the detail box is showing progress, so a selection
            // change must not overwrite it.
            if (_enviando) return;
            if (_grid.SelectedItem is not FilaRegistro f) return;

            // The headline depends on the row kind, tested in this order: annulment, then
            // subsanación, then plain invoice. After it come notes about later records of the same
            // invoice, the send time and CSV when present, and finally the AEAT answer translated
            // by ErroresAeat.Traducir. When no answer is stored but the state reads "Rechazado"
            // (ignoring case), a hint is shown instead.
            var lineas = new List<string>
            {
                f.EsAnulacion
                    ? $"ANULACIÓN de la factura {f.NumSerieFactura} ({f.Fecha}) — estado: {f.Estado}"
                    : f.EsSubsanacion
                        ? $"SUBSANACIÓN de la factura {f.NumSerieFactura} ({f.Fecha}) — estado: {f.Estado}"
                        : $"Factura {f.NumSerieFactura} ({f.Fecha}) — estado: {f.Estado}"
            };
            if (f.TieneSubsanacion) lineas.Add("Esta factura tiene una subsanación más abajo en la cadena: para la AEAT vale la subsanación, no este registro. Los dos se quedan, que un registro no se borra.");
            if (f.EsSubsanacion) lineas.Add("Esto es una SUBSANACIÓN: un alta nueva de la misma factura con los datos corregidos. Sustituye a efectos de la AEAT al registro que había, que sigue en la cadena más arriba.");
            if (f.TieneAnulacion) lineas.Add("Esta factura tiene un registro de anulación más abajo en la cadena. La factura sigue aquí, con su huella y su sitio: eso es lo que exige la norma, un registro no se borra.");
            if (!string.IsNullOrWhiteSpace(f.Enviado)) lineas.Add("Enviada a la AEAT: " + f.Enviado);
            if (!string.IsNullOrWhiteSpace(f.Csv)) lineas.Add("CSV de la AEAT: " + f.Csv);
            if (!string.IsNullOrWhiteSpace(f.Error))
            {
                lineas.Add("");
                lineas.Add(ErroresAeat.Traducir(f.Error));
            }
            else if (string.Equals(f.Estado, "Rechazado", StringComparison.OrdinalIgnoreCase))
            {
                lineas.Add("");
                lineas.Add("La AEAT la ha rechazado pero no ha dejado motivo guardado. Mira el XML del registro con el botón de arriba y mándamelo.");
            }
            _detalle.Text = string.Join(Environment.NewLine, lineas);
        }
        catch (Exception)
        {
            // El cuadro de detalle nunca debe tumbar la ventana.
        }
    }

    /// <summary>
    /// Entornos que hay en los registros, con el que esté en uso ya elegido.
    /// </summary>
    private void CargarEntornos()
    {
        try
        {
            // When no record exists yet, the list gets a single "Pruebas" entry, so the combo
            // always has something to select.
            var entornos = _repository.Entornos();
            if (entornos.Count == 0) entornos.Add("Pruebas");
            _comboEntorno.ItemsSource = entornos;

            // The configuration is read each time. Its Entorno is turned into text by
            // ReglasRegistroOficial.Texto and matched against the list ignoring case. If it is not
            // found, the first entry is chosen.
            var config = new RegistroOficialRepository().Leer();
            var actual = ReglasRegistroOficial.Texto(config.Entorno);
            var indice = entornos.FindIndex(e => string.Equals(e, actual, StringComparison.OrdinalIgnoreCase));
            _comboEntorno.SelectedIndex = indice >= 0 ? indice : 0;
            // Setting SelectedIndex has already raised SelectionChanged and run Cargar. This
            // second call repeats the read, which is harmless because Cargar rebuilds everything
            // from scratch.
            Cargar();
        }
        catch (Exception ex)
        {
            _resumen.Text = "No se han podido leer los registros: " + ex.Message;
            _resumen.Foreground = Brushes.DarkRed;
        }
    }

    /// <summary>
    /// Empty string when nothing is selected. Several actions treat the empty string as "use the
    /// company's queue environment instead".
    /// </summary>
    private string EntornoElegido() => _comboEntorno.SelectedItem?.ToString() ?? "";

    private System.Collections.Generic.List<RegistroGuardado> LeerRegistros()
        => _repository.Leer(EntornoElegido());

    /// <summary>
    /// The band shows only when ComprobarTestigoDeLaCadena returns a witness flagged as an alarm. A
    /// null witness counts as no alarm. The text, the border and the refix button are toggled
    /// together, so the button is only offered when there is something to refix.
    /// </summary>
    private void PintarBandaCadena()
    {
        try
        {
            var testigo = _envio.ComprobarTestigoDeLaCadena();
            var alarma = testigo != null && testigo.EsAlarma;
            _marcoBandaCadena.IsVisible = alarma;
            _bandaCadena.IsVisible = alarma;
            _botonRefijar.IsVisible = alarma;
            _bandaCadena.Text = alarma ? testigo!.Explicacion() : "";
        }
        catch (Exception)
        {
            // La banda es un aviso; nunca debe tumbar la ventana.
        }
    }

    /// <summary>
    /// El testigo de la cadena no cuadra con la base de datos. Después de preguntar, lo vuelve a
    /// fijar donde está ahora y deja volver a facturar con la base de datos que hay.
    /// </summary>
    private async System.Threading.Tasks.Task RefijarTestigoAsync()
    {
        // Refuses to start if anything else is running. It holds _trabajando until the end,
        // including while the confirmation dialog is open, so no other guarded action can start
        // meanwhile.
        if (_enviando || _trabajando) return;
        _trabajando = true;
        try
        {
            if (!await DialogService.PreguntarSiNoAsync(this,
                "Seguir con esta base de datos",
                "Esto QUITA el aviso rojo y deja volver a facturar con la base de datos que hay ahora.\n\n"
                + "Lo primero es siempre buscar la base de datos buena (la que tiene todos los registros) y ponerla en su sitio: entonces el aviso se va solo y no hace falta esto.\n\n"
                + "Si esa base de datos ya no existe:\n"
                + "• En PRODUCCIÓN, los contadores de las series suben hasta el último número que este puesto vio usado, así que las facturas nuevas llevarán números que no se han repartido nunca. Los registros que faltan aquí siguen en la AEAT; el siguiente que salga se encadenará al último que hay aquí.\n"
                + "• En PRUEBAS, solo se vuelve a fijar el testigo.\n\n"
                + "Queda anotado en la Vitácora, con la fecha, hasta dónde se ha fijado y qué contadores han subido.",
                "Sí, seguir con esta",
                "No"))
                return;

            // The refix runs on a worker thread and returns the text to show. The following Cargar
            // repaints the band, which hides it if the witness is no longer an alarm.
            var resultado = await System.Threading.Tasks.Task.Run(() => _envio.RefijarTestigoDeLaCadena());
            // Se recarga antes de poner el mensaje: `Cargar` siempre reescribe `_resumen`.
            Cargar();
            _resumen.Foreground = Brushes.DarkGreen;
            _resumen.Text = resultado;
        }
        catch (Exception ex)
        {
            _resumen.Foreground = Brushes.DarkRed;
            _resumen.Text = "No se ha podido fijar el testigo: " + ex.Message;
        }
        finally
        {
            _trabajando = false;
        }
    }

    /// <summary>
    /// Rebuilds the window for the chosen environment. First it paints the chain band, then it adds
    /// the rows, then it writes the summary line and the notices in the detail box. On success both
    /// text boxes are overwritten. On an exception only the summary changes, to a red message, and
    /// any rows already added stay in the grid.
    /// </summary>
    private void Cargar()
    {
        try
        {
            PintarBandaCadena();
            _filas.Clear();
            var registros = LeerRegistros();
            var envios = _repository.DatosEnvio(EntornoElegido());
            var anuladas = _anulaciones.FacturasAnuladas(EntornoElegido());
            var subsanadas = _subsanaciones.FacturasSubsanadas(EntornoElegido());
            foreach (var r in registros)
            {
                // Send data is a tuple looked up by record type plus invoice number. On a miss
                // TryGetValue leaves the default tuple, whose three items are null. The CSV, send
                // time and AEAT answer below then fall back to empty strings.
                envios.TryGetValue(RegistrosOficialesRepository.ClaveRegistro(r.TipoRegistro, r.NumSerieFactura), out var datosEnvio);
                // An annulment row is never marked as having an annulment itself, and only plain
                // invoice rows can be marked as subsanada. If an invoice number is in both sets,
                // its row reads "Factura (anulada)", because TipoTexto tests the annulment first.
                var tieneAnulacion = !r.EsAnulacion && anuladas.Contains(r.NumSerieFactura);
                var tieneSubsanacion = !r.EsAnulacion && !r.EsSubsanacion && subsanadas.Contains(r.NumSerieFactura);
                _filas.Add(new FilaRegistro
                {
                    Orden = r.Orden,
                    NumSerieFactura = r.NumSerieFactura,
                    TipoRegistro = r.TipoRegistro,
                    EsAnulacion = r.EsAnulacion,
                    EsSubsanacion = r.EsSubsanacion,
                    TieneAnulacion = tieneAnulacion,
                    TieneSubsanacion = tieneSubsanacion,
                    TipoTexto = r.EsAnulacion ? "ANULACIÓN" : r.EsSubsanacion ? "Subsanación" : tieneAnulacion ? "Factura (anulada)" : tieneSubsanacion ? "Factura (subsanada)" : "Factura",
                    Fecha = r.FechaExpedicion,
                    TipoFactura = r.TipoFactura,
                    Cuota = r.EsAnulacion ? "" : r.CuotaTotal.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                    Total = r.EsAnulacion ? "" : r.ImporteTotal.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                    Nif = r.NifEmisor,
                    Estado = r.Estado,
                    Huella = r.Huella.Length > 16 ? r.Huella[..16] + "…" : r.Huella,
                    Enlace = r.PrimerRegistro ? "(primer registro)" : r.NumSerieAnterior,
                    Csv = datosEnvio.Item1 ?? "",
                    Enviado = datosEnvio.Item3 ?? "",
                    Error = datosEnvio.Item2 ?? "",
                });
            }

            _resumen.Foreground = Brushes.Black;
            // The range text takes the first and last rows in the order the repository returns
            // them. It is only built when there is at least one row, so indexing with [0] and [^1]
            // cannot fail.
            if (registros.Count == 0)
            {
                _resumen.Text = $"No hay registros en el entorno {EntornoElegido()}.";
            }
            else
            {
                // Only counters above zero are listed. For example, 10 accepted and 2 pending give
                // "10 en la AEAT, 2 pendiente(s) de enviar." Any rejected record turns the summary
                // dark red.
                var cola = _colaEnvio.Resumen(EntornoElegido());
                var partes = new List<string>();
                if (cola.Aceptados > 0) partes.Add($"{cola.Aceptados} en la AEAT");
                if (cola.Pendientes > 0) partes.Add($"{cola.Pendientes} pendiente(s) de enviar");
                if (cola.ConError > 0) partes.Add($"{cola.ConError} sin llegar (se reintentan)");
                if (cola.Rechazados > 0) partes.Add($"{cola.Rechazados} RECHAZADA(S) por la AEAT");
                if (cola.Apartados > 0) partes.Add($"{cola.Apartados} apartado(s) o anulado(s)");
                _resumen.Text = $"{registros.Count} registro(s) en {EntornoElegido()}, de {registros[0].NumSerieFactura} a {registros[^1].NumSerieFactura}."
                    + (partes.Count > 0 ? " " + string.Join(", ", partes) + "." : "");
                if (cola.Rechazados > 0) _resumen.Foreground = Brushes.DarkRed;
            }

            _detalle.Text = string.Join(Environment.NewLine, TextoDeLoQueConvieneSaber());
            // The button is enabled only when no send is running. The null check lets this line
            // run even before the button has been created.
            if (_botonEnviar != null) _botonEnviar.IsEnabled = !_enviando;
        }
        catch (Exception ex)
        {
            _resumen.Foreground = Brushes.DarkRed;
            _resumen.Text = "No se han podido leer los registros: " + ex.Message;
        }
    }

    /// <summary>
    /// Avisos que conviene ver al abrir: un hueco en la cola de envío y los reparos a los datos
    /// fiscales con los que se generan los registros. No bloquea nada.
    /// </summary>
    private List<string> TextoDeLoQueConvieneSaber()
    {
        // Builds the notice lines shown in the detail box after each load: a warning when the send
        // queue has a gap, then the data remarks from RevisarDatosFiscales. The queue summary is
        // read only when the company has a queue environment, using the chosen environment or, if
        // none is chosen, the queue's own. An exception returns the lines gathered so far.
        var lineas = new List<string>();
        try
        {
            var (entornoCola, nif) = _envio.DatosDeLaCola();
            var entorno = EntornoElegido().Length > 0 ? EntornoElegido() : entornoCola;
            var cola = entornoCola.Length == 0 ? null : _colaEnvio.LeerResumenCola(entorno, nif);
            if (cola != null && cola.Hueco)
            {
                // HuecoAdelantadas counts later records that already reached the AEAT ahead of the
                // stuck one. The wording is singular for exactly 1 and plural otherwise. A blank
                // HuecoNombre becomes "un registro".
                lineas.Add("⚠ HUECO EN LA CADENA: " + (cola.HuecoNombre.Length > 0 ? cola.HuecoNombre : "un registro") + " sigue sin llegar a la AEAT y "
                    + (cola.HuecoAdelantadas == 1 ? "1 registro posterior ya ha entrado" : cola.HuecoAdelantadas + " registros posteriores ya han entrado") + " por delante.");
                lineas.Add("   Cuando se desatasque, la AEAT la admitirá pero con el aviso 2007 (llegó fuera de orden). No es grave, pero conviene resolver lo atascado ANTES de seguir facturando: cada factura nueva agranda el desorden.");
                lineas.Add("");
            }

            var reparos = _envio.RevisarDatosFiscales();
            if (reparos.Count > 0)
            {
                lineas.Add("Datos con los que se generan los registros (Tablas → Empresas → VERI*FACTU):");
                foreach (var reparo in reparos)
                    lineas.Add((reparo.EsGrave ? "   ERROR  " : "   aviso  ") + reparo);
                lineas.Add("");
                lineas.Add("La AEAT no valida un NIF suelto: valida el NIF JUNTO CON EL NOMBRE contra su censo. Un nombre que no sea el del censo hace que rechace el registro (1109 / 1110).");
            }
        }
        catch (Exception)
        {
            // Son avisos; si no se pueden leer, no se muestran.
        }
        return lineas;
    }

    /// <summary>
    /// Runs two local checks: the fingerprint chain over the rows of the chosen environment, and
    /// the check of invoices against their records. The summary turns dark green only when the
    /// chain is correct and the invoice check either agrees or returned null. The null case is
    /// spelled out in the detail box instead. Invoice differences are appended to the summary only
    /// when there are some.
    /// </summary>
    private void Comprobar()
    {
        try
        {
            var cadena = ComprobadorCadena.ComprobarTodasLasCadenas(LeerRegistros());
            var facturas = _envio.ComprobarFacturasContraRegistros();
            _resumen.Text = cadena.Resumen();
            if (facturas != null && !facturas.TodoCuadra)
                _resumen.Text = _resumen.Text + "  " + facturas.Resumen();
            _resumen.Foreground = cadena.Correcta && (facturas == null || facturas.TodoCuadra) ? Brushes.DarkGreen : Brushes.DarkRed;

            var lineas = new List<string>();
            lineas.AddRange(cadena.ResumenPorNif);
            // With no problems, the detail confirms the chain only if there is at least one
            // record. It prints the last fingerprint only when there is one chain or none.
            if (cadena.Problemas.Count == 0)
            {
                if (cadena.Registros > 0)
                {
                    lineas.Add("Todas las huellas encajan con los datos de su registro y con la del registro anterior.");
                    if (cadena.Cadenas <= 1) lineas.Add("Última huella de la cadena: " + cadena.UltimaHuella);
                }
            }
            else
            {
                if (lineas.Count > 0) lineas.Add("");
                // Problems are prefixed "ERROR" or "aviso" by EsGrave. A blank line separates them
                // from the per-NIF lines when those came first.
                lineas.AddRange(cadena.Problemas.Select(p => (p.EsGrave ? "ERROR  " : "aviso  ") + p));
            }

            lineas.Add("");
            if (facturas == null)
            {
                lineas.Add("FACTURAS CONTRA REGISTROS: no se ha podido comprobar (¿la empresa no está en modo Oficial, o no se han podido leer las facturas?). Ojo: esto NO quiere decir que esté bien.");
            }
            else if (facturas.TodoCuadra)
            {
                lineas.Add("FACTURAS CONTRA REGISTROS: " + facturas.Resumen());
            }
            else
            {
                lineas.Add("FACTURAS CONTRA REGISTROS — " + facturas.Resumen());
                lineas.Add("Esto no lo puede hacer el programa: alguien ha cambiado la base de datos por fuera.");
                lineas.AddRange(facturas.Diferencias.Select(d => "  " + d));
                lineas.Add("");
                lineas.Add("QUÉ HACER, POR ORDEN:");
                lineas.Add("1. Lo que consta en la AEAT es lo declarado, y es lo que vale: el registro, no la factura.");
                lineas.Add("2. Averigua quién ha abierto el fichero de la empresa con Access (o con otro programa) y por qué.");
                lineas.Add("3. Si el cambio era legítimo —un error de verdad en la factura—, lo que toca es una FACTURA RECTIFICATIVA o una subsanación, no editar la factura ya emitida.");
                lineas.Add("4. Si no lo era, hay que devolver la factura a lo que dice su registro.");
                lineas.Add("5. Esto es de las cosas que conviene contarle al asesor antes de que lo pregunte él.");
            }
            _detalle.Text = string.Join(Environment.NewLine, lineas);
        }
        catch (Exception ex)
        {
            _resumen.Foreground = Brushes.DarkRed;
            _resumen.Text = "No se ha podido comprobar la cadena: " + ex.Message;
        }
    }

    /// <summary>
    /// Needs a year chosen in the combo; without one it stops with a red message. It sets _enviando
    /// rather than _trabajando, so while it runs, sends are blocked and row selection leaves the
    /// detail box alone. Both the compare and send buttons stay disabled until the finally block.
    /// </summary>
    private async System.Threading.Tasks.Task CotejarConLaAeatAsync()
    {
        if (_enviando || _trabajando) return;
        if (_comboEjercicio.SelectedItem is not int ejercicio)
        {
            _resumen.Foreground = Brushes.DarkRed;
            _resumen.Text = "Elige primero el ejercicio que quieres cotejar.";
            return;
        }

        _enviando = true;
        _botonCotejar.IsEnabled = false;
        _botonEnviar.IsEnabled = false;
        _detalle.Text = "";
        _resumen.Foreground = Brushes.Black;
        _resumen.Text = $"Preguntándole a la AEAT por el ejercicio {ejercicio}… (doce consultas, una por mes)";
        var lineas = new List<string>();
        // Progress<T> captures the UI thread's synchronization context when it is created here.
        // Each line reported from the worker thread is therefore appended and shown on the UI
        // thread.
        var progreso = new Progress<string>(t =>
        {
            lineas.Add(t);
            _detalle.Text = string.Join(Environment.NewLine, lineas);
        });
        try
        {
            // The service call runs on a worker thread without a cancellation token. Task.Run
            // unwraps the returned task, so the await waits for the whole comparison.
            var resultado = await System.Threading.Tasks.Task.Run(() => _envio.CotejarConLaAeatAsync(ejercicio, progreso, default));
            lineas.Add("");
            // The seen installations and versions are listed only when the AEAT answer contains
            // any, followed by one blank line before the detail.
            if (resultado.InstalacionesVistas.Count > 0)
                lineas.Add("Instalación(es) del programa que la AEAT ha visto facturar por esta empresa: " + string.Join(", ", resultado.InstalacionesVistas));
            if (resultado.VersionesVistas.Count > 0)
                lineas.Add("Versión(es) de DorneMex con las que se generaron esos registros: " + string.Join(", ", resultado.VersionesVistas)
                    + " (este puesto tiene la 1.1.000). Ver varias es normal: cada registro se queda con la versión con la que se hizo.");
            if (resultado.InstalacionesVistas.Count > 0 || resultado.VersionesVistas.Count > 0)
                lineas.Add("");

            var detalle = resultado.Detalle();
            // An empty Detalle means no difference was found. That is said explicitly instead of
            // leaving the box empty.
            lineas.Add(detalle.Length > 0 ? detalle : "No hay ninguna diferencia entre lo que hay aquí y lo que tiene la AEAT.");
            if (resultado.HayIndiciosDeOtraCadena)
            {
                lineas.Add("");
                lineas.Add("QUÉ HACER, POR ORDEN:");
                lineas.Add("1. NO SIGAS FACTURANDO hasta saber de dónde salen esas facturas.");
                lineas.Add("2. Averigua si alguien tiene una copia del fichero de la empresa y ha facturado con ella (otro ordenador, un portátil, una copia en un pendrive).");
                lineas.Add("3. Si la hay, la buena es la que está en la AEAT: es la que consta en sus libros. Hay que recuperar esa base de datos y seguir desde ahí.");
                lineas.Add("4. Y luego, que solo facture UNA instalación. Dos copias facturando a la vez rompen la cadena cada día.");
                lineas.Add("5. Esto es de las cosas que conviene contarle al asesor antes de que lo pregunte él.");
            }
            _detalle.Text = string.Join(Environment.NewLine, lineas);
            _resumen.Text = resultado.Resumen();
            // The colour is dark red when there are signs of another chain or the comparison does
            // not match. It is dark goldenrod when it matches with warnings, and dark green
            // otherwise.
            _resumen.Foreground = resultado.HayIndiciosDeOtraCadena || !resultado.Cuadra
                ? Brushes.DarkRed
                : resultado.Avisos > 0 ? Brushes.DarkGoldenrod : Brushes.DarkGreen;
        }
        catch (Exception ex)
        {
            _resumen.Foreground = Brushes.DarkRed;
            _resumen.Text = "No se ha podido cotejar con la AEAT: " + ex.Message;
            // On failure the progress lines gathered so far stay in the box, followed by the error
            // and a note that a failed query says nothing about the records themselves.
            lineas.Add("");
            lineas.Add(ex.Message);
            lineas.Add("");
            lineas.Add("Que esto falle NO quiere decir que haya nada mal en tus registros: quiere decir que no se ha podido preguntar. El servicio de consulta es el de VERI*FACTU y necesita el mismo certificado que los envíos.");
            _detalle.Text = string.Join(Environment.NewLine, lineas);
        }
        finally
        {
            _enviando = false;
            _botonCotejar.IsEnabled = true;
            _botonEnviar.IsEnabled = true;
        }
    }

    /// <summary>
    /// Sends every pending record. An optional preamble, such as the lines written by an action
    /// that just created a record, stays at the top of the detail box, and progress lines are
    /// appended after it. Only _enviando guards this method, which lets actions holding _trabajando
    /// call it.
    /// </summary>
    private async System.Threading.Tasks.Task EnviarAsync(List<string>? preambulo = null)
    {
        if (_enviando) return;
        _enviando = true;
        _botonEnviar.IsEnabled = false;
        _detalle.Text = "";
        _resumen.Foreground = Brushes.Black;
        _resumen.Text = "Enviando a la AEAT…";
        var lineas = new List<string>();
        if (preambulo != null && preambulo.Count > 0)
        {
            lineas.AddRange(preambulo);
            lineas.Add("");
        }
        var progreso = new Progress<string>(t =>
        {
            lineas.Add(t);
            _detalle.Text = string.Join(Environment.NewLine, lineas);
        });
        try
        {
            // The send runs on a worker thread: EnviarPendientesAsync is passed as a delegate to
            // EnvioAutomaticoVerifactu.ConElTurnoDeEnvioAsync, which runs it.
            var resultado = await System.Threading.Tasks.Task.Run(() =>
                EnvioAutomaticoVerifactu.ConElTurnoDeEnvioAsync(() => _envio.EnviarPendientesAsync(progreso, default, true)));
            lineas.AddRange(resultado.Detalle);
            // Cargar rewrites the detail box with its notices, so the accumulated lines are
            // written back right after it.
            Cargar();
            _detalle.Text = string.Join(Environment.NewLine, lineas);
            _resumen.Text = resultado.Resumen();
            // The colour is dark red when anything was rejected or HuboCorte is set. It is dark
            // green when at least one record was accepted, with or without errors, and black when
            // nothing was accepted or rejected.
            _resumen.Foreground = resultado.Rechazados > 0 || resultado.HuboCorte
                ? Brushes.DarkRed
                : resultado.Aceptados + resultado.AceptadosConErrores > 0 ? Brushes.DarkGreen : Brushes.Black;
        }
        catch (Exception ex)
        {
            _resumen.Foreground = Brushes.DarkRed;
            _resumen.Text = "No se ha podido enviar: " + ex.Message;
            lineas.Add(ex.Message);
            _detalle.Text = string.Join(Environment.NewLine, lineas);
        }
        finally
        {
            _enviando = false;
            _botonEnviar.IsEnabled = true;
        }
    }

    /// <summary>
    /// Works on the company's queue NIF. Among the rows read for the combo's environment, it counts
    /// those in state "Rechazado" with that issuer NIF, and it stops before asking if there are
    /// none. After confirmation, ReabrirRechazados puts them back in the queue and EnviarAsync
    /// sends them, with the reopened count as preamble. _trabajando stays set during the send.
    /// </summary>
    private async System.Threading.Tasks.Task ReintentarRechazadosAsync()
    {
        if (_enviando || _trabajando) return;
        _trabajando = true;
        try
        {
            var entorno = EntornoElegido();
            var (entornoCola, nif) = _envio.DatosDeLaCola();
            if (entornoCola.Length == 0)
            {
                _detalle.Text = "Esta empresa no genera registros de VERI*FACTU (edición gratuita, o falta pulsar «Actualizar»): no hay nada que reenviar.";
                return;
            }
            // With no environment chosen in the combo, the queue's environment is used for the
            // reopen call.
            if (entorno.Length == 0) entorno = entornoCola;

            var rechazados = LeerRegistros().Count(r =>
                string.Equals(r.Estado, "Rechazado", StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.NifEmisor, nif, StringComparison.OrdinalIgnoreCase));
            if (rechazados == 0)
            {
                _detalle.Text = "No hay ningún registro rechazado de este NIF en " + entorno + ".";
                return;
            }

            if (!await DialogService.PreguntarSiNoAsync(this,
                "Reintentar los rechazados",
                $"Se van a volver a mandar a la AEAT {rechazados} registro(s) que rechazó.\n\n"
                + "⚠ IMPORTANTE, lee esto (release591). Esto REMANDA EL MISMO REGISTRO tal como se guardó. "
                + "Lo único que se pone al día es el nombre fiscal de tu empresa y el nombre del productor del programa (que no entran en la huella). "
                + "Todo lo demás —importes, fechas, el NIF y el nombre del CLIENTE, el desglose, la huella y el encadenamiento— va exactamente igual que la vez que lo rechazaron.\n\n"
                + "Por lo tanto:\n"
                + "• Sirve si el rechazo NO fue por los datos del registro: un corte de red, el certificado, el control de flujo de la AEAT, o el nombre fiscal de tu empresa mal.\n"
                + "• NO sirve si el rechazo fue por un dato de la factura o del cliente (un NIF equivocado, por ejemplo). Corregir la ficha del cliente NO cambia este registro: la AEAT lo volvería a rechazar palabra por palabra. Para eso está «Corregir el registro (subsanar)», que genera un registro NUEVO leyendo la factura otra vez.\n\n"
                + "Los registros que la AEAT ya aceptó no se tocan.",
                "Sí, reintentarlos",
                "No"))
                return;

            // The detail shows the count that ReabrirRechazados reports. Cargar refreshes the grid
            // before the send starts.
            var reabiertos = _colaEnvio.ReabrirRechazados(entorno, nif);
            var lineas = new List<string> { $"Puestos otra vez en la cola: {reabiertos} registro(s)." };
            _detalle.Text = lineas[0];
            Cargar();

            await EnviarAsync(lineas);
        }
        catch (Exception ex)
        {
            _resumen.Foreground = Brushes.DarkRed;
            _resumen.Text = "No se ha podido reintentar: " + ex.Message;
            // Here a failure puts the full exception text, stack trace included, in the detail
            // box.
            _detalle.Text = ex.ToString();
        }
        finally
        {
            _trabajando = false;
        }
    }

    /// <summary>
    /// Checks its preconditions in order: a selected row, a company with a queue environment, and a
    /// viewed environment equal (ignoring case) to the company's, since the annulment goes to the
    /// company's environment. Then ReglasAnulacionVerifactu.PorQueNoSePuede returns an empty string
    /// when the annulment is allowed, or the reason, which is shown in the detail box.
    /// </summary>
    private async System.Threading.Tasks.Task AnularAsync()
    {
        if (_enviando || _trabajando) return;
        _trabajando = true;
        try
        {
            if (_grid.SelectedItem is not FilaRegistro f)
            {
                _detalle.Text = "Elige antes en la lista la factura que quieres anular.";
                return;
            }

            var (entorno0, nif0) = _envio.DatosDeLaCola();
            if (entorno0.Length == 0)
            {
                _detalle.Text = "Esta empresa no genera registros de VERI*FACTU (edición gratuita, o falta pulsar «Actualizar»), así que tampoco anulaciones.";
                return;
            }
            var entorno = EntornoElegido().Length > 0 ? EntornoElegido() : entorno0;
            if (!string.Equals(entorno, entorno0, StringComparison.OrdinalIgnoreCase))
            {
                _detalle.Text = $"Estás mirando el entorno {entorno} y la empresa está trabajando en {entorno0}. "
                    + "Una anulación se manda al entorno en el que está la empresa: cambia el entorno arriba antes de anular.";
                return;
            }

            var pegaEn = ReglasAnulacionVerifactu.PorQueNoSePuede(f.TipoRegistro, f.Estado, f.Nif, nif0, f.TieneAnulacion);
            if (pegaEn.Length > 0)
            {
                _resumen.Foreground = Brushes.DarkRed;
                _resumen.Text = "No se puede anular este registro.";
                _detalle.Text = pegaEn;
                return;
            }

            // The confirmation text has two variants, chosen by whether the row's state counts as
            // registered by the AEAT. The second variant covers a record the AEAT rejected: it
            // warns that the alta will be marked annulled and that correcting must come before
            // annulling.
            var caso = ResultadoEnvioVerifactu.EstaRegistrado(f.Estado)
                ? "La AEAT tiene registrada esta factura. La anulación le dirá que queda anulada; la factura seguirá constando, con su anulación al lado. Así es como funciona: no se borra nada."
                : "La AEAT NUNCA llegó a registrar esta factura (la rechazó), así que la anulación irá marcada como «sin registro previo», que es justo el caso que el esquema oficial contempla. Además, el alta se marcará como «Anulado» para que «Reintentar los rechazados» no la vuelva a mandar: sería dar de alta en la AEAT una factura que acabamos de anular.\n\n"
                  + "Piénsalo dos veces: si lo que provocó el rechazo tiene arreglo, es mejor corregirlo y usar «Corregir el registro (subsanar)», que lo manda como ALTA POR RECHAZO, y anular después si hace falta. Así la AEAT ve la factura y su anulación, que es la foto completa. Anulando ahora, esa factura no llega a existir nunca para la AEAT y en la cadena que ella ve queda un hueco.\n\n"
                  + "⚠ Y OJO CON EL ORDEN: si anulas y la AEAT admite la anulación, YA NO SE PODRÁ REGISTRAR NUNCA esa factura. Con cualquier registro suyo en los libros de la AEAT, un alta nueva se rechaza siempre. Corregir va ANTES de anular, no después.";

            if (!await DialogService.PreguntarSiNoAsync(this,
                "Anular el registro de " + f.NumSerieFactura,
                $"Se va a crear un REGISTRO DE ANULACIÓN de la factura {f.NumSerieFactura} ({f.Fecha}) y se va a mandar a la AEAT.\n\n"
                + "ANULAR ES PARA UNA FACTURA QUE NO DEBIÓ EMITIRSE: una venta que no existió, una factura de prueba, una factura emitida dos veces. "
                + "Después, para Hacienda esa factura no tiene ningún efecto: ni en los libros ni en las declaraciones. Es un caso muy excepcional (FAQ de la AEAT para desarrolladores, nº 17).\n\n"
                + "Si el problema es otro, ESTO NO ES LO QUE TOCA:\n"
                + "• Si la venta existió pero hay que cambiar el importe o algo que se ve en la factura (cantidades, precios, el cliente…), es una FACTURA RECTIFICATIVA: Clientes → Documentos → «Rectificar factura». Deja además su recibo y su asiento en su sitio.\n"
                + "• Si lo que está mal es un dato del registro que no se ve en la factura (una clave, una calificación), es «Corregir el registro (subsanar)», en esta misma ventana.\n\n"
                + caso + "\n\n"
                + "========================================\nESTO SOLO TOCA EL REGISTRO FISCAL.\nNO TOCA NADA MÁS DEL PROGRAMA.\n========================================\n\n"
                + "Después de anular, la FACTURA sigue en Ventas, su RECIBO en Cartera y su ASIENTO en Contabilidad, igual que ahora, "
                + "y el registro de alta tampoco se borra. "
                + "Como la venta no existió, el recibo y el asiento los tendrás que quitar tú: el programa no los toca.\n\n"
                + "Una factura solo se anula una vez, y una anulación no se deshace.",
                "Sí, anular el registro",
                "No"))
                return;

            // The annulment record is created on a worker thread. The result gives its chain
            // position, its fingerprint and whether it went without prior registration or marked
            // the alta as annulled. Cargar then shows it in the grid, and EnviarAsync sends it
            // with these lines as preamble.
            var r = await System.Threading.Tasks.Task.Run(() => _anulaciones.Crear(entorno, f.NumSerieFactura));
            var lineas = new List<string>
            {
                $"Creado el registro de anulación de {r.NumSerieFactura}: orden {r.Orden} de la cadena.",
                "Huella: " + r.Huella
            };
            if (r.SinRegistroPrevio) lineas.Add("Va marcado como «sin registro previo»: el alta no constaba en la AEAT.");
            if (r.AltaMarcadaComoAnulada) lineas.Add("El alta queda en estado «Anulado» y ya no se volverá a enviar.");
            Cargar();
            _detalle.Text = string.Join(Environment.NewLine, lineas);
            _resumen.Foreground = Brushes.DarkGreen;
            _resumen.Text = "Registro de anulación creado. Enviando a la AEAT…";

            await EnviarAsync(lineas);
        }
        catch (Exception ex)
        {
            _resumen.Foreground = Brushes.DarkRed;
            _resumen.Text = "No se ha podido anular: " + ex.Message;
            _detalle.Text = ex.Message;
        }
        finally
        {
            _trabajando = false;
        }
    }

    /// <summary>
    /// La situación de la factura respecto de la AEAT, a partir de las filas que hay aquí.
    /// </summary>
    private SituacionFacturaEnAeat SituacionDeLaFactura(string numSerieFactura, string nifDelRegistro)
    {
        var alta = false;
        var anulada = false;
        var ultimoRechazado = false;
        var seEspera = false;
        var seRetiro = false;

        var de = _filas
            .Where(f => string.Equals(f.NumSerieFactura, numSerieFactura, StringComparison.OrdinalIgnoreCase)
                     && string.Equals(f.Nif, nifDelRegistro, StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.Orden);

        foreach (var f in de)
        {
            var registrado = ResultadoEnvioVerifactu.EstaRegistrado(f.Estado);
            var rechazado = string.Equals(f.Estado, "Rechazado", StringComparison.OrdinalIgnoreCase);

            // Un registro apartado no es un rechazo.
            if (ResultadoEnvioVerifactu.EstaApartado(f.Estado))
            {
                if (!f.EsAnulacion) seRetiro = true;
                continue;
            }

            // A row that is neither registered nor rejected but can still be sent means an answer
            // is still pending.
            if (!registrado && !rechazado && ResultadoEnvioVerifactu.SePuedeEnviar(f.Estado)) seEspera = true;

            if (f.EsAnulacion)
            {
                // An annulment counts only once it is registered. A rejected or pending annulment
                // leaves AnulacionEnAeat false.
                if (registrado) anulada = true;
            }
            else
            {
                if (registrado) alta = true;
                // UltimoIntentoRechazado follows the last non-annulment row that was either
                // registered or rejected, and pending rows leave it unchanged. Example: a rejected
                // alta followed by a registered subsanación gives false, with AltaEnAeat true. A
                // registered alta followed by a rejected subsanación gives true, with AltaEnAeat
                // still true.
                if (registrado || rechazado) ultimoRechazado = rechazado;
            }
        }

        return new SituacionFacturaEnAeat
        {
            AltaEnAeat = alta,
            AnulacionEnAeat = anulada,
            UltimoIntentoRechazado = ultimoRechazado,
            HayAlgoEsperandoRespuesta = seEspera,
            HayAlgoApartado = seRetiro
        };
    }

    /// <summary>
    /// Corrige los datos fiscales que lleva la FACTURA.
    ///
    /// Esto cambia la FACTURA, no la ficha del cliente: al facturar se copian a la cabecera, y no
    /// pueden mudar porque alguien toque una ficha después. Cuando ella quede correcta, el paso
    /// siguiente es «Corregir el registro (subsanar)», que genera un ALTA POR RECHAZO.
    /// Todo queda en la Vitácora.
    /// </summary>
    private async System.Threading.Tasks.Task CorregirDatosDeLaFacturaAsync()
    {
        // The environment is the chosen one or, when none is chosen, the queue's. The action stops
        // only when both are empty.
        if (_enviando || _trabajando) return;
        _trabajando = true;
        try
        {
            if (_grid.SelectedItem is not FilaRegistro f)
            {
                _detalle.Text = "Elige antes en la lista la factura cuyos datos quieres corregir.";
                return;
            }
            var (entorno0, _) = _envio.DatosDeLaCola();
            var entorno = EntornoElegido().Length > 0 ? EntornoElegido() : entorno0;
            if (entorno.Length == 0)
            {
                _detalle.Text = "Esta empresa no genera registros de VERI*FACTU (edición gratuita, o falta pulsar «Actualizar»), así que no hay ningún rechazo de la AEAT que corregir.";
                return;
            }

            _resumen.Foreground = Brushes.Black;
            _resumen.Text = "Comprobando la factura " + f.NumSerieFactura + "…";

            // LeerParaCorregir runs on a worker thread. It decides whether the invoice may be
            // changed and returns its current fiscal data, the data on the client's file and a
            // warning. A refusal, or missing current data, ends the action here with nothing
            // changed.
            var lectura = await System.Threading.Tasks.Task.Run(() => _correccionFiscal.LeerParaCorregir(entorno, f.NumSerieFactura));
            if (!lectura.SePuede || lectura.Actuales is null)
            {
                _resumen.Foreground = Brushes.DarkRed;
                _resumen.Text = "No se pueden corregir los datos de esta factura.";
                _detalle.Text = lectura.PorQueNo + Environment.NewLine + Environment.NewLine + "No se ha tocado nada.";
                return;
            }

            // The editing dialog is modal. A null Resultado means the user cancelled it.
            var ventana = new CorregirDatosFiscalesWindow(f.NumSerieFactura, lectura.Actuales, lectura.SegunLaFicha, lectura.Advertencia);
            await ventana.ShowDialog(this);
            var nuevos = ventana.Resultado;
            if (nuevos is null)
            {
                _resumen.Foreground = Brushes.Black;
                _resumen.Text = "Corrección cancelada. No se ha tocado nada.";
                return;
            }

            // Cambios compares the current and new data to list what will change. The list is
            // shown in the confirmation before anything is written.
            var cambios = CorreccionDatosFiscalesFactura.Cambios(lectura.Actuales, nuevos);
            if (!await DialogService.PreguntarSiNoAsync(this,
                    "Corregir los datos de la factura " + f.NumSerieFactura,
                    "Se van a cambiar los datos fiscales que lleva la factura " + f.NumSerieFactura + ":\n\n"
                    + string.Join("\n", cambios.Select(c => "   • " + c)) + "\n\n"
                    + "Esto cambia la FACTURA, no la ficha del cliente, y no manda nada a la AEAT: cuando esté corregida, el siguiente paso es «Corregir el registro (subsanar)», que generará el ALTA POR RECHAZO.\n\n"
                    + "El cambio queda apuntado en la Vitácora con el antes y el después.",
                    "Sí, corregirla",
                    "No"))
            {
                _resumen.Foreground = Brushes.Black;
                _resumen.Text = "Corrección cancelada. No se ha tocado nada.";
                return;
            }

            // Guardar runs on a worker thread. If it does not save, the reason and any remaining
            // problems with the recipient data are listed, and nothing is reloaded.
            var guardado = await System.Threading.Tasks.Task.Run(() => _correccionFiscal.Guardar(entorno, f.NumSerieFactura, nuevos));
            if (!guardado.Guardado)
            {
                _resumen.Foreground = Brushes.DarkRed;
                _resumen.Text = "No se ha corregido nada.";
                var pocho = new List<string> { guardado.PorQueNo };
                if (guardado.ProblemasDelDestinatario.Count > 0)
                {
                    pocho.Add("");
                    pocho.Add("Lo que sigue estando mal:");
                    foreach (var p in guardado.ProblemasDelDestinatario) pocho.Add("   • " + p);
                }
                _detalle.Text = string.Join(Environment.NewLine, pocho);
                return;
            }

            Cargar();
            _resumen.Foreground = Brushes.DarkGreen;
            _resumen.Text = "Datos de la factura " + f.NumSerieFactura + " corregidos.";
            var lineas = new List<string> { "Corregido en la factura " + f.NumSerieFactura + ":" };
            foreach (var c in guardado.Cambios) lineas.Add("   • " + c);
            // On a successful save, a non-empty PorQueNo is shown as an extra note after the list
            // of changes.
            if (guardado.PorQueNo.Length > 0) { lineas.Add(""); lineas.Add(guardado.PorQueNo); }
            lineas.Add("");
            lineas.Add("Ahora ya se puede pulsar «Corregir el registro (subsanar)»: generará el ALTA POR RECHAZO con estos datos y lo mandará a la AEAT.");
            _detalle.Text = string.Join(Environment.NewLine, lineas);
        }
        catch (Exception ex)
        {
            _resumen.Foreground = Brushes.DarkRed;
            _resumen.Text = "No se han podido corregir los datos: " + ex.Message;
            _detalle.Text = ex.Message;
        }
        finally
        {
            _trabajando = false;
        }
    }

    /// <summary>
    /// Genera un registro nuevo de la misma factura, con los datos que tiene ahora, y lo manda a la
    /// AEAT. El registro anterior no se toca: los dos se quedan en la cadena.
    /// </summary>
    private async System.Threading.Tasks.Task SubsanarAsync()
    {
        // Checks the same preconditions as AnularAsync: a selected row, a company queue
        // environment and the same environment in view. Then two checks run in sequence.
        // ReglasSubsanacionVerifactu.Decidir judges from the record type, the NIFs and the
        // situation built from the loaded rows. Only if that passes does the repository's
        // Comprobar reread the invoice on a worker thread.
        if (_enviando || _trabajando) return;
        _trabajando = true;
        try
        {
            if (_grid.SelectedItem is not FilaRegistro f)
            {
                _detalle.Text = "Elige antes en la lista el registro que quieres subsanar.";
                return;
            }

            var (entorno0, nif0) = _envio.DatosDeLaCola();
            if (entorno0.Length == 0)
            {
                _detalle.Text = "Esta empresa no genera registros de VERI*FACTU (edición gratuita, o falta pulsar «Actualizar»), así que tampoco subsanaciones.";
                return;
            }
            var entorno = EntornoElegido().Length > 0 ? EntornoElegido() : entorno0;
            if (!string.Equals(entorno, entorno0, StringComparison.OrdinalIgnoreCase))
            {
                _detalle.Text = $"Estás mirando el entorno {entorno} y la empresa está trabajando en {entorno0}. "
                    + "Una subsanación se manda al entorno en el que está la empresa: cambia el entorno arriba antes de subsanar.";
                return;
            }

            var decision = ReglasSubsanacionVerifactu.Decidir(
                f.TipoRegistro, f.Nif, nif0, SituacionDeLaFactura(f.NumSerieFactura, f.Nif));
            if (!decision.SePuede)
            {
                _resumen.Foreground = Brushes.DarkRed;
                _resumen.Text = "No se puede corregir este registro.";
                _detalle.Text = decision.PorQueNo;
                return;
            }

            _resumen.Foreground = Brushes.Black;
            _resumen.Text = "Comprobando la factura " + f.NumSerieFactura + "…";

            var comprobacion = await System.Threading.Tasks.Task.Run(
                () => _subsanaciones.Comprobar(entorno, f.NumSerieFactura));
            // When Comprobar refuses, SoloFaltaCorregirLaFactura separates the case where only the
            // invoice data needs fixing from a plain refusal. In that case the detail also lists
            // the recipient data stored in the invoice and names the operation Decidir chose; its
            // Operativa is read as set because Decidir allowed the subsanación. The comparison
            // with the client's file is added when it shows differences.
            if (!comprobacion.SePuede)
            {
                _resumen.Foreground = Brushes.DarkRed;
                _resumen.Text = comprobacion.SoloFaltaCorregirLaFactura
                    ? "Falta corregir la factura antes de poder mandar el registro."
                    : "No se puede corregir este registro.";
                var pegas = new List<string> { comprobacion.TextoDeLoQueFalla() };
                if (comprobacion.SoloFaltaCorregirLaFactura)
                {
                    pegas.Add("");
                    pegas.Add("No se ha tocado nada.");
                    pegas.Add("");
                    pegas.Add("⚠ OJO CON ESTO, que es lo que despista: estos datos están guardados EN LA FACTURA, no en la ficha del cliente. Al facturar se copian, y desde ese momento la factura lleva su propia copia — tiene que ser así, porque una factura no puede cambiar porque alguien toque una ficha meses después. Así que CAMBIAR LA FICHA DEL CLIENTE NO ARREGLA ESTA FACTURA.");
                    pegas.Add("");
                    pegas.Add("Lo que lleva la factura ahora mismo:");
                    foreach (var linea in comprobacion.DatosDelDestinatarioEnLaFactura()) pegas.Add("   " + linea);
                    pegas.Add("");
                    pegas.Add("La operación que tocaría, cuando esto esté resuelto, sigue siendo " + OperativaAltaVerifactu.Nombre(decision.Operativa!.Value) + ".");
                    if (comprobacion.CotejoConLaFicha is { HayDiferencias: true } coteja)
                    {
                        pegas.Add("");
                        pegas.Add(coteja.Explicacion());
                    }
                }
                _detalle.Text = string.Join(Environment.NewLine, pegas);
                return;
            }

            var nombre = comprobacion.NombreOperativa;
            var cotejo = comprobacion.CotejoConLaFicha;
            // The comparison with the client's file enters the confirmation only when it finds
            // differences. Otherwise an empty string leaves the message unchanged.
            var avisoDeCotejo = cotejo is { HayDiferencias: true }
                ? Environment.NewLine + cotejo.Explicacion() + Environment.NewLine
                : "";

            if (!await DialogService.PreguntarSiNoAsync(this,
                nombre + " de " + f.NumSerieFactura,
                $"Se va a generar un registro de corrección de la factura {f.NumSerieFactura} ({f.Fecha}) y se va a mandar a la AEAT.\n\n"
                + "Operación: " + nombre + ".\n" + comprobacion.Explicacion + "\n\n"
                + "Ya se ha comprobado que la factura, tal como está ahora, se puede registrar.\n"
                + avisoDeCotejo + "\n"
                + "Qué es en todos los casos: un alta NUEVA de esta misma factura, con los datos tal como están AHORA en el programa. "
                + "El registro anterior no se borra ni se toca: los dos se quedan en la cadena, en su orden.\n\n"
                + "Antes de seguir, asegúrate de haber corregido ya lo que estuviera mal, porque los datos se releen de la factura en este momento.\n\n"
                + "Ojo con no confundirlo:\n"
                + "• Si lo que está mal son los IMPORTES o las líneas, esto NO es lo que toca: eso es una RECTIFICATIVA, una factura nueva que corrige a la anterior.\n"
                + "• El número de factura y la fecha de expedición NO cambian nunca: son los que la identifican ante la AEAT.",
                "Sí, hacerlo",
                "No"))
                return;

            // The new record is created on a worker thread from the invoice as it stands at this
            // moment.
            var r = await System.Threading.Tasks.Task.Run(() => _subsanaciones.Crear(entorno, f.NumSerieFactura));
            var lineas = new List<string>
            {
                $"Creada la {r.NombreOperativa} de {r.NumSerieFactura}: orden {r.Orden} de la cadena.",
                "Huella: " + r.Huella
            };
            // RechazoPrevio is reported only when it is non-empty. The value "X" is explained as
            // the AEAT not holding the record because it rejected it. Any other non-empty value is
            // explained as the AEAT holding the record and having rejected the previous
            // correction.
            if (r.RechazoPrevio.Length > 0)
                lineas.Add("Va marcada con RechazoPrevio = " + r.RechazoPrevio + (r.RechazoPrevio == "X" ? ": la AEAT no tiene este registro en sus libros, porque lo rechazó." : ": la AEAT tiene el registro y lo que rechazó fue la corrección anterior."));
            // With no detected change the text warns but does not stop, since names and NIFs are
            // not part of what this comparison covers.
            if (r.HayCambios)
                lineas.Add("Cambia respecto al registro anterior: " + string.Join("; ", r.Cambios) + ".");
            else
                lineas.Add("⚠ No se ve ninguna diferencia de importes ni de tipo respecto al registro anterior. Puede ser correcto (si lo que se corrige es un nombre o un NIF, que no se guardan en esta tabla), pero si esperabas un cambio de importe, revisa que la factura esté de verdad corregida.");
            Cargar();
            _detalle.Text = string.Join(Environment.NewLine, lineas);
            _resumen.Foreground = Brushes.DarkGreen;
            _resumen.Text = r.NombreOperativa + " creada. Enviando a la AEAT…";

            await EnviarAsync(lineas);
        }
        catch (Exception ex)
        {
            _resumen.Foreground = Brushes.DarkRed;
            _resumen.Text = "No se ha podido corregir el registro: " + ex.Message;
            _detalle.Text = ex.Message;
        }
        finally
        {
            _trabajando = false;
        }
    }

    /// <summary>
    /// Aparta de la cola los registros que no se pueden mandar con el certificado actual.
    ///
    /// Son los que se emitieron con un NIF del emisor que ya no es el de la empresa. Se quedan en
    /// la base de datos y salen en «Comprobar la cadena»; solo se sacan de la cola para dejar de
    /// reintentarlos. Si el NIF vuelve a ser el mismo, se devuelven.
    /// </summary>
    private async System.Threading.Tasks.Task ApartarNoEnviablesAsync()
    {
        // First ContarAjusteNoEnviables counts what would change, to build the preview. Rows
        // waiting to be sent under another NIF would be set aside, and rows set aside earlier that
        // match the current NIF would come back. If neither applies, it stops before asking.
        if (_enviando || _trabajando) return;
        _trabajando = true;
        try
        {
            var (entorno0, nif0) = _envio.DatosDeLaCola();
            if (entorno0.Length == 0)
            {
                _detalle.Text = "Esta empresa no genera registros de VERI*FACTU (edición gratuita, o falta pulsar «Actualizar»): no hay cola de envío que ajustar.";
                return;
            }

            var entorno = EntornoElegido().Length > 0 ? EntornoElegido() : entorno0;
            var antes = _colaEnvio.ContarAjusteNoEnviables(entorno, nif0);
            if (!antes.HayAlgoQueHacer)
            {
                _detalle.Text = $"Todos los registros de {entorno} que están esperando envío son del NIF {nif0}: no hay nada que apartar "
                              + "ni nada apartado que recuperar.";
                return;
            }

            var lineas = new List<string>();
            if (antes.Apartados > 0)
            {
                // Each NIF set aside is shown as the dictionary key with its value in parentheses.
                var nifs = antes.NifsApartados.Select(par => $"{par.Key} ({par.Value})").ToList();
                lineas.Add($"Se van a APARTAR {antes.Apartados} registro(s) que están esperando envío pero se emitieron con otro NIF: {string.Join(", ", nifs)}. "
                         + $"La empresa tiene ahora el NIF {nif0}.");
                lineas.Add("");
                lineas.Add("La cadena de huellas es POR NIF y el certificado es el de la empresa de hoy, así que esos registros no los va a poder mandar nadie. "
                         + "Pasan al estado «No enviable»: siguen en la lista, en la cadena y en la comprobación de la cadena, con su huella intacta — "
                         + "no se borra ni se esconde nada, que además la norma lo prohíbe. Lo único que cambia es que dejan de contarse como pendientes y de reintentarse.");
            }
            if (antes.Recuperados > 0)
            {
                if (lineas.Count > 0) lineas.Add("");
                lineas.Add($"Y se van a RECUPERAR {antes.Recuperados} registro(s) que estaban apartados y que hoy sí son del NIF {nif0}: "
                         + "vuelven a la cola de envío.");
            }

            if (!await DialogService.PreguntarSiNoAsync(this,
                "Apartar los que no se pueden enviar",
                string.Join("\n", lineas) + "\n\nEs reversible: vuelve a pulsar este botón cuando el NIF vuelva a cuadrar.",
                "Sí, hazlo",
                "No"))
                return;

            // The adjustment runs on the UI thread. Its own counts, not the preview's, are shown
            // afterwards, written after Cargar so the reload does not overwrite them.
            var r = _colaEnvio.AjustarNoEnviables(entorno, nif0);
            Cargar();

            var resumen = new List<string>();
            if (r.Apartados > 0) resumen.Add($"Apartados: {r.Apartados} registro(s).");
            if (r.Recuperados > 0) resumen.Add($"Devueltos a la cola: {r.Recuperados} registro(s).");
            _resumen.Foreground = Brushes.DarkGreen;
            _resumen.Text = string.Join(" ", resumen);
            _detalle.Text = string.Join(Environment.NewLine, resumen);
        }
        catch (Exception ex)
        {
            _resumen.Foreground = Brushes.DarkRed;
            _resumen.Text = "No se ha podido ajustar: " + ex.Message;
            _detalle.Text = ex.Message;
        }
        finally
        {
            _trabajando = false;
        }
    }

    /// <summary>
    /// Saves the stored XML of the selected row exactly as the repository returns it. When there is
    /// no XML, an error dialog explains why. With no storage provider or a cancelled picker, it
    /// returns without a message.
    /// </summary>
    private async System.Threading.Tasks.Task GuardarXmlAsync()
    {
        try
        {
            if (_grid.SelectedItem is not FilaRegistro f)
            {
                _detalle.Text = "Elige antes un registro de la lista.";
                return;
            }
            // The XML is looked up by environment, record type and invoice number.
            var xml = _repository.Xml(EntornoElegido(), f.TipoRegistro, f.NumSerieFactura);
            if (string.IsNullOrWhiteSpace(xml))
            {
                await DialogService.MostrarErrorAsync(this, "Guardar el XML del registro",
                    "Este registro no tiene XML guardado. O es de una versión del programa anterior a que se guardara, o nunca llegó a generarse.");
                return;
            }

            var que = f.EsAnulacion ? "Anulacion" : f.EsSubsanacion ? "Subsanacion" : "Alta";
            // The suggested name combines the record kind with the invoice number, replacing
            // slashes and backslashes by dashes. A number such as A/25\7 becomes
            // Verifactu_Alta_A-25-7.xml.
            var nombre = $"Verifactu_{que}_{f.NumSerieFactura.Replace('/', '-').Replace('\\', '-')}.xml";

            var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (storage is null) return;
            var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Guardar el XML del registro",
                SuggestedFileName = nombre,
                DefaultExtension = "xml",
                FileTypeChoices = new[] { new FilePickerFileType("XML del registro") { Patterns = new[] { "*.xml" } } }
            });
            if (file is null) return;

            // The stream and the writer are disposed asynchronously in reverse order when the
            // method ends, so the writer is flushed before the file is closed.
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new System.IO.StreamWriter(stream, System.Text.Encoding.UTF8);
            await writer.WriteAsync(xml);

            _detalle.Text = $"Guardado el XML de la {que.ToLowerInvariant()} de {f.NumSerieFactura}.";
        }
        catch (Exception ex)
        {
            await DialogService.MostrarErrorAsync(this, "Guardar el XML del registro", "No se ha podido guardar: " + ex.Message);
        }
    }

    /// <summary>
    /// Declared async void because the click handler calls it synchronously; every exception is
    /// caught inside, so none escapes to the dispatcher. The XML, or a note that there is none, is
    /// shown in the error dialog, titled by record kind.
    /// </summary>
    private async void VerXml()
    {
        try
        {
            if (_grid.SelectedItem is not FilaRegistro f)
            {
                _detalle.Text = "Elige antes un registro de la lista.";
                return;
            }
            var xml = _repository.Xml(EntornoElegido(), f.TipoRegistro, f.NumSerieFactura);
            await DialogService.MostrarErrorAsync(this,
                (f.EsAnulacion ? "Anulación de " : f.EsSubsanacion ? "Subsanación de " : "Registro de ") + f.NumSerieFactura,
                string.IsNullOrWhiteSpace(xml) ? "Este registro no tiene XML guardado." : xml);
        }
        catch (Exception ex)
        {
            _detalle.Text = "No se ha podido leer el XML: " + ex.Message;
        }
    }

    /// <summary>
    /// One grid row, with every display value already formatted as text by Cargar. Nif and the kind
    /// flags have no column, but SituacionDeLaFactura, AnularAsync and SubsanarAsync read them. The
    /// init-only setters mean a row never changes after loading; Cargar builds new rows each time.
    /// </summary>
    public sealed class FilaRegistro
    {
        public int Orden { get; init; }
        public string NumSerieFactura { get; init; } = "";
        public string TipoRegistro { get; init; } = "";
        /// <summary>
        /// EsAnulacion and EsSubsanacion describe the row's own record. TieneAnulacion and
        /// TieneSubsanacion say that the invoice number is also among the annulled or subsanadas
        /// invoices read for the environment.
        /// </summary>
        public bool EsAnulacion { get; init; }
        public bool EsSubsanacion { get; init; }
        public bool TieneAnulacion { get; init; }
        public bool TieneSubsanacion { get; init; }
        public string TipoTexto { get; init; } = "";
        public string Nif { get; init; } = "";
        public string Fecha { get; init; } = "";
        public string TipoFactura { get; init; } = "";
        public string Cuota { get; init; } = "";
        public string Total { get; init; } = "";
        public string Estado { get; init; } = "";
        public string Huella { get; init; } = "";
        public string Enlace { get; init; } = "";
        public string Csv { get; init; } = "";
        public string Enviado { get; init; } = "";
        public string Error { get; init; } = "";
    }
}
