/*
 * Builds a dialog where the user sets up a listing before it runs: a printer, value ranges for the
 * listing's user conditions, one ordering and a draft flag. The constructor reads the listing
 * definition by reflection into filter and ordering descriptors, builds one row of two text boxes
 * per filter, and pre-fills rows from values chosen in the calling window. The printer list is
 * filled at once from the last known list and refreshed in the background. After the dialog
 * closes, the caller reads OutputMode and calls BuildParameters, which packs the entered filters,
 * the chosen ordering, the printer and the flags into a dictionary. The static getters expose the
 * private keys that dictionary uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using SolvaDor.Shared.Interfaz;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Impresos.Models;

namespace SolvaDor.Modules.Impresos.Views;

public sealed class ConfiguracionListadoWindow : Window
{
    /// <summary>
    /// The key constants name the entries BuildParameters writes, so the code that consumes the
    /// dictionary must look them up by the same strings.
    /// </summary>
    private const string FiltersParameterKey = "__ListadoFiltros";
    private const string OrderParameterKey = "__ListadoOrden";
    private const string OutputParameterKey = "__ListadoSalida";
    private const string PrinterParameterKey = "__ListadoImpresora";
    public const string SalidaImpresora = "Impresora";
    public const string SalidaVisor = "Visor";
    /// <summary>
    /// Filled only by BuildConditionsBox, one row per user filter in definition order, and read
    /// back by BuildParameters.
    /// </summary>
    private readonly List<FilterRow> _filterRows = new();
    private readonly ComboBox _ordersCombo;
    private readonly ComboBox _printerCombo;
    private readonly CheckBox _draftCheck;
    /// <summary>
    /// Kept index-aligned with the printer combo: slot 0 is an empty string standing for the system
    /// default, which the combo shows as a localized label, and slot N holds the real name shown at
    /// combo index N.
    /// </summary>
    private readonly List<string> _impresoras = new();
    private readonly IReadOnlyDictionary<string, string>? _valoresConocidos;

    private static readonly string[] CamposCodigoCliente = { "CodCliente", "Cliente", "Codigo", "CodigoCliente" };
    private static readonly string[] CamposNombreCliente = { "Nombre", "NombreCliente", "RazonSocial", "NombreFiscal" };

    /// <summary>
    /// Stays "Pantalla" unless a Visor or Imprimir button runs Accept; Cancel closes without
    /// touching it.
    /// </summary>
    public string OutputMode { get; private set; } = "Pantalla";

    /// <summary>Si el listado se saca con cabecera. Queda marcado, como viene siempre.</summary>
    public bool ConCabecera { get; set; } = true;

    /// <summary>Si se usa el diseño. Desmarcado sale solo el listado, en fuente de impresora.</summary>
    public bool ConDiseno { get; set; } = true;

    /// <summary>
    /// Looks up a localized text by key and falls back to the given default.
    /// </summary>
    private static string T(string clave, string porDefecto) => SolvaDor.Shared.I18n.LanguageService.T(clave, porDefecto);

    /// <param name="valoresConocidos">
    /// Valores ya elegidos en la ventana desde la que sale el listado —la cuenta, la fecha en la
    /// que se comprueba el disponible, las del filtro previo—. Si el filtro del listado coincide
    /// con alguno, llega ya relleno: es el mismo dato que se eligió fuera, no hay por qué volver
    /// a escribirlo. Se usa de sugerencia, sin cerrar nada.
    /// </param>
    public ConfiguracionListadoWindow(object definition, string listadoPath,
                                      IReadOnlyDictionary<string, string>? valoresConocidos = null)
    {
        _valoresConocidos = valoresConocidos;

        Title = SolvaDor.Shared.I18n.LanguageService.T("Impresos.Titulo.ConfiguracionListado",
                                    "Configuración Listados");
        Width = 560;
        Height = 390;
        MinWidth = 520;
        MinHeight = 340;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(239, 242, 247));

        // Both lists are extracted before any control is built, because BuildConditionsBox and the
        // orders combo need them.
        IReadOnlyList<ListadoFiltroAplicado> filters = ExtractUserFilters(definition);
        IReadOnlyList<ListadoOrdenAplicada> orders = ExtractOrders(definition);

        // The combo must exist before PonerImpresoras runs, since that method reads its selection
        // and sets its items.
        _printerCombo = new ComboBox { MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Stretch };
        PonerImpresoras(SolvaDor.Shared.Services.ImpresorasDelSistema.UltimaConocida);
        // Se piden en segundo plano: no tiene por qué pararse aquí la ventana.
        // Cuando llegan, se rellena el desplegable.
        _ = RellenarImpresorasAsync();

        // When the definition has no orderings, a single entry with no Field is shown;
        // BuildParameters then writes no order key, because that entry fails its Field check.
        _ordersCombo = new ComboBox
        {
            MinWidth = 210,
            ItemsSource = orders.Count > 0
                ? orders
                : new[] { new ListadoOrdenAplicada { Description = "Sin ordenación" } },
            SelectedIndex = 0
        };

        _draftCheck = new CheckBox
        {
            Content = T("Impresos.Config.ModoBorrador", "Modo Borrador"),
            Margin = new Thickness(0, 8, 0, 0)
        };
        ToolTip.SetTip(_draftCheck, T("Impresos.Config.ModoBorradorAyuda",
            "Sin imágenes y con los recuadros sin rellenar: sale antes y gasta menos tinta. Vale para la pantalla, el PDF y el papel."));

        var grid = new Grid { Margin = new Thickness(12) };
        // Two columns: the group boxes stretch on the left while the buttons keep a fixed-width
        // column on the right.
        grid.ColumnDefinitions = new ColumnDefinitions("*,118");
        grid.RowDefinitions = new RowDefinitions("Auto,*,Auto");

        var left = new StackPanel { Spacing = 8 };
        left.Children.Add(BuildPrinterBox());
        left.Children.Add(BuildConditionsBox(filters));
        left.Children.Add(BuildOrdersBox());
        Grid.SetColumn(left, 0);
        Grid.SetRow(left, 0);
        Grid.SetRowSpan(left, 3);

        var buttons = new StackPanel { Spacing = 8, Margin = new Thickness(14, 34, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        buttons.Children.Add(MakeActionButton(T("Impresos.Config.Visor", SalidaVisor), () => Accept(SalidaVisor)));
        var buttonPrint = MakeActionButton(T("Impresos.Config.Imprimir", "Imprimir"), () => Accept(SalidaImpresora));
        ToolTip.SetTip(buttonPrint, T("Impresos.Config.ImprimirAyuda",
            "Manda el listado a la impresora elegida, sin abrir el visor. Si no sale, se abre el visor para imprimirlo desde allí."));
        buttons.Children.Add(buttonPrint);
        buttons.Children.Add(MakeActionButton(T("Impresos.Config.Cancelar", "Cancelar"), () => Close(false)));
        buttons.Children.Add(_draftCheck);
        Grid.SetColumn(buttons, 1);
        Grid.SetRow(buttons, 0);
        Grid.SetRowSpan(buttons, 3);

        grid.Children.Add(left);
        grid.Children.Add(buttons);
        Content = grid;
    }

    /// <summary>
    /// Reads the current control state, so it is meant to be called after the dialog has closed
    /// with true.
    /// </summary>
    public Dictionary<string, object?> BuildParameters()
    {
        // Each row becomes a copy of its filter descriptor carrying the typed From and To texts;
        // null texts become empty strings, and only rows whose HasValue is true are kept.
        var filters = _filterRows
            .Select(r => new ListadoFiltroAplicado
            {
                GroupName = r.Filter.GroupName,
                Field = r.Filter.Field,
                Label = r.Filter.Label,
                DataType = r.Filter.DataType,
                FromValue = r.From.Text ?? string.Empty,
                ToValue = r.To.Text ?? string.Empty
            })
            .Where(f => f.HasValue)
            .ToList();

        // Case-insensitive keys let the consumer look up entries in any casing.
        var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            [FiltersParameterKey] = filters,
            [OutputParameterKey] = OutputMode,
            [PrinterParameterKey] = ImpresoraElegida,
            ["__ListadoModoBorrador"] = _draftCheck.IsChecked == true,
            ["__ListadoCabecera"] = ConCabecera,
            ["__ListadoDiseno"] = ConDiseno
        };

        // The order key is present only when a real ordering with a non-blank Field is selected,
        // so consumers must handle its absence.
        if (_ordersCombo.SelectedItem is ListadoOrdenAplicada selectedOrder &&
            !string.IsNullOrWhiteSpace(selectedOrder.Field))
        {
            parameters[OrderParameterKey] = selectedOrder;
        }

        return parameters;
    }

    /// <summary>
    /// Rellena el desplegable con las impresoras dadas, manteniendo la elegida si sigue en la lista.
    /// </summary>
    private void PonerImpresoras(IReadOnlyList<string> nombres)
    {
        // The previous choice is read before the list is cleared, because ImpresoraElegida indexes
        // into _impresoras; index 0 means the default and is kept as an empty string.
        string elegida = _printerCombo.SelectedIndex > 0 ? ImpresoraElegida : string.Empty;

        _impresoras.Clear();
        _impresoras.Add(string.Empty);
        // Blank names are dropped. Example: names ["A", " ", "B"] give _impresoras ["", "A", "B"]
        // and combo items [default label, "A", "B"].
        _impresoras.AddRange(nombres.Where(n => !string.IsNullOrWhiteSpace(n)));

        var lista = new List<string> { T("Impresos.Config.ImpresoraPredeterminada", "La predeterminada del sistema") };
        lista.AddRange(_impresoras.Skip(1));
        _printerCombo.ItemsSource = lista;

        // Searches for the earlier choice by name, ignoring case and skipping slot 0. If "B" was
        // selected and is still present it stays selected at its new index; if it is gone, or the
        // default was selected, the result is -1 and selection falls back to 0.
        int i = _impresoras.FindIndex(n => n.Length > 0 && string.Equals(n, elegida, StringComparison.OrdinalIgnoreCase));
        _printerCombo.SelectedIndex = i > 0 ? i : 0;
    }

    /// <summary>Pide las impresoras instaladas y, si son distintas de las que había, actualiza el
    /// desplegable. Los errores salen por catch sin molestar: la ventana no tiene que romperse por eso.</summary>
    private async Task RellenarImpresorasAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the combo is updated from
            // the same thread that created it.
            var nuevas = await SolvaDor.Shared.Services.ImpresorasDelSistema.ObtenerAsync().ConfigureAwait(true);
            // An unchanged list skips the rebuild, so the user's current selection is not reset
            // for nothing.
            if (nuevas.SequenceEqual(_impresoras.Skip(1), StringComparer.OrdinalIgnoreCase)) return;
            PonerImpresoras(nuevas);
        }
        catch { }
    }

    /// <summary>
    /// Returns an empty string for the default entry or any index outside _impresoras; otherwise
    /// the name at the same index as the combo.
    /// </summary>
    public string ImpresoraElegida =>
        _printerCombo.SelectedIndex <= 0 || _printerCombo.SelectedIndex >= _impresoras.Count
            ? string.Empty
            : _impresoras[_printerCombo.SelectedIndex];

    public static string GetFiltersParameterKey() => FiltersParameterKey;

    public static string GetOrderParameterKey() => OrderParameterKey;

    public static string GetOutputParameterKey() => OutputParameterKey;

    private Control BuildPrinterBox()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 0) };
        grid.Children.Add(new TextBlock { Text = T("Impresos.Config.Impresora", SalidaImpresora), Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(_printerCombo, 1);
        grid.Children.Add(_printerCombo);
        ToolTip.SetTip(_printerCombo, T("Impresos.Config.ImpresoraAyuda",
            "La impresora a la que va el botón «Imprimir» y la «Impresión directa» del visor."));
        // The box title and the label beside the combo both use the same localized text.
        return MakeGroupBox(T("Impresos.Config.Impresora", SalidaImpresora), grid);
    }

    private Control BuildConditionsBox(IReadOnlyList<ListadoFiltroAplicado> filters)
    {
        var content = new StackPanel { Spacing = 6, Margin = new Thickness(2) };

        if (filters.Count == 0)
        {
            content.Children.Add(new TextBlock
            {
                Text = "Este listado no define condiciones de usuario.",
                Foreground = Brushes.DimGray
            });
        }
        else
        {
            // Each filter gets a row that is registered, added to the panel, and then pre-filled
            // from the known values.
            foreach (ListadoFiltroAplicado filter in filters)
            {
                var row = new FilterRow(filter);
                _filterRows.Add(row);
                content.Children.Add(row.Build());
                AplicarValorConocido(row);
            }
        }

        return MakeGroupBox("Condiciones", content);
    }

    /// <summary>
    /// Pone en el filtro el valor ya elegido de fuera, si es del mismo tipo. El listado del cliente
    /// debe salir con la cuenta que estaba en pantalla: volver a escribirla solo es hueco para
    /// equivocarse o elegir otra cuenta sin querer.
    /// </summary>
    private void AplicarValorConocido(FilterRow row)
    {
        // Without known values every row is left blank.
        if (_valoresConocidos == null || _valoresConocidos.Count == 0) return;

        string campo = row.Filter.Field;
        string? valor = null;

        // Client-code style fields all look up the "CodCliente" key and client-name style fields
        // look up "Nombre"; any other field looks up its own name. Example: a filter on
        // "RazonSocial" is filled from the value stored under "Nombre".
        if (CamposCodigoCliente.Any(c => string.Equals(c, campo, StringComparison.OrdinalIgnoreCase)))
            valor = BuscarValorConocido("CodCliente");
        else if (CamposNombreCliente.Any(c => string.Equals(c, campo, StringComparison.OrdinalIgnoreCase)))
            valor = BuscarValorConocido("Nombre");
        else
            valor = BuscarValorConocido(campo);

        // The same value goes into both boxes, so the filter becomes a range of one value, and the
        // user can still edit either box.
        if (!string.IsNullOrWhiteSpace(valor))
        {
            row.From.Text = valor;
            row.To.Text = valor;
        }
    }

    private string? BuscarValorConocido(string clave)
    {
        if (_valoresConocidos == null) return null;
        // A present but blank value counts as missing, so it never overwrites an empty box.
        return _valoresConocidos.TryGetValue(clave, out string? v) && !string.IsNullOrWhiteSpace(v)
            ? v
            : null;
    }

    private Control BuildOrdersBox()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        grid.Children.Add(new TextBlock { Text = "COS", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
        Grid.SetColumn(_ordersCombo, 1);
        grid.Children.Add(_ordersCombo);
        return MakeGroupBox("Ordenaciones", grid);
    }

    private sealed class FilterRow
    {
        /// <summary>
        /// The descriptor and its two text boxes live together so BuildParameters can read the
        /// typed text back beside the filter's field data.
        /// </summary>
        public FilterRow(ListadoFiltroAplicado filter) { Filter = filter; }

        public ListadoFiltroAplicado Filter { get; }
        public TextBox From { get; } = new TextBox { MinWidth = 92 };
        public TextBox To { get; } = new TextBox { MinWidth = 92 };

        public Control Build()
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("95,*,*") };

            var label = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(Filter.Label) ? Filter.Field : Filter.Label,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            grid.Children.Add(label);

            // En los campos de fecha se pide la fecha con su separador dd/mm/aaaa: si no, el hueco sale
            // en blanco y no se sabe qué hay que escribir.
            if (EsCampoFecha(Filter.Field) || EsCampoFecha(Filter.Label))
            {
                From.PlaceholderText = "dd/mm/aaaa";
                To.PlaceholderText = "dd/mm/aaaa";
            }

            // Si el campo es una cuenta, en sus dos huecos del filtro también funcionan los mismos
            // atajos que en el cuadro de cuenta de la pantalla.
            if (ReglasCamposDeCuenta.EsCampoDeCuenta(Filter.Field))
            {
                SolvaDor.Shared.Controls.AtajoDeCuenta.SetActivo(From, true);
                SolvaDor.Shared.Controls.AtajoDeCuenta.SetActivo(To, true);
            }

            // Column 0 is a fixed width for the label; From and To share the rest equally.
            Grid.SetColumn(From, 1);
            From.Margin = new Thickness(0, 0, 8, 0);
            grid.Children.Add(From);
            Grid.SetColumn(To, 2);
            grid.Children.Add(To);
            return grid;
        }

        private static bool EsCampoFecha(string? texto) =>
            !string.IsNullOrWhiteSpace(texto)
            && texto.Contains("Fecha", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wraps content in a bordered panel under a bold title; used for all three sections.
    /// </summary>
    private static Border MakeGroupBox(string title, Control child)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)) });
        panel.Children.Add(child);
        return new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            Child = panel
        };
    }

    private static Button MakeActionButton(string text, Action action)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 92,
            MinHeight = 30
        };
        // Each click just runs the given action, so the buttons only differ in what they pass.
        button.Click += (_, _) => action();
        return button;
    }

    private void Accept(string mode)
    {
        // OutputMode is set before Close so that whoever shows the dialog already sees the chosen
        // mode once the true result comes back.
        OutputMode = mode;
        Close(true);
    }

    private static IReadOnlyList<ListadoFiltroAplicado> ExtractUserFilters(object definition)
    {
        var filters = new List<ListadoFiltroAplicado>();
        // Walks Groups and then each group's Conditions. Groups or lists that are missing or not
        // enumerable contribute nothing.
        foreach (object group in GetList(GetProp(definition, "Groups")))
        {
            string? groupName = GetString(group, "Name");
            foreach (object condition in GetList(GetProp(group, "Conditions")))
            {
                int type = GetInt(condition, "Type");
                // Only conditions of Type 0 become user filters. A condition with no readable Type
                // also yields 0 through GetInt and is kept.
                if (type != 0) continue;
                string field = GetString(condition, "Field");
                // Conditions without a field name are skipped, since a filter row needs a field.
                if (string.IsNullOrWhiteSpace(field)) continue;
                filters.Add(new ListadoFiltroAplicado
                {
                    GroupName = groupName,
                    Field = field,
                    Label = GetString(condition, "Label"),
                    DataType = GetInt(condition, "DataType")
                });
            }
        }
        return filters;
    }

    private static IReadOnlyList<ListadoOrdenAplicada> ExtractOrders(object definition)
    {
        var orders = new List<ListadoOrdenAplicada>();
        foreach (object group in GetList(GetProp(definition, "Groups")))
        {
            string? groupName = GetString(group, "Name");
            foreach (object order in GetList(GetProp(group, "Orders")))
            {
                // The field comes from OrderBy; orderings without it are skipped, just as
                // conditions without Field are.
                string field = GetString(order, "OrderBy");
                if (string.IsNullOrWhiteSpace(field)) continue;
                orders.Add(new ListadoOrdenAplicada
                {
                    GroupName = groupName,
                    Field = field,
                    Description = GetString(order, "Description"),
                    Mode = GetInt(order, "Mode")
                });
            }
        }
        return orders;
    }

    // La definición se lee por reflexión para no depender de su tipo concreto.
    private static object? GetProp(object? obj, string propertyName)
    {
        if (obj == null) return null;
        // Finds a public instance property by name; a null object or a missing property gives
        // null.
        var prop = obj.GetType().GetProperty(propertyName);
        return prop?.GetValue(obj);
    }

    private static string GetString(object? obj, string propertyName)
    {
        var value = GetProp(obj, propertyName);
        // A missing property or a null value gives an empty string, never null.
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    private static int GetInt(object? obj, string propertyName)
    {
        var value = GetProp(obj, propertyName);
        // Missing values, and values that fail to convert (for example the text "abc"), both give
        // 0, so callers cannot tell them apart from a real 0.
        if (value == null) return 0;
        try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
        catch { return 0; }
    }

    private static IEnumerable<object> GetList(object? value)
    {
        // Anything that is not enumerable yields nothing, and null items are skipped, so the loops
        // above never see nulls.
        if (value is IEnumerable items)
        {
            foreach (object? item in items)
                if (item != null) yield return item;
        }
    }

}
