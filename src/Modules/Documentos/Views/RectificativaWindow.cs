/*
 * Avalonia dialog that gathers the data for a corrective invoice of one FacturaRectificable. It
 * builds a row of controls per VAT bracket and recalculates the result through
 * CalculoRectificativa.Calcular whenever the mode, a bracket base or the stock box changes. Crear
 * repeats the calculation, checks the date and the reason, and closes with a
 * SolicitudRectificativa; Cancelar closes with null. The _bases dictionary is filled once in the
 * constructor and read by both Calcular and Crear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Documentos;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>Pide lo que una rectificativa necesita: si es total o solo una parte, qué base se rectifica en
/// cada tramo de IVA, si el género vuelve al almacén, la fecha (la de hoy) y el motivo (obligatorio, sale
/// impreso). Muestra el resultado del cálculo o los errores que impiden crearla.</summary>
public sealed class RectificativaWindow : Window
{
    /// <summary>
    /// Source of the brackets, IRPF data and total passed to the calculation and of the identifiers
    /// copied into the request; it is only read here.
    /// </summary>
    private readonly FacturaRectificable _factura;

    private readonly RadioButton _radioTotal;
    private readonly RadioButton _radioParcial;
    /// <summary>
    /// Maps each bracket number to its input box, one per entry of factura.Tramos; a repeated
    /// Numero keeps only the last box here, though both stay in the grid.
    /// </summary>
    private readonly Dictionary<int, TextBox> _bases = new();
    private readonly TextBlock _resumen;
    private readonly CheckBox _devolverStock;
    private readonly TextBlock _explicacionStock;
    private readonly TextBox _fecha;
    private readonly ComboBox _clave;
    private readonly TextBox _motivo;
    private readonly TextBlock _aviso;

    public RectificativaWindow(FacturaRectificable factura)
    {
        _factura = factura;

        Title = "Factura rectificativa";
        Width = 700;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#D4D0C8"));

        var ventana = new StackPanel { Margin = new Thickness(14), Spacing = 10 };

        var fecha = factura.FechaFactura is { } f ? f.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture) : "(sin fecha)";
        ventana.Children.Add(new TextBlock
        {
            Text = $"Factura nº {factura.NumFactura} (sección {factura.Seccion}) de {fecha} — {factura.CodCliente} {factura.NombreFiscal}\nTotal de la factura: {factura.Total:N2} €",
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        if (!factura.PuedeSaberRectificacionesPrevias)
        {
            ventana.Children.Add(new TextBlock
            {
                Text = "Aviso: esta base de datos no tiene los campos que enlazan las rectificativas con su factura, así que no se puede comprobar lo ya rectificado.",
                Foreground = Brushes.DarkOrange,
                TextWrapping = TextWrapping.Wrap
            });
        }

        // Full cancellation is only offered when the invoice has no earlier corrections; otherwise
        // the full option is disabled and partial mode starts selected.
        var puedeTotal = !factura.TieneRectificacionesPrevias;
        _radioTotal = new RadioButton { GroupName = "modo", Content = "Anular la factura completa (todos los importes en negativo)" + (puedeTotal ? "" : "  — no disponible: la factura ya tiene rectificaciones"), IsEnabled = puedeTotal, IsChecked = puedeTotal };
        _radioParcial = new RadioButton { GroupName = "modo", Content = "Rectificar solo una parte (indica la base que se resta en cada tramo de IVA)", IsChecked = !puedeTotal };
        _radioTotal.IsCheckedChanged += (_, _) => Recalcular();
        _radioParcial.IsCheckedChanged += (_, _) => Recalcular();
        ventana.Children.Add(_radioTotal);
        ventana.Children.Add(_radioParcial);

        // Tramos de IVA: la base que ya se rectificó y la que queda por rectificar.
        var tramos = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("60,70,110,110,110,130"),
            RowSpacing = 4,
            ColumnSpacing = 6,
            Margin = new Thickness(20, 0, 0, 0)
        };
        tramos.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        string[] cabecera = ["Tramo", "% IVA", "Base original", "Ya rectificado", "Pendiente", "Base a rectificar"];
        // Row 0 holds the headers, so the bracket rows start at 1 and each adds its own Auto row
        // first.
        for (var c = 0; c < cabecera.Length; c++) Poner(tramos, new TextBlock { Text = cabecera[c], FontWeight = FontWeight.Bold }, 0, c);
        var fila = 1;
        foreach (var tramo in factura.Tramos)
        {
            tramos.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Poner(tramos, new TextBlock { Text = tramo.Numero.ToString(CultureInfo.InvariantCulture), VerticalAlignment = VerticalAlignment.Center }, fila, 0);
            // The RE rate is appended only when it is non-zero; with 21 and 5.2 the cell reads "21
            // (+5,2 RE)" under a Spanish culture.
            Poner(tramos, new TextBlock { Text = tramo.PorcentajeIva.ToString("0.##", CultureInfo.CurrentCulture) + (tramo.PorcentajeRe != 0 ? $" (+{tramo.PorcentajeRe.ToString("0.##", CultureInfo.CurrentCulture)} RE)" : ""), VerticalAlignment = VerticalAlignment.Center }, fila, 1);
            Poner(tramos, Importe(tramo.Base), fila, 2);
            Poner(tramos, Importe(tramo.YaRectificado), fila, 3);
            Poner(tramos, Importe(tramo.Pendiente), fila, 4);
            var caja = new TextBox
            {
                Width = 120,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Background = new SolidColorBrush(Color.Parse("#FFFFE8"))
            };
            // Every keystroke re-runs the calculation, so the summary and the errors stay in step
            // with the typed bases.
            caja.TextChanged += (_, _) => Recalcular();
            _bases[tramo.Numero] = caja;
            Poner(tramos, caja, fila, 5);
            fila++;
        }
        ventana.Children.Add(tramos);

        _devolverStock = new CheckBox { Content = "El género ha vuelto al almacén: devolver el stock del albarán", IsChecked = false, Margin = new Thickness(0, 8, 0, 0) };
        ToolTip.SetTip(_devolverStock, "Márcalo SOLO si la mercancía ha vuelto de verdad. Si la rectificativa es por un error de datos (NIF, dirección, tipo de IVA), por un descuento o porque la factura iba a otro cliente, el género sigue en casa del cliente y el stock NO debe volver.");
        _devolverStock.IsCheckedChanged += (_, _) => Recalcular();
        ventana.Children.Add(_devolverStock);
        _explicacionStock = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#475569")), Margin = new Thickness(24, 0, 0, 0) };
        ventana.Children.Add(_explicacionStock);

        _resumen = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        ventana.Children.Add(_resumen);

        var datos = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto"), RowSpacing = 8, ColumnSpacing = 8 };
        // Read-only and not a tab stop; Crear takes a fresh LaDeHoy() rather than reading this
        // text.
        _fecha = new TextBox { Text = FechaDeLaFacturaDeCliente.LaDeHoy().ToString("dd/MM/yyyy", CultureInfo.CurrentCulture), Width = 120, HorizontalAlignment = HorizontalAlignment.Left, IsReadOnly = true, IsTabStop = false, Background = new SolidColorBrush(Color.Parse("#F0F0F0")) };
        ToolTip.SetTip(_fecha, FechaDeLaFacturaDeCliente.PorQueNoSeCambia());
        // The descriptions keep the order of CalculoRectificativa.Claves, so SelectedIndex maps
        // straight back to Claves[index] in Crear.
        _clave = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = CalculoRectificativa.Claves.Select(c => c.Descripcion).ToList(), SelectedIndex = 0 };
        _motivo = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 56, MaxLength = 200, PlaceholderText = "Obligatorio. Ej.: devolución de 2 unidades del artículo X / error en el precio / anulación de la operación" };
        Poner(datos, new TextBlock { Text = "Fecha :", VerticalAlignment = VerticalAlignment.Center }, 0, 0); Poner(datos, _fecha, 0, 1);
        Poner(datos, new TextBlock { Text = "Tipo :", VerticalAlignment = VerticalAlignment.Center }, 1, 0); Poner(datos, _clave, 1, 1);
        Poner(datos, new TextBlock { Text = "Motivo :", VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 0, 0) }, 2, 0); Poner(datos, _motivo, 2, 1);
        ventana.Children.Add(datos);

        ventana.Children.Add(new TextBlock
        {
            Text = "La rectificativa tiene su propia numeración (serie de abonos de la sección), lleva impresos la factura que rectifica y el motivo, y genera su asiento contable si la factura original lo tenía. Una vez creada no se puede borrar.",
            Foreground = new SolidColorBrush(Color.Parse("#374151")),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        });
        _aviso = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap, MinHeight = 18 };
        ventana.Children.Add(_aviso);

        var botones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        var crear = new Button { Content = "Crear rectificativa", Background = new SolidColorBrush(Color.Parse("#DC2626")), Foreground = Brushes.White };
        var cancelar = new Button { Content = "Cancelar" };
        crear.Click += (_, _) => Crear();
        // A null result means cancelled; only Crear closes with a request object.
        cancelar.Click += (_, _) => Close(null);
        botones.Children.Add(crear);
        botones.Children.Add(cancelar);
        ventana.Children.Add(botones);

        Content = ventana;
        // Recalcular reads controls created further down the constructor, so the initial enable
        // states, explanation and summary are set only here, once everything exists.
        Recalcular();
    }

    private static void Poner(Grid g, Control c, int fila, int col)
    {
        Grid.SetRow(c, fila);
        Grid.SetColumn(c, col);
        g.Children.Add(c);
    }

    private static TextBlock Importe(decimal v) => new() { Text = v.ToString("N2", CultureInfo.CurrentCulture), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Blank input counts as zero and succeeds. If a comma is present it is the decimal mark and
    /// dots are thousands separators: "1.234,56" becomes "1234.56", then 1234.56. Without a comma
    /// the dot is the decimal mark, so "1.234" reads as 1.234, not 1234. NumberStyles.Number also
    /// accepts a leading sign, so "-50" gives -50.
    /// </summary>
    private static bool TryLeerImporte(string? texto, out decimal valor)
    {
        valor = 0;
        // Spaces and the euro sign are dropped first, so "1 234,56 €" parses like "1234,56".
        var t = (texto ?? "").Trim().Replace(" ", "").Replace("€", "");
        if (t.Length == 0) return true; // vacío == 0
        // "1.234,56"  |  "1234,56"  |  "1234.56"
        if (t.Contains(',')) t = t.Replace(".", "").Replace(",", ".");
        return decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out valor);
    }

    private bool EsTotal => _radioTotal.IsChecked == true;

    /// <summary>
    /// In full mode no bases are read and the dictionary goes out empty. In partial mode the first
    /// box that fails to parse stops the loop and yields null with that bracket's message instead
    /// of a result. Zero or blank boxes are left out of the dictionary, so only brackets with an
    /// amount reach the calculation.
    /// </summary>
    private CalculoRectificativa.Resultado? Calcular(out string? errorFormato)
    {
        errorFormato = null;
        var partes = new Dictionary<int, decimal>();
        if (!EsTotal)
        {
            foreach (var (tramo, caja) in _bases)
            {
                if (!TryLeerImporte(caja.Text, out var v))
                {
                    errorFormato = $"Tramo {tramo}: la base a rectificar no es un importe válido.";
                    return null;
                }
                if (v != 0) partes[tramo] = v;
            }
        }
        return CalculoRectificativa.Calcular(_factura.Tramos, EsTotal, partes, _factura.PorcentajeIrpf, _factura.Irpf, _factura.Total);
    }

    /// <summary>
    /// Bracket boxes are editable only in partial mode and the stock box only in full mode.
    /// </summary>
    private void Recalcular()
    {
        foreach (var caja in _bases.Values) caja.IsEnabled = !EsTotal;
        _devolverStock.IsEnabled = EsTotal;

        // Switching to partial clears the stock mark, so a partial correction never carries a
        // stock return.
        if (!EsTotal) _devolverStock.IsChecked = false;
        _explicacionStock.Text = !EsTotal
          ? "El stock no se toca en una rectificación parcial: no hay forma de saber cuántas unidades han vuelto. Si han vuelto algunas, ajústalo en el almacén."
          : _devolverStock.IsChecked == true
            ? "Se devolverá al almacén el género de las líneas del albarán o albaranes que facturó esta factura, y quedará apuntado en la Vitácora."
            : "Si la mercancía sigue en casa del cliente (error en el NIF, en el IVA, un descuento, otro cliente), deja esto sin marcar: el stock no debe volver.";

        // Three outcomes: a format error (null), a calculated but invalid result, or a valid one
        // shown as the summary.
        var r = Calcular(out var errorFormato);
        if (r == null)
        {
            _resumen.Text = "";
            _aviso.Text = errorFormato ?? "";
            return;
        }
        if (!r.EsValido)
        {
            _resumen.Text = "";
            // Campos todavía vacíos: no escupas un mensaje de error antes de que el usuario haya escrito nada.
            var todoVacio = !EsTotal && _bases.Values.All(b => string.IsNullOrWhiteSpace(b.Text));
            _aviso.Text = todoVacio ? "" : string.Join(Environment.NewLine, r.Errores);
            return;
        }
        _aviso.Text = "";
        // RE and IRPF appear only when non-zero, so with both at zero the line shows just base,
        // VAT and total.
        _resumen.Text = $"Rectificativa: base {r.BaseTotal:N2} + IVA {r.CuotaTotal:N2}{(r.ReTotal != 0 ? $" + RE {r.ReTotal:N2}" : "")}{(r.Irpf != 0 ? $" − IRPF {r.Irpf:N2}" : "")} = TOTAL {r.Total:N2} €";
    }

    /// <summary>
    /// Validates again from the boxes rather than trusting the last summary, and unlike Recalcular
    /// it shows the errors even when every box is empty.
    /// </summary>
    private void Crear()
    {
        var r = Calcular(out var errorFormato);
        if (r == null) { _aviso.Text = errorFormato ?? ""; return; }
        if (!r.EsValido) { _aviso.Text = string.Join(Environment.NewLine, r.Errores); return; }

        var hoy = FechaDeLaFacturaDeCliente.LaDeHoy();
        // Only the date parts are compared; an invoice without a date skips this check.
        if (_factura.FechaFactura is {} fechaFactura && hoy.Date < fechaFactura.Date)
        {
            _aviso.Text = $"La fecha no puede ser anterior a la de la factura ({fechaFactura:dd/MM/yyyy}).";
            return;
        }

        var motivo = (_motivo.Text ?? "").Trim();
        // The reason is trimmed first, so a reason of only spaces counts as missing.
        if (motivo.Length == 0) { _aviso.Text = "Escribe el motivo de la rectificación: es obligatorio y sale impreso en la factura."; return; }

        // An index of -1 (nothing selected) falls back to the first key.
        var clave = Math.Max(0, _clave.SelectedIndex);
        var partes = new Dictionary<int, decimal>();
        // Every box already parsed in Calcular above, so this rebuild only drops the zero entries;
        // in full mode the dictionary stays empty.
        if (!EsTotal)
        {
            foreach (var (tramo, caja) in _bases)
                if (TryLeerImporte(caja.Text, out var v) && v != 0) partes[tramo] = v;
        }

        // DevolverStock can be true only in full mode, and the date sent is today's date without a
        // time part.
        Close(new SolicitudRectificativa
        {
            CodCliente = _factura.CodCliente,
            NumFacturaOriginal = _factura.NumFactura,
            Seccion = _factura.Seccion,
            Fecha = hoy.Date,
            Total = EsTotal,
            DevolverStock = EsTotal && _devolverStock.IsChecked == true,
            BasesARectificar = partes,
            Clave = CalculoRectificativa.Claves[clave].Clave,
            Motivo = motivo
        });
    }
}
