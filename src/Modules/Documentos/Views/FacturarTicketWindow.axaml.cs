/*
 * Builds a window that issues one replacing invoice for one or more tickets, addressed to a
 * customer chosen by code. The constructor checks the starting ticket, lays out the ticket list on
 * the left and the customer panel on the right, and fills the list from the document repository.
 * Each checkbox change runs ActualizarSeleccion, which recomputes the count, the total, the
 * warnings and the set-level blocking reason. Customer edits go through RepasarClienteEscritoAsync
 * and RepasarCliente, which set _clienteVale. ActualizarBoton combines those states to enable the
 * issue button, and EmitirAsync creates the invoice off the UI thread, stores the result in the
 * public properties and closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.Views;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>
/// Da a un ticket su factura oficial, sustituyéndolo. Un ticket no da derecho a
/// deducir IVA ni lleva destinatario, y una factura completa sí.
/// </summary>
public sealed partial class FacturarTicketWindow : Window
{
    /// <summary>
    /// Ticket of the draft in progress, or null when the window opens with nothing preselected; it
    /// never changes after construction.
    /// </summary>
    private readonly TicketParaSustituir? _ticket;
    /// <summary>
    /// Section handed to the repository when the invoice is created; the button handler passes it
    /// to EmitirAsync.
    /// </summary>
    private readonly string _seccion;

    private readonly TextBox _codCliente;
    private readonly TextBox _nombreCliente;
    private readonly Border _mensaje;
    private readonly TextBlock _mensajeTexto;
    private readonly Border _avisos;
    private readonly TextBlock _avisosTexto;
    private readonly TextBlock _resumen;
    private readonly TextBlock _total;
    private readonly StackPanel _listaTickets;
    /// <summary>
    /// One entry per row actually drawn, in display order. Elegidos reads the checked ones from
    /// here, so this list must be cleared together with _listaTickets.
    /// </summary>
    private readonly List<FilaTicket> _filas = new();
    /// <summary>
    /// Reason computed once in the constructor; while it is non-null the button stays disabled,
    /// whatever is checked.
    /// </summary>
    private readonly string? _noSePuedeElTicket;

    /// <summary>
    /// Links a drawn row's checkbox to its ticket, so the selection is read back without walking
    /// the visual tree.
    /// </summary>
    private sealed class FilaTicket
    {
        public required TicketParaSustituir Ticket { get; init; }
        public required CheckBox Casilla { get; init; }
        /// <summary>El del borrador en curso, que viene ya marcado.</summary>
        public bool EsElDePartida { get; init; }
    }

    /// <summary>
    /// True only after RepasarCliente finds no problems in the record; an empty code, an unknown
    /// code or a failed read sets it back to false.
    /// </summary>
    private bool _clienteVale;
    /// <summary>
    /// Last code looked up, compared ignoring case, so losing focus without editing does not query
    /// again. It is set for a found code and for an unknown one, but not after a read failure, so a
    /// failed read is retried on the next attempt.
    /// </summary>
    private string? _codigoYaRepasado;
    /// <summary>
    /// Reason the checked set cannot be replaced, or the "mark one" text when nothing is checked;
    /// it is recomputed on every selection change.
    /// </summary>
    private string? _noSePuedeElConjunto;
    /// <summary>
    /// Says whether the shared message box currently shows the set-level reason.
    /// ActualizarSeleccion uses it to hide only a message it put up itself, and Avisar clears it,
    /// so any other message takes the box over.
    /// </summary>
    private bool _mensajeEsDeLosTickets;

    /// <summary>
    /// Brushes used by several controls are created once; the rest are made per call through
    /// Pincel.
    /// </summary>
    private static readonly IBrush Fondo = Pincel("#EEF2F7");
    private static readonly IBrush Borde = Pincel("#E2E8F0");
    private static readonly IBrush TextoSuave = Pincel("#64748B");
    private static readonly IBrush Azul = Pincel("#1D4E89");

    /// <summary>
    /// Set only when the invoice has been created, just before closing; it stays null if the window
    /// closes any other way.
    /// </summary>
    public string? NumeroOficialCreado { get; private set; }
    /// <summary>
    /// Number of tickets the created invoice replaces; it stays zero unless EmitirAsync succeeded.
    /// </summary>
    public int TicketsCanjeados { get; private set; }

    /// <summary>
    /// Opens with no starting ticket, so every row in the list is a free checkbox.
    /// </summary>
    public FacturarTicketWindow(string seccion)
        : this(null, seccion)
    {
    }

    /// <summary>
    /// Kept as a field because both ActualizarBoton and EmitirAsync toggle it.
    /// </summary>
    private readonly Button _aceptar;

    /// <summary>
    /// Con el ticket del borrador en curso (ya marcado), o sin ninguno para elegirlos de la lista.
    /// </summary>
    public FacturarTicketWindow(TicketParaSustituir? ticket, string seccion)
    {
        _ticket = ticket;
        _seccion = seccion;

        Title = T("FacturarTicket.Titulo", "Factura a nombre del cliente");
        Width = 980;
        Height = 640;
        MinWidth = 760;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Fondo;

        _codCliente = new TextBox { Width = 120 };
        _nombreCliente = new TextBox { IsReadOnly = true };
        _mensajeTexto = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _mensaje = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 10, 0, 0),
            Child = _mensajeTexto,
            IsVisible = false,
        };
        _avisosTexto = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Pincel("#92400E") };
        _avisos = new Border
        {
            Background = Pincel("#FFFBEB"),
            BorderBrush = Pincel("#FDE68A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 10, 0, 0),
            Child = _avisosTexto,
            IsVisible = false,
        };
        _resumen = new TextBlock { Foreground = TextoSuave };
        _total = new TextBlock { FontSize = 22, FontWeight = FontWeight.Bold, Foreground = Azul };
        _listaTickets = new StackPanel { Spacing = 2 };

        // Starts disabled and turns on only once ActualizarBoton sees a valid customer and a
        // replaceable selection; IsDefault lets Enter trigger it.
        _aceptar = new Button { Content = T("FacturarTicket.Emitir", "Emitir la factura"), IsEnabled = false, IsDefault = true };
        Button cancelar = new() { Content = T("Common.Cancel", "Cancelar"), IsCancel = true };
        Button lupa = new() { Content = "..." };
        ToolTip.SetTip(lupa, T("FacturarTicket.Buscar", "Buscar cliente (F2)"));

        _aceptar.Click += async (_, _) => await EmitirAsync(_seccion);
        cancelar.Click += (_, _) => Close();
        lupa.Click += async (_, _) => await BuscarClienteAsync();
        // Leaving the code box checks the typed customer; the early return for an unchanged code
        // keeps repeated focus changes from querying again.
        _codCliente.LostFocus += async (_, _) => await RepasarClienteEscritoAsync();
        // F2 anywhere in the window opens the customer search; marking the key handled stops
        // further handlers from acting on it.
        KeyDown += async (_, e) =>
        {
            if (e.Key == Key.F2)
            {
                e.Handled = true;
                await BuscarClienteAsync();
            }
        };

        // El ticket de partida puede no admitir sustitución (anulado, ya sustituido...).
        _noSePuedeElTicket = ticket is null
            ? null
            : FacturaSustitutiva.PorQueNoSePuedeSustituir(new List<TicketParaSustituir> { ticket }, DateTime.Today);

        StackPanel izquierda = new() { Spacing = 8 };
        izquierda.Children.Add(TituloTarjeta(T("FacturarTicket.Tickets", "Tickets")));
        izquierda.Children.Add(new ScrollViewer { Content = _listaTickets, MaxHeight = 460 });

        StackPanel cliente = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        cliente.Children.Add(_codCliente);
        cliente.Children.Add(lupa);

        StackPanel botones = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        botones.Children.Add(cancelar);
        botones.Children.Add(_aceptar);

        StackPanel derecha = new() { Spacing = 6 };
        derecha.Children.Add(TituloTarjeta(T("FacturarTicket.ANombreDe", "A nombre de")));
        derecha.Children.Add(cliente);
        derecha.Children.Add(_nombreCliente);
        derecha.Children.Add(_resumen);
        derecha.Children.Add(_total);
        derecha.Children.Add(Punto(T("FacturarTicket.Punto.Sustituye", "La factura sustituye a los tickets marcados: ellos quedan como están y ella los nombra.")));
        derecha.Children.Add(_mensaje);
        derecha.Children.Add(_avisos);
        derecha.Children.Add(botones);

        // The list column takes the remaining width and the customer panel is fixed at 380.
        Grid cuerpo = new() { ColumnDefinitions = new ColumnDefinitions("*,380") };
        Border tarjetaIzquierda = Tarjeta(izquierda, new Thickness(16, 16, 8, 16));
        Border tarjetaDerecha = Tarjeta(derecha, new Thickness(8, 16, 16, 16));
        Grid.SetColumn(tarjetaDerecha, 1);
        cuerpo.Children.Add(tarjetaIzquierda);
        cuerpo.Children.Add(tarjetaDerecha);
        Content = cuerpo;

        // Order matters here. The rows must exist before ActualizarSeleccion reads them; with a
        // starting ticket the summary shows one ticket and its total straight away.
        PintarLista();
        ActualizarSeleccion();
        // Shown after ActualizarSeleccion so this reason overwrites whatever that call wrote.
        // Because Avisar clears _mensajeEsDeLosTickets, a later selection that becomes valid does
        // not hide it.
        if (_noSePuedeElTicket is not null)
            Avisar(_noSePuedeElTicket, error: true);
    }

    private static string T(string clave, string porDefecto)
        => LanguageService.T(clave, porDefecto);

    private static IBrush Pincel(string color) => new SolidColorBrush(Color.Parse(color));

    /// <summary>
    /// Two decimals with group separators in the current culture, plus the euro sign; for example,
    /// 1234.5 becomes 1.234,50 € under a Spanish culture.
    /// </summary>
    private static string Euros(decimal importe)
        => importe.ToString("N2", CultureInfo.CurrentCulture) + " €";

    private static Border Tarjeta(Control contenido, Thickness margen) => new()
    {
        Background = Brushes.White,
        BorderBrush = Borde,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16, 12),
        Margin = margen,
        BoxShadow = BoxShadows.Parse("0 1 4 0 #140F172A"),
        Child = contenido,
    };

    private static TextBlock TituloTarjeta(string texto) => new()
    {
        Text = texto,
        FontSize = 15,
        FontWeight = FontWeight.Bold,
        Foreground = Pincel("#0F172A"),
    };

    /// <summary>
    /// Builds a bullet with wrapping text. The check icon is drawn only if a Geometry resource
    /// named IconoAceptar is found from this window; otherwise the circle stays empty.
    /// </summary>
    private Control Punto(string texto)
    {
        Border circulo = new()
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            Background = Pincel("#DCFCE7"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
        };

        if (this.TryFindResource("IconoAceptar", out object? recurso) && recurso is Geometry icono)
        {
            circulo.Child = new Avalonia.Controls.Shapes.Path
            {
                Data = icono,
                Fill = Pincel("#15803D"),
                Width = 11,
                Height = 11,
                Stretch = Stretch.Uniform,
            };
        }

        Grid punto = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10,
        };
        punto.Children.Add(circulo);

        TextBlock textoPunto = new()
        {
            Text = texto,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Pincel("#334155"),
        };
        Grid.SetColumn(textoPunto, 1);
        punto.Children.Add(textoPunto);
        return punto;
    }

    private void AlElegirCliente(LookupRow fila)
    {
        _codCliente.Text = fila.GetString("CodCliente").Trim();
    }

    /// <summary>
    /// La lista del lado izquierdo: el ticket del que se parte, y debajo todos
    /// los demás tickets sin facturar que aún entran en plazo.
    /// </summary>
    private void PintarLista()
    {
        // Both are cleared together so _filas never refers to rows that are no longer shown.
        _listaTickets.Children.Clear();
        _filas.Clear();

        if (_ticket is not null)
        {
            // El que está en el borrador en curso: ya viene marcado, y no se
            // desmarca.
            AnadirFila(_ticket, esElDePartida: true);
        }

        // Los demás, sin el de partida y sin los ya sustituidos.
        List<TicketParaSustituir> otros;
        try
        {
            // The starting ticket is matched by NumSerieFactura ignoring case, and a ticket counts
            // as already replaced when YaSustituidoPor has any characters.
            otros = new AccessDocumentoRepository()
                .LeerTicketsCanjeables(DateTime.Today)
                .Where(t => _ticket is null
                    || !string.Equals(t.NumSerieFactura, _ticket.NumSerieFactura,
                        StringComparison.OrdinalIgnoreCase))
                .Where(t => t.YaSustituidoPor.Length == 0)
                .ToList();
        }
        catch (Exception)
        {
            // Si la lista no sale, el ticket de este borrador se puede facturar igual.
            _listaTickets.Children.Add(Nota(_ticket is null
                ? T("FacturarTicket.ErrorLista.Lista",
                    "No se ha podido leer la lista de tickets. Cierra esta ventana y vuelve a intentarlo; si sigue igual, entra en la factura del ticket y usa el botón que hay allí.")
                : T("FacturarTicket.ErrorLista.Uno",
                    "No se ha podido leer la lista de los demás tickets. Puedes facturar este de todos modos.")));
            // Any exception ends up as a note. With no starting ticket, _filas stays empty, so the
            // empty-selection reason keeps the button disabled.
            return;
        }

        // When the filtered list is empty, a note takes its place and the starting row, if there
        // is one, remains the only choice.
        if (otros.Count == 0)
        {
            _listaTickets.Children.Add(Nota(_ticket is null
                ? T("FacturarTicket.SinTickets.Lista", "No hay ningún ticket sin facturar dentro de plazo (cuatro años).")
                : T("FacturarTicket.SinTickets.Uno", "No hay más tickets sin facturar dentro de plazo.")));
            return;
        }

        foreach (TicketParaSustituir t in otros)
        {
            AnadirFila(t, esElDePartida: false);
        }
    }

    private static TextBlock Nota(string texto) => new()
    {
        Text = texto,
        Foreground = TextoSuave,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(4, 10, 4, 0),
    };

    /// <summary>
    /// Draws one row (checkbox, series, date, total) and registers it in _filas. The starting row
    /// is created checked and disabled, and the click handler below never toggles a disabled box,
    /// so it always stays in the set.
    /// </summary>
    private void AnadirFila(TicketParaSustituir t, bool esElDePartida)
    {
        CheckBox casilla = new()
        {
            IsChecked = esElDePartida,
            IsEnabled = !esElDePartida,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };

        Grid fila = new()
        {
            ColumnDefinitions = new ColumnDefinitions("36,*,120,130"),
            MinHeight = 34,
        };

        fila.Children.Add(casilla);

        // Serie de factura y fecha.
        StackPanel clave = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };

        clave.Children.Add(new TextBlock
        {
            Text = t.NumSerieFactura,
            FontWeight = FontWeight.SemiBold,
            Foreground = Pincel("#0F172A"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        if (esElDePartida)
        {
            clave.Children.Add(new Border
            {
                Background = Pincel("#DBEAFE"),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = T("FacturarTicket.EsteTicket", "El que estás facturando"),
                    FontSize = 11,
                    Foreground = Pincel("#1D4ED8"),
                },
            });
        }

        Grid.SetColumn(clave, 1);
        fila.Children.Add(clave);

        // The "/" in the pattern becomes the current culture's date separator; the order stays
        // day, month, year.
        AnadirCelda(fila, 2, t.FechaExpedicion.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture));
        AnadirCelda(fila, 3, Euros(t.ImporteTotal), derecha: true, negrita: true);

        // Only rows that can be toggled show the hand cursor.
        Border contenedor = new()
        {
            Child = fila,
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent,
            BorderBrush = Borde,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Cursor = esElDePartida ? Cursor.Default : new Cursor(StandardCursorType.Hand),
        };

        // Toda la fila marca y desmarca, no solo la casilla.
        contenedor.PointerEntered += (_, _) =>
        {
            // The hover tint applies only to unchecked rows so the checked tint is not
            // overwritten; leaving the row restores the right tint through PintarFila.
            if (casilla.IsChecked != true) contenedor.Background = Pincel("#F8FAFC");
        };
        contenedor.PointerExited += (_, _) => PintarFila(contenedor, casilla);
        // Releases that come from the checkbox, or from anything inside it, are ignored because
        // the box has already toggled itself; without this check each click would toggle twice.
        contenedor.PointerReleased += (_, e) =>
        {
            if (!casilla.IsEnabled || e.Source is CheckBox) return;
            if (e.Source is Visual v && v.FindAncestorOfType<CheckBox>() is not null) return;
            casilla.IsChecked = !casilla.IsChecked.GetValueOrDefault();
        };
        // Every change, whether from a row click or the box itself, repaints the row and
        // recomputes the selection.
        casilla.IsCheckedChanged += (_, _) =>
        {
            PintarFila(contenedor, casilla);
            ActualizarSeleccion();
        };
        // Paints the initial state, which matters for the starting row because it begins checked.
        PintarFila(contenedor, casilla);
        _listaTickets.Children.Add(contenedor);
        _filas.Add(new FilaTicket { Ticket = t, Casilla = casilla, EsElDePartida = esElDePartida });
    }

    /// <summary>
    /// Right-aligned cells get a right margin of 8 in place of the left margin of 4.
    /// </summary>
    private static void AnadirCelda(Grid fila, int columna, string texto,
        bool cabecera = false, bool derecha = false, bool negrita = false)
    {
        TextBlock celda = new()
        {
            Text = texto,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = derecha ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Foreground = cabecera ? TextoSuave : Pincel("#0F172A"),
            FontSize = cabecera ? 12 : 13,
            FontWeight = cabecera || negrita ? FontWeight.SemiBold : FontWeight.Normal,
            Margin = new Thickness(derecha ? 0 : 4, 0, derecha ? 8 : 0, 0),
        };
        Grid.SetColumn(celda, columna);
        fila.Children.Add(celda);
    }

    private static void PintarFila(Border fila, CheckBox casilla)
    {
        fila.Background = casilla.IsChecked == true ? Pincel("#EFF6FF") : Brushes.Transparent;
    }

    /// <summary>Los tickets marcados, en el orden en que se enseñan.</summary>
    private List<TicketParaSustituir> Elegidos()
        => _filas.Where(f => f.Casilla.IsChecked == true).Select(f => f.Ticket).ToList();

    /// <summary>
    /// Recomputes everything that depends on the checked rows: the count, the sum of ImporteTotal,
    /// the warnings, the set-level reason and the button. For example, tickets of 10.00 and 5.50
    /// give "2 tickets marcados" and a total of 15.50, formatted by Euros.
    /// </summary>
    private void ActualizarSeleccion()
    {
        List<TicketParaSustituir> elegidos = Elegidos();
        decimal total = elegidos.Sum(t => t.ImporteTotal);

        _resumen.Text = elegidos.Count == 1
            ? T("FacturarTicket.Resumen.Uno", "1 ticket marcado")
            : string.Format(CultureInfo.CurrentCulture,
                T("FacturarTicket.Resumen.Varios", "{0} tickets marcados"), elegidos.Count);
        _total.Text = Euros(total);

        // Lo que conviene saber de los tickets marcados.
        IReadOnlyList<string> avisos = elegidos.Count > 0
            ? FacturaSustitutiva.Avisos(elegidos, DateTime.Today)
            : Array.Empty<string>();
        _avisosTexto.Text = string.Join(Environment.NewLine + Environment.NewLine, avisos);
        _avisos.IsVisible = avisos.Count > 0;

        // Si el conjunto marcado no se puede sustituir, el motivo sale en el mensaje.
        _noSePuedeElConjunto = elegidos.Count == 0
            ? T("FacturarTicket.MarcaUno", "Marca al menos un ticket.")
            : FacturaSustitutiva.PorQueNoSePuedeSustituir(elegidos, DateTime.Today);

        // With nothing checked, the reason is stored, which disables the button, but it is not
        // shown, so an empty selection shows no error. The flag is set after Avisar because Avisar
        // clears it.
        if (_noSePuedeElConjunto is not null && elegidos.Count > 0)
        {
            Avisar(_noSePuedeElConjunto, error: true);
            _mensajeEsDeLosTickets = true;
        }
        else if (_mensajeEsDeLosTickets)
        {
            // Hides only a message this method put up, leaving customer messages untouched.
            _mensaje.IsVisible = false;
            _mensajeEsDeLosTickets = false;
        }

        ActualizarBoton();
    }

    /// <summary>El mensaje de arriba, verde o rojo según sea.</summary>
    private void Avisar(string texto, bool error)
    {
        // A new message takes over the box, so it no longer counts as the set's reason.
        _mensajeEsDeLosTickets = false;
        _mensaje.Background = Pincel(error ? "#FEF2F2" : "#F0FDF4");
        _mensaje.BorderBrush = Pincel(error ? "#FECACA" : "#BBF7D0");
        _mensajeTexto.Foreground = Pincel(error ? "#B91C1C" : "#15803D");
        _mensajeTexto.Text = texto;
        _mensaje.IsVisible = true;
    }

    /// <summary>
    /// All three conditions must hold; the set-level reason also covers the case where nothing is
    /// checked.
    /// </summary>
    private void ActualizarBoton()
    {
        _aceptar.IsEnabled = _noSePuedeElTicket is null
            && _noSePuedeElConjunto is null
            && _clienteVale;
    }

    /// <summary>
    /// Vuelve a mirar en Access al cliente que hay escrito, y repasa su ficha.
    /// </summary>
    private async Task RepasarClienteEscritoAsync()
    {
        string cod = (_codCliente.Text ?? "").Trim();
        // An empty code clears the customer. The message is hidden only when no ticket reason is
        // pending, because such a reason must stay visible.
        if (cod.Length == 0)
        {
            _nombreCliente.Text = "";
            _clienteVale = false;
            ActualizarBoton();
            if (_noSePuedeElTicket is null && _noSePuedeElConjunto is null)
            {
                _mensaje.IsVisible = false;
            }
            return;
        }

        // Si no ha variado el código, no se mira de nuevo.
        if (string.Equals(cod, _codigoYaRepasado, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // La consulta va fuera del hilo de la interfaz.
        try
        {
            GenericAccessLookupRepository lookup = new();
            // After the await, execution returns to the UI thread, so the code below can touch
            // controls.
            List<LookupRow> r = await Task.Run(() => lookup.ObtenerRegistros(
                "Clientes", "CodCliente", cod));

            // An unknown code is remembered too, so leaving the box again without edits does not
            // repeat the lookup or the error.
            if (r.Count == 0)
            {
                _nombreCliente.Text = "";
                _clienteVale = false;
                _codigoYaRepasado = cod;
                ActualizarBoton();
                Avisar(string.Format(CultureInfo.CurrentCulture,
                    T("FacturarTicket.NoExisteCliente",
                        "No hay ningún cliente con el código {0}. Búscalo con la lupa o con F2."), cod), error: true);
                return;
            }

            // Only the first matching row is used.
            RepasarCliente(r[0].Values);
        }
        catch (Exception ex)
        {
            // The code is not recorded on failure, so the next focus loss queries again.
            _clienteVale = false;
            ActualizarBoton();
            Avisar(string.Format(CultureInfo.CurrentCulture,
                T("FacturarTicket.NoSePuedeLeerFicha", "No se ha podido leer la ficha del cliente para comprobar su NIF: {0}"), ex.Message), error: true);
        }
    }

    /// <summary>
    /// Repasa la ficha del cliente: el NIF y lo que le falte para poder recibir
    /// una factura. Si la ficha no vale, se avisa y el botón queda vedado.
    /// </summary>
    private void RepasarCliente(IReadOnlyDictionary<string, object?> ficha)
    {
        // Builds the recipient from the record and marks the current code as checked, even if the
        // record turns out to have problems.
        DestinatarioFactura d = DestinatarioFactura.DesdeFicha(ficha);
        _nombreCliente.Text = d.NombreFiscal;
        _codigoYaRepasado = (_codCliente.Text ?? "").Trim();

        (IReadOnlyList<string> problemas, IReadOnlyList<string> avisos) = DestinatarioFactura.Problemas(
            d, DateTime.Today, 120, n => VerifactuQr.EsNifValido(n));

        // Problems block issuing, while avisos only inform. Messages go in priority order:
        // problems as an error, then warnings as information, then hiding an old message unless a
        // ticket reason must stay.
        _clienteVale = problemas.Count == 0;
        ActualizarBoton();

        if (problemas.Count > 0)
        {
            Avisar($"{T("FacturarTicket.ClienteNoVale", "Este cliente todavía no puede recibir una factura:")}{Environment.NewLine}" +
                   string.Join(Environment.NewLine, problemas.Select(e => "• " + e)) +
                   $"{Environment.NewLine}{T("FacturarTicket.ClienteNoValeFin", "Se arregla en su ficha (Clientes), y luego se vuelve aquí.")}",
                error: true);
        }
        else if (avisos.Count > 0)
        {
            Avisar(string.Join(Environment.NewLine, avisos.Select(a => "• " + a)), error: false);
        }
        else if (_noSePuedeElTicket is null && _noSePuedeElConjunto is null)
        {
            _mensaje.IsVisible = false;
        }
    }

    /// <summary>La lupa, y los dos atajos de la ventana.</summary>
    private async Task BuscarClienteAsync()
    {
        try
        {
            // The dialog writes the chosen code into the box. The check afterwards also runs if
            // the dialog was closed without a choice, and the unchanged-code shortcut then returns
            // at once.
            GenericLookupWindow buscar = new("Clientes", true,
                (_codCliente.Text ?? "").Trim(), fila =>
                {
                    _codCliente.Text = fila.GetString("CodCliente").Trim();
                }, "", "", "", "", "CodCliente", "NombreFiscal");
            await buscar.ShowDialog(this);
            await RepasarClienteEscritoAsync();
            _codCliente.Focus();
        }
        catch (Exception ex)
        {
            Avisar(string.Format(CultureInfo.CurrentCulture,
                T("FacturarTicket.NoBuscador", "No se ha podido abrir el buscador de clientes: {0}"),
                ex.Message), error: true);
        }
    }

    /// <summary>
    /// Checks again right before creating the invoice: a non-empty code, a customer that passes,
    /// and at least one checked row. Each failure shows a message and returns without touching the
    /// button.
    /// </summary>
    private async Task EmitirAsync(string seccion)
    {
        string cod = (_codCliente.Text ?? "").Trim();
        if (cod.Length == 0)
        {
            Avisar(T("FacturarTicket.FaltaCliente", "Escribe a nombre de qué cliente va la factura. Es justo lo que el ticket no tenía."), error: true);
            return;
        }

        if (!_clienteVale)
        {
            // Puede que el cliente se haya escrito a mano sin repasarse aún.
            await RepasarClienteEscritoAsync();
            // When the check fails, it has already shown the reason.
            if (!_clienteVale) return;
        }

        // The checked rows are read again here instead of relying on the button's state.
        List<TicketParaSustituir> elegidos = Elegidos();
        if (elegidos.Count == 0)
        {
            Avisar(T("FacturarTicket.MarcaUno", "Marca al menos un ticket."), error: true);
            return;
        }

        // Disabling the button first stops a second click from creating another invoice while this
        // one runs.
        _aceptar.IsEnabled = false;
        try
        {
            // The repository receives the customer code, the section, today's invoice date from
            // FechaDeLaFacturaDeCliente.LaDeHoy, the chosen tickets and a default description
            // built from their references; only the returned number is kept.
            AccessDocumentoRepository repo = new();
            (_, string numero) = await Task.Run(() => repo.CrearFacturaSustitutiva(
                cod, seccion, FechaDeLaFacturaDeCliente.LaDeHoy(), elegidos,
                FacturaSustitutiva.DescripcionPorDefecto(
                    FacturaSustitutiva.Referencias(elegidos))));

            // The results are set before Close, so they are already in place once the window has
            // closed.
            NumeroOficialCreado = numero;
            TicketsCanjeados = elegidos.Count;
            Close();
        }
        catch (Exception ex)
        {
            // On failure the window stays open with the explained error, and ActualizarBoton
            // re-enables the button only if every condition still holds.
            Avisar(DbEngineHelper.ExplicarErrorDeGuardado(ex), error: true);
            ActualizarBoton();
        }
    }
}
