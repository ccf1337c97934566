/*
 * Builds a fixed-size dialog that collects the header of a new customer or supplier invoice and
 * closes with a NuevaFacturaRequest, or with null when cancelled. The constructor lays out
 * read-only and editable boxes in a grid. It routes Enter and Escape from the editable boxes to
 * Aceptar or to cancelling. Aceptar checks the number, where "*" means the suggested one, and
 * warns once when NumeroDeFactura flags it, so the user must accept a second time. For customers
 * the date is always today's; for suppliers it is parsed from the box.
 */
using System.Globalization;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>
/// Ventanita gris de toda la vida con los datos que lleva la cabecera de una factura:
/// cliente, sección, número y fecha.
/// </summary>
public sealed class NuevaFacturaWindow : Window
{
    private readonly string _codCliente;
    private readonly string _nombreCliente;
    /// <summary>
    /// Number shown as "Siguiente Nº". It is used when the user leaves "*" and is the reference for
    /// NumeroDeFactura.Comprobar. A value of zero or less means no automatic number, so Aceptar
    /// rejects "*".
    /// </summary>
    private readonly int _numeroFacturaSugerido;
    private readonly bool _esProveedor;
    private readonly TextBox _seccionTextBox;
    private readonly TextBox _numeroFacturaTextBox;
    private readonly TextBox _fechaTextBox;
    private readonly Contabilidad.Views.CampoFechaAnalitica _fechaAnaliticaCampo;
    /// <summary>
    /// Stays null for customers; it is only created when esProveedor is true, so every read goes
    /// through the null-conditional.
    /// </summary>
    private readonly TextBox? _numeroFacturaProveedorTextBox;
    private readonly TextBlock _avisoTextBlock;
    private readonly CheckBox _revisarVencimientosCheck;
    /// <summary>
    /// True once the number warning has been shown, so the next Aceptar with the same text goes on.
    /// Any edit of the number box resets it.
    /// </summary>
    private bool _avisoDelNumeroYaVisto;

    public NuevaFacturaWindow(string codCliente, string nombreCliente, string seccion, int numeroFactura, DateTime fechaFactura, bool esProveedor = false)
    {
        // Null or padded code and name become trimmed strings, never null, and are returned
        // unchanged in the request.
        _codCliente = codCliente?.Trim() ?? string.Empty;
        _nombreCliente = nombreCliente?.Trim() ?? string.Empty;
        _numeroFacturaSugerido = numeroFactura;
        _esProveedor = esProveedor;

        Title = esProveedor ? "Nueva Factura Proveedor" : "Nueva Factura";
        Width = 480;
        // The supplier window is taller to make room for the extra supplier invoice number row.
        Height = esProveedor ? 540 : 500;
        MinWidth = 480;
        MinHeight = esProveedor ? 540 : 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = new SolidColorBrush(Color.Parse("#D4D0C8"));

        var codClienteTextBox = CrearTextBox(170, _codCliente, readOnly: true);
        var nombreClienteTextBox = CrearTextBox(335, _nombreCliente, readOnly: true);
        // A blank section shows as "0", the same default Aceptar applies when the box is emptied.
        _seccionTextBox = CrearTextBox(170, string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim(), readOnly: false);
        // With a suggested number of zero or less this read-only box stays empty.
        var siguienteTextBox = CrearTextBox(170, numeroFactura > 0 ? numeroFactura.ToString(CultureInfo.InvariantCulture) : string.Empty, readOnly: true);
        // The "*" placeholder means "use the suggested number"; Aceptar checks for exactly this
        // text after trimming.
        _numeroFacturaTextBox = CrearTextBox(170, "*", readOnly: false);
        // Suppliers get an editable date seeded from the fechaFactura argument. Customers get
        // today's date from FechaDeLaFacturaDeCliente, read-only.
        _fechaTextBox = esProveedor
            ? CrearTextBox(170, fechaFactura.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture), readOnly: false)
            : CrearTextBox(170, SolvaDor.Shared.Documentos.FechaDeLaFacturaDeCliente.LaDeHoy().ToString("dd/MM/yyyy", CultureInfo.CurrentCulture), readOnly: true);
        if (!esProveedor)
        {
            // The fixed customer date is skipped by Tab, greyed out and given a tooltip with the
            // reason it cannot be changed.
            _fechaTextBox.IsTabStop = false;
            _fechaTextBox.Background = new SolidColorBrush(Color.Parse("#F0F0F0"));
            ToolTip.SetTip(_fechaTextBox, SolvaDor.Shared.Documentos.FechaDeLaFacturaDeCliente.PorQueNoSeCambia());
        }

        _avisoTextBlock = new TextBlock
        {
            Foreground = Brushes.DarkRed,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 24,
            Margin = new Thickness(10, 8, 10, 0)
        };

        _numeroFacturaTextBox.KeyDown += FormTextBox_KeyDown;
        // Any edit re-arms the number warning, so a changed number is checked and warned about
        // again.
        _numeroFacturaTextBox.TextChanged += (_, _) => _avisoDelNumeroYaVisto = false;
        _fechaTextBox.KeyDown += FormTextBox_KeyDown;
        _seccionTextBox.KeyDown += FormTextBox_KeyDown;

        // Has eight Auto rows. Row 6 is filled only for suppliers and row 7 only when the analytic
        // field is visible, so unused rows take no height.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("105,180,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            RowSpacing = 9,
            ColumnSpacing = 8,
            Margin = new Thickness(12, 12, 12, 14)
        };

        AddLabel(grid, esProveedor ? "Proveedor :" : "Cliente :", 0, 0);
        AddControl(grid, codClienteTextBox, 0, 1, 1);
        AddControl(grid, nombreClienteTextBox, 1, 0, 3);
        AddLabel(grid, "Sección :", 2, 0);
        AddControl(grid, _seccionTextBox, 2, 1, 2);
        AddLabel(grid, "Siguiente Nº :", 3, 0);
        AddControl(grid, siguienteTextBox, 3, 1, 2);
        AddLabel(
            grid,
            esProveedor ? "Nº Orden :" : "Nº Factura :",
            4,
            0);
        AddControl(grid, _numeroFacturaTextBox, 4, 1, 2);
        AddLabel(grid, "Fecha :", 5, 0);
        AddControl(grid, _fechaTextBox, 5, 1, 2);

        if (esProveedor)
        {
            _numeroFacturaProveedorTextBox = CrearTextBox(170, string.Empty, readOnly: false);
            _numeroFacturaProveedorTextBox.KeyDown += FormTextBox_KeyDown;
            AddLabel(grid, "Nº Fact. Proveedor :", 6, 0);
            AddControl(grid, _numeroFacturaProveedorTextBox, 6, 1, 2);
        }

        // The analytic field gets a delegate that re-reads the date box whenever it is called and
        // yields null if the text does not parse in the current culture.
        _fechaAnaliticaCampo = new Contabilidad.Views.CampoFechaAnalitica(
            () => DateTime.TryParse(_fechaTextBox.Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var laFechaDelCliente)
                ? laFechaDelCliente
                : null);

        // Only the placement depends on visibility; Aceptar reads Fecha and Meses from the field
        // in either case.
        if (_fechaAnaliticaCampo.IsVisible)
        {
            AddLabel(grid, Contabilidad.Views.CampoFechaAnalitica.Etiqueta, 7, 0);
            _fechaAnaliticaCampo.HorizontalAlignment = HorizontalAlignment.Left;
            AddControl(grid, _fechaAnaliticaCampo, 7, 1, 2);
        }

        var aceptarButton = new Button
        {
            Content = "✓",
            Width = 76,
            Height = 46,
            FontSize = 30,
            Foreground = Brushes.Green,
            Background = Brushes.LightGray
        };
        aceptarButton.Click += (_, _) => Aceptar();

        var cancelarButton = new Button
        {
            Content = "×",
            Width = 76,
            Height = 46,
            FontSize = 30,
            Foreground = Brushes.Red,
            Background = Brushes.LightGray
        };
        // Closing with null is the cancel result, the same as pressing Escape in a box.
        cancelarButton.Click += (_, _) => Close(null);

        _revisarVencimientosCheck = new CheckBox
        {
            Content = new TextBlock
            {
                Text = "Revisar vencimientos antes de generar recibos",
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 300
            },
            IsChecked = SolvaDor.Shared.Services.AppSession.RevisarVencimientosAlFacturar,
            Margin = new Thickness(12, 0, 12, 0)
        };
        // Each toggle is written straight to the session setting, so the choice persists even if
        // the dialog is then cancelled.
        _revisarVencimientosCheck.IsCheckedChanged += (_, _) =>
            SolvaDor.Shared.Services.AppSession.RevisarVencimientosAlFacturar =
                _revisarVencimientosCheck.IsChecked == true;

        var buttonsGroup = new GroupBox
        {
            Header = "Opciones :",
            Padding = new Thickness(14),
            Margin = new Thickness(12, 6, 12, 12),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 58,
                Children = { aceptarButton, cancelarButton }
            }
        };

        Content = new Border
        {
            Padding = new Thickness(8),
            Child = new StackPanel
            {
                Children =
                {
                    new Border
                    {
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(1),
                        Background = new SolidColorBrush(Color.Parse("#D4D0C8")),
                        Child = grid
                    },
                    _avisoTextBlock,
                    _revisarVencimientosCheck,
                    buttonsGroup
                }
            }
        };

        // Selecting the "*" on open lets the user type a number over it directly.
        Opened += (_, _) =>
        {
            _numeroFacturaTextBox.Focus();
            _numeroFacturaTextBox.SelectAll();
        };
    }

    /// <summary>
    /// Every box shares the same height, border and cream background; readOnly only sets
    /// IsReadOnly.
    /// </summary>
    private static TextBox CrearTextBox(double width, string text, bool readOnly)
    {
        return new TextBox
        {
            Width = width,
            Height = 26,
            Text = text,
            IsReadOnly = readOnly,
            Background = new SolidColorBrush(Color.Parse("#FFFFE8")),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4, 3)
        };
    }

    private static void AddLabel(Grid grid, string text, int row, int column)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2)
        };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, column);
        grid.Children.Add(label);
    }

    private static void AddControl(Grid grid, Control control, int row, int column, int columnSpan)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        Grid.SetColumnSpan(control, columnSpan);
        grid.Children.Add(control);
    }

    /// <summary>
    /// Wired to the number, date, section and supplier-number boxes. Marking the key handled stops
    /// further handling of Enter or Escape once the dialog acts.
    /// </summary>
    private void FormTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Aceptar();
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close(null);
        }
    }

    private void Aceptar()
    {
        // Clears any earlier message so only the result of this attempt is shown.
        _avisoTextBlock.Text = string.Empty;

        var seccion = string.IsNullOrWhiteSpace(_seccionTextBox.Text) ? "0" : _seccionTextBox.Text.Trim();
        // A null text is treated as "*", the suggested number.
        var textoNumero = _numeroFacturaTextBox.Text?.Trim() ?? "*";
        int numero;
        // For example, with suggested 15: "*" gives 15, "20" gives 20, and "0", "-3" or "abc" stop
        // here with the invalid-number message.
        if (textoNumero == "*")
        {
            numero = _numeroFacturaSugerido;
        }
        else if (!int.TryParse(textoNumero, NumberStyles.Integer, CultureInfo.InvariantCulture, out numero) || numero <= 0)
        {
            _avisoTextBlock.Text = "El número de factura no es válido.";
            return;
        }

        // Reached only through "*", when the suggested number is zero or less, so there was no
        // automatic number to use.
        if (numero <= 0)
        {
            _avisoTextBlock.Text = "No se ha podido calcular el número de factura automático.";
            return;
        }

        // Comprobar compares the typed number with the suggested one. HayQueDecirAlgo decides if
        // that state needs a warning, and only the first such attempt is stopped.
        var estado = SolvaDor.Shared.Datos.NumeroDeFactura.Comprobar(
            numero, _numeroFacturaSugerido, false);
        if (SolvaDor.Shared.Datos.NumeroDeFactura.HayQueDecirAlgo(estado) && !_avisoDelNumeroYaVisto)
        {
            _avisoDelNumeroYaVisto = true;
            _avisoTextBlock.Foreground = Brushes.DarkOrange;
            // DejaUnHueco gets the gap text, and any other state that needs a warning gets the
            // "behind" text. For example, suggested 15 and typed 18 shows the gap message, with
            // the skipped count taken from CuantosSeSaltan(18, 15). Returning keeps the window
            // open for a second Aceptar.
            _avisoTextBlock.Text = estado == SolvaDor.Shared.Datos.EstadoNumeroDeFactura.DejaUnHueco
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    SolvaDor.Shared.I18n.LanguageService.T(
                        "Factura.Numero.DejaUnHueco",
                        "El siguiente número era el {0} y has puesto el {1}: se saltan {2} número(s). No pasa nada con Hacienda (el número oficial lo pone el programa aparte), pero compruébalo. Vuelve a pulsar Aceptar para seguir."),
                    _numeroFacturaSugerido,
                    numero,
                    SolvaDor.Shared.Datos.NumeroDeFactura.CuantosSeSaltan(numero, _numeroFacturaSugerido))
                : string.Format(
                    CultureInfo.CurrentCulture,
                    SolvaDor.Shared.I18n.LanguageService.T(
                        "Factura.Numero.VaPorDetras",
                        "El siguiente número era el {0} y has puesto el {1}, que va por detrás. Si ese número ya está usado, no se podrá facturar. Vuelve a pulsar Aceptar para seguir."),
                    _numeroFacturaSugerido,
                    numero);
            return;
        }

        // En cliente la fecha de la cabecera es la de hoy.
        DateTime fechaFactura;
        // Customers ignore the box text and take LaDeHoy again here, so the saved date matches the
        // rule even though the box was filled at construction.
        if (!_esProveedor)
        {
            fechaFactura = SolvaDor.Shared.Documentos.FechaDeLaFacturaDeCliente.LaDeHoy();
        }
        else if (!DateTime.TryParse(_fechaTextBox.Text?.Trim() ?? string.Empty, CultureInfo.CurrentCulture, DateTimeStyles.None, out fechaFactura))
        {
            _avisoTextBlock.Text = "La fecha de factura no es válida.";
            return;
        }

        // The analytic values come from the field whether or not it was shown. The supplier
        // invoice number is empty for customers.
        Close(new NuevaFacturaRequest
        {
            CodCliente = _codCliente,
            NombreCliente = _nombreCliente,
            Seccion = seccion,
            NumeroFactura = numero,
            FechaFactura = fechaFactura,
            FechaAnalitica = _fechaAnaliticaCampo.Fecha,
            MesesAnalitica = _fechaAnaliticaCampo.Meses,
            NumeroFacturaProveedor = _numeroFacturaProveedorTextBox?.Text?.Trim() ?? string.Empty
        });
    }
}
