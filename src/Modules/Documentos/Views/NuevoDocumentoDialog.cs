/*
 * Shows a modal Avalonia dialog that collects the header of a new document (customer or supplier,
 * section, number and date) and returns it as a NuevoDocumentoRequest. The customer code is
 * resolved through AccessDocumentoRepository when the box loses focus, when Enter is pressed, or
 * when a row is picked in the lookup window, and the match is kept in _tercero. Aceptar cannot
 * finish without that match. Leaving the section box refreshes the next-number preview. In TPV
 * mode the customer is always the configured «Cliente varios» and cannot be edited.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.Context;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>
/// Accepting closes the window with the built request and also stores it in Resultado, while
/// cancelling closes it with null and leaves Resultado unset.
/// </summary>
public sealed class NuevoDocumentoDialog : Window
{
    private readonly DocumentoConfig _config;
    private readonly AccessDocumentoRepository _repository = new();
    /// <summary>En TPV el cliente es fijo (el de «Cliente varios» de la configuración), no se elige.</summary>
    private readonly bool _esTpv;
    private readonly TextBox _codigoTextBox;
    private readonly TextBox _nombreTextBox;
    private readonly TextBox _seccionTextBox;
    private readonly TextBox _siguienteTextBox;
    private readonly TextBox _numeroTextBox;
    private readonly TextBox _fechaTextBox;
    private readonly TextBlock _avisoTextBlock;
    private readonly string _codigoInicial;
    private readonly string _nombreInicial;
    /// <summary>
    /// Set only by AplicarTercero and cleared when a lookup by code finds nothing, so it holds the
    /// last customer that was resolved successfully.
    /// </summary>
    private DocumentoTerceroInfo? _tercero;
    public NuevoDocumentoRequest? Resultado { get; private set; }
    public NuevoDocumentoDialog(DocumentoConfig config)
        : this(config, string.Empty, string.Empty)
    {
    }
    public NuevoDocumentoDialog(DocumentoConfig config, string codigoInicial, string nombreInicial)
    {
        _config = config;
        // Null or padded arguments become trimmed strings, so the later IsNullOrWhiteSpace checks
        // treat null and blank the same way.
        _codigoInicial = codigoInicial?.Trim() ?? string.Empty;
        _nombreInicial = nombreInicial?.Trim() ?? string.Empty;
        _esTpv = config.EsTpv;
        if (_esTpv)
        {
            // En TPV el cliente de los tickets es siempre el de «Cliente varios» de la
            // configuración; no se elige. Si no está configurado, al aceptar se avisa.
            _codigoInicial = ViewModels.DocumentoViewModel.CodClienteTpvConfigurado;
            // The name is cleared because the Opened handler looks up the configured code and
            // fills in the real name.
            _nombreInicial = string.Empty;
        }
        // The title uses TextoTipoDocumento first, then TituloVentana, and uses "Documento" only
        // when both are null.
        Title = $"Nuevo {config.TextoTipoDocumento ?? config.TituloVentana ?? "Documento"}";
        Width = 430;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = new SolidColorBrush(Color.Parse("#D4D0C8"));
        _codigoTextBox = CrearTextBox(120);
        // Resolution runs on both focus loss and Enter, so a typed code is checked even if the
        // user never leaves the box.
        _codigoTextBox.LostFocus += (_, _) => ResolverTerceroPorCodigo();
        _codigoTextBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) ResolverTerceroPorCodigo(); };
        _nombreTextBox = CrearTextBox(220);
        _nombreTextBox.IsReadOnly = true;
        _seccionTextBox = CrearTextBox(60);
        // The section starts from the runtime default values and falls back to "0" when that
        // default is blank.
        _seccionTextBox.Text = string.IsNullOrWhiteSpace(SolvaDorRuntimeContext.ValoresDefecto.Seccion) ? "0" : SolvaDorRuntimeContext.ValoresDefecto.Seccion;
        _seccionTextBox.LostFocus += (_, _) => RefrescarSiguienteNumero();
        _siguienteTextBox = CrearTextBox(90);
        _siguienteTextBox.IsReadOnly = true;
        _numeroTextBox = CrearTextBox(120);
        // "*" means automatic numbering, and Aceptar treats an empty box the same way.
        _numeroTextBox.Text = "*";
        _fechaTextBox = CrearTextBox(120);
        // This format, with the current culture, is what Aceptar parses back and then writes out
        // again in the request.
        _fechaTextBox.Text = DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
        _avisoTextBlock = new TextBlock
        {
            Foreground = Brushes.DarkRed,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var buscarClienteButton = new Button
        {
            Content = "↗",
            Width = 28,
            Height = 24,
            Padding = new Thickness(0)
        };
        buscarClienteButton.Click += async (_, _) => await AbrirLookupTercerosAsync();
        if (_esTpv)
        {
            // Cliente fijo del TPV: no se elige/edita.
            _codigoTextBox.IsReadOnly = true;
            buscarClienteButton.IsVisible = false;
        }
        var aceptarButton = new Button
        {
            Content = "✓",
            Width = 80,
            Height = 38,
            FontSize = 22,
            Foreground = Brushes.Green
        };
        aceptarButton.Click += (_, _) => Aceptar();
        var cancelarButton = new Button
        {
            Content = "×",
            Width = 80,
            Height = 38,
            FontSize = 22,
            Foreground = Brushes.Red
        };
        cancelarButton.Click += (_, _) => Close(null);
        var root = new Border { Padding = new Thickness(14) };
        var stack = new StackPanel { Spacing = 8 };
        // Local helper that places the code box and the lookup button side by side and labels the
        // pair as a single row.
        static Control ClienteCodigoConLupa(TextBox codigoTb, Control busquedaBtn)
        {
            var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            inner.Children.Add(codigoTb);
            inner.Children.Add(busquedaBtn);
            return Fila("Cliente:", inner);
        }
        stack.Children.Add(ClienteCodigoConLupa(_codigoTextBox, buscarClienteButton));
        // The empty label keeps the read-only name aligned under the code box, in the second
        // column.
        stack.Children.Add(Fila(string.Empty, _nombreTextBox));
        stack.Children.Add(Fila("Sección:", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                _seccionTextBox,
                _siguienteTextBox
            }
        }));
        stack.Children.Add(Fila($"{_config.EtiquetaNumero}:", _numeroTextBox));
        stack.Children.Add(Fila("Fecha:", _fechaTextBox));
        stack.Children.Add(_avisoTextBlock);
        stack.Children.Add(new GroupBox
        {
            Header = "Opciones",
            Padding = new Thickness(10),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 28,
                Children =
                {
                    aceptarButton,
                    cancelarButton
                }
            }
        });
        root.Child = stack;
        Content = root;
        // Si ya vienen con cliente preseleccionado (caso TPV), se rellenan de inmediato.
        if (!string.IsNullOrWhiteSpace(_codigoInicial))
        {
            _codigoTextBox.Text = _codigoInicial;
            _nombreTextBox.Text = _nombreInicial;
        }
        // The next-number preview is loaded only once the window is open. When a customer code was
        // given up front, it is resolved and focus moves straight to the number box. Otherwise the
        // user starts on the code box.
        Opened += (_, _) =>
        {
            RefrescarSiguienteNumero();
            if (!string.IsNullOrWhiteSpace(_codigoInicial))
            {
                // Cliente ya conocido: resuelvo el tercero y enfoco el nº de documento.
                ResolverTerceroPorCodigo();
                _numeroTextBox.Focus();
                _numeroTextBox.SelectAll();
                return;
            }
            _codigoTextBox.Focus();
            _codigoTextBox.SelectAll();
        };
    }
    private static TextBox CrearTextBox(double width)
    {
        return new TextBox
        {
            Width = width,
            Height = 24,
            Background = new SolidColorBrush(Color.Parse("#FFFFE8")),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4, 2)
        };
    }
    /// <summary>
    /// Builds a two-column grid with a 90-pixel label column. The control is moved to column 1
    /// through Also, because the attached column property cannot be set inside the collection
    /// initializer.
    /// </summary>
    private static Control Fila(string etiqueta, Control control)
    {
        control.HorizontalAlignment = HorizontalAlignment.Left;
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("90,*"),
            Children =
            {
                new TextBlock
                {
                    Text = etiqueta,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                },
                control
            }
        }.Also(grid => Grid.SetColumn(control, 1));
    }
    /// <summary>
    /// Loads the full list of customers and suppliers for this configuration and shows it modally.
    /// A null result means the user cancelled, and the current selection stays as it was.
    /// </summary>
    private async Task AbrirLookupTercerosAsync()
    {
        var ventana = new ClienteDocumentoLookupWindow(_repository.ObtenerTercerosDocumento(_config), "Seleccionar cliente/proveedor");
        var tercero = await ventana.ShowDialog<DocumentoTerceroInfo?>(this);
        if (tercero is not null)
        {
            AplicarTercero(tercero);
        }
    }
    private void ResolverTerceroPorCodigo()
    {
        var codigo = _codigoTextBox.Text?.Trim() ?? string.Empty;
        // An empty code returns early without touching _tercero or the warning text.
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return;
        }
        var tercero = _repository.ObtenerTerceroDocumento(_config, codigo);
        if (tercero is null)
        {
            // An unknown code clears both the name and _tercero, so Aceptar will reject the dialog
            // until a valid code is entered.
            _avisoTextBlock.Text = "No se ha encontrado el cliente/proveedor indicado.";
            _nombreTextBox.Text = string.Empty;
            _tercero = null;
            return;
        }
        AplicarTercero(tercero);
    }
    /// <summary>
    /// Every successful path goes through here. It writes back the code as the repository returned
    /// it and clears any earlier warning.
    /// </summary>
    private void AplicarTercero(DocumentoTerceroInfo tercero)
    {
        _tercero = tercero;
        _codigoTextBox.Text = tercero.Codigo;
        _nombreTextBox.Text = tercero.Nombre;
        _avisoTextBlock.Text = string.Empty;
    }
    private void RefrescarSiguienteNumero()
    {
        var seccion = _seccionTextBox.Text?.Trim() ?? "0";
        var siguiente = _repository.ObtenerSiguienteNumeroDocumento(_config, seccion);
        // The preview shows only a positive number. A result of zero or less leaves the box empty.
        _siguienteTextBox.Text = siguiente > 0
            ? siguiente.ToString(CultureInfo.InvariantCulture)
            : string.Empty;
    }
    /// <summary>
    /// Validates in a fixed order and stops at the first failure, writing its message to the
    /// warning block: customer, section, number, free-number check, then date. The request is built
    /// only when every check passes.
    /// </summary>
    private void Aceptar()
    {
        if (_esTpv)
        {
            // Cliente fijo del TPV: se impone siempre el configurado.
            _codigoTextBox.Text = ViewModels.DocumentoViewModel.CodClienteTpvConfigurado;
        }
        ResolverTerceroPorCodigo();
        if (_esTpv && _tercero is null)
        {
            var codTpv = ViewModels.DocumentoViewModel.CodClienteTpvConfigurado;
            // Separates two cases: no TPV customer configured at all, and a configured code that
            // is missing from the customers table.
            _avisoTextBlock.Text = string.IsNullOrWhiteSpace(codTpv)
                ? LanguageService.T("Tpv.Nuevo.SinClienteTpv", "No hay cliente del TPV configurado. Ponlo en Tablas → Valores Por Defecto → Configuraciones, en «Cliente varios».")
                : string.Format(LanguageService.T("Tpv.Nuevo.ClienteTpvNoExiste", "El cliente del TPV configurado ({0}) no existe en la tabla de Clientes. Créalo, o cambia el código en Tablas → Valores Por Defecto → Configuraciones."), codTpv);
            return;
        }
        if (_tercero is null)
        {
            _avisoTextBlock.Text = "Debes indicar un cliente/proveedor válido.";
            return;
        }
        // Unlike the preview, a blank section here becomes "0" rather than an empty string.
        var seccion = string.IsNullOrWhiteSpace(_seccionTextBox.Text) ? "0" : _seccionTextBox.Text.Trim();
        var numeroTexto = _numeroTextBox.Text?.Trim() ?? "*";
        // For example, "" or "*" gives an automatic number taken from the repository. "125" parses
        // to 125. "12a" fails to parse, becomes 0 and is rejected by the check below.
        var usarAutomatico = string.IsNullOrWhiteSpace(numeroTexto) || numeroTexto == "*";
        var numero = usarAutomatico
            ? _repository.ObtenerSiguienteNumeroDocumento(_config, seccion)
            : (int.TryParse(numeroTexto, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedNumero) ? parsedNumero : 0);
        if (numero <= 0)
        {
            _avisoTextBlock.Text = "El número de documento no es válido.";
            return;
        }
        // Only a manually typed number is checked for being free for this section and customer.
        // The warning suggests the next automatic number.
        if (!usarAutomatico && !_repository.EstaLibreElNumero(_config, seccion, numero, _tercero.Codigo))
        {
            _avisoTextBlock.Text = NuevoDocumentoWindow.TextoNumeroUsado(numero, _repository.ObtenerSiguienteNumeroDocumento(_config, seccion));
            return;
        }
        // Parsing uses the current culture. The date is then stored reformatted as dd/MM/yyyy, so
        // a single-digit day or month the user typed is padded to two digits.
        if (!DateTime.TryParse(_fechaTextBox.Text?.Trim() ?? string.Empty, CultureInfo.CurrentCulture, DateTimeStyles.None, out var fecha))
        {
            _avisoTextBlock.Text = "La fecha no es válida.";
            return;
        }
        Resultado = new NuevoDocumentoRequest
        {
            CodTercero = _tercero.Codigo,
            NombreTercero = _tercero.Nombre,
            Seccion = seccion,
            NumeroDocumento = numero,
            UsarNumeroAutomatico = usarAutomatico,
            Fecha = fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture),
            Tercero = _tercero
        };
        Close(Resultado);
    }
}
internal static class AvaloniaGridExtensions
{
    /// <summary>
    /// Runs the action on the value and returns the same value, so a side effect can be chained
    /// after an object initializer expression.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
/// <summary>
/// Init-only carrier for a new client document. Its section defaults to "0", matching the dialog's
/// fallback, and unlike NuevoDocumentoRequest it holds the date as a DateTime.
/// </summary>
public sealed class NuevoDocumentoClienteRequest
{
    public string CodCliente { get; init; } = string.Empty;
    public string NombreCliente { get; init; } = string.Empty;
    public string Seccion { get; init; } = "0";
    public int Numero { get; init; }
    public DateTime Fecha { get; init; }
}
