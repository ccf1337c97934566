/*
 * Shows a pick-list window for one table and returns the row the user picks. It builds its
 * controls in the constructor and loads the rows only after the window opens. The rows come from a
 * repository type found by reflection, and each becomes a code and description row in a read-only
 * grid. Typing in the box only moves the selection to the first match; it never hides rows.
 * Accepting closes the window with a LookupResult, and cancelling closes it with null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace SolvaDor.Modules.Clientes.Views;

public class TarifaLookupWindow : Window
{
    /// <summary>
    /// The value handed to Close when the user accepts; Cancel passes null instead.
    /// </summary>
    public sealed class LookupResult
    {
        public string Code { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// Grid row model; Codigo and Descripcion are the bound columns and Original keeps the source
    /// row object.
    /// </summary>
    private sealed class LookupItem
    {
        public object? Original { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
    }

    private readonly string _tableName;
    private readonly string _keyField;
    private readonly string[] _descriptionFields;

    private DataGrid _grid;
    private TextBox _txtFiltro;
    private TextBlock _info;

    private readonly ObservableCollection<LookupItem> _items = new();

    public TarifaLookupWindow(string tableName, string keyField, params string[] descriptionFields)
    {
        _tableName = tableName;
        _keyField = keyField;
        // An explicit null becomes an empty array, so the loading loop then relies only on the
        // built-in fallback field names.
        _descriptionFields = descriptionFields ?? Array.Empty<string>();

        Title = "Buscar " + _tableName;
        Width = 760;
        Height = 540;

        BuildUi();
        // Loading is posted from Opened at Background priority, so the window can appear before
        // the rows are fetched and added.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(CargarDatos, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void BuildUi()
    {
        var root = new DockPanel { Margin = new Thickness(8) };
        Content = root;

        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };

        _txtFiltro = new TextBox
        {
            Width = 360,
            PlaceholderText = "Buscar..."
        };
        // Every key release reruns the search against the current text.
        _txtFiltro.KeyUp += (_, _) => AplicarFiltro();

        var btnOk = new Button { Content = "Aceptar", MinWidth = 90 };
        var btnCancelar = new Button { Content = "Cancelar", MinWidth = 90 };

        btnOk.Click += (_, _) => Aceptar();
        btnCancelar.Click += (_, _) => Close(null);

        _info = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.DarkBlue
        };

        top.Children.Add(_txtFiltro);
        top.Children.Add(btnOk);
        top.Children.Add(btnCancelar);
        top.Children.Add(_info);

        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = _items,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.All,
            SelectionMode = DataGridSelectionMode.Single
        };

        // The key column's header is the raw key field name passed by the caller.
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = _keyField,
            Binding = new Avalonia.Data.Binding("Codigo"),
            Width = new DataGridLength(160)
        });

        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Descripción",
            Binding = new Avalonia.Data.Binding("Descripcion"),
            Width = new DataGridLength(520)
        });

        // Double-tap and Enter both accept whatever row is currently selected.
        _grid.DoubleTapped += (_, _) => Aceptar();
        _grid.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                Aceptar();
            }
        };

        root.Children.Add(_grid);
    }

    private void CargarDatos()
    {
        _items.Clear();

        try
        {
            // Type.GetType with a name that is not assembly-qualified only searches the calling
            // assembly and the core library, so every loaded assembly is scanned as a fallback.
            var lookupType =
                Type.GetType("SolvaDor.Shared.Repositories.GenericAccessLookupRepository") ??
                AppDomain.CurrentDomain
                    .GetAssemblies()
                    .Select(a => a.GetType("SolvaDor.Shared.Repositories.GenericAccessLookupRepository"))
                    .FirstOrDefault(t => t is not null);

            // If the type is not found, repo, method and result all stay null, so the grid stays
            // empty and the label reads "Registros: 0" rather than the error text.
            var repo = lookupType is null ? null : Activator.CreateInstance(lookupType);

            // Takes the first public ObtenerRegistros with exactly one parameter and calls it with
            // the table name.
            var method = lookupType?.GetMethods()
                .FirstOrDefault(m => m.Name == "ObtenerRegistros" && m.GetParameters().Length == 1);

            var result = method?.Invoke(repo, new object[] { _tableName });

            if (result is IEnumerable enumerable)
            {
                foreach (var row in enumerable)
                {
                    var codigo = GetRowValue(row, _keyField);
                    var descripcion = string.Empty;

                    // The caller's fields are tried first, then the fixed names, and the first
                    // non-blank value wins. For example, with fields ["Detalle"], a blank Detalle
                    // and Nombre "Acme", the description is "Acme".
                    foreach (var campo in _descriptionFields.Concat(new[] { "Descripcion", "Descripción", "Nombre", "RazonSocial", "Ciudad" }))
                    {
                        descripcion = GetRowValue(row, campo);
                        if (!string.IsNullOrWhiteSpace(descripcion))
                        {
                            break;
                        }
                    }

                    // Rows whose key value is blank or missing are dropped.
                    if (!string.IsNullOrWhiteSpace(codigo))
                    {
                        _items.Add(new LookupItem
                        {
                            Codigo = codigo,
                            Descripcion = descripcion,
                            Original = row
                        });
                    }
                }
            }

            _info.Text = $"Registros: {_items.Count}";
            // Preselecting the first row lets Enter or Aceptar work at once.
            _grid.SelectedIndex = _items.Count > 0 ? 0 : -1;
        }
        catch (Exception)
        {
            // Any exception from reflection or the repository lands here, and rows already added
            // stay in the grid.
            _info.Text = "No se pudo abrir lookup";
        }
    }

    private void AplicarFiltro()
    {
        // An empty filter matches every item, so clearing the box selects the first row again.
        var filtro = _txtFiltro.Text?.Trim() ?? string.Empty;

        foreach (var item in _items)
        {
            if (item.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                item.Descripcion.Contains(filtro, StringComparison.OrdinalIgnoreCase))
            {
                _grid.SelectedItem = item;
                return;
            }
        }
    }

    private void Aceptar()
    {
        // With no selection, accepting does nothing and the window stays open.
        if (_grid.SelectedItem is not LookupItem item)
        {
            return;
        }

        Close(new LookupResult
        {
            Code = item.Codigo,
            Description = item.Descripcion
        });
    }

    /// <summary>
    /// First tries a public GetString(string) method on the row. If that is absent, throws or gives
    /// a blank value, it looks for a public or non-public instance property matching the name
    /// case-insensitively. Every failure ends in an empty string.
    /// </summary>
    private static string GetRowValue(object? row, string fieldName)
    {
        if (row is null || string.IsNullOrWhiteSpace(fieldName))
        {
            return string.Empty;
        }

        try
        {
            var method = row.GetType().GetMethod("GetString", new[] { typeof(string) });

            if (method is not null)
            {
                var value = method.Invoke(row, new object[] { fieldName });
                if (value is not null && !string.IsNullOrWhiteSpace(value.ToString()))
                {
                    return value.ToString()!.Trim();
                }
            }
        }
        catch
        {
        }

        try
        {
            var prop = row.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(p => p.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));

            return prop?.GetValue(row)?.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
        }

        return string.Empty;
    }
}
