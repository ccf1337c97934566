/*
 * Shows a picker window that lists articles from the company database and returns the one the user
 * picks as the dialog result. Each load opens a new connection and looks for one of several
 * candidate table and column names. It then runs a SELECT capped at 200 rows, with optional LIKE
 * filters on code and description, and fills the observable collection bound to the grid. Typing
 * restarts a timer, and when it fires, or on Enter, a reload happens only if the text differs from
 * the last loaded filter. Choosing by button or double tap closes the window with the selected
 * row, or with null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Documentos.Views;

public partial class ArticulosLineaLookupWindow : Window
{
    /// <summary>
    /// Debounce delay in milliseconds: a reload waits until the user has stopped typing for this
    /// long.
    /// </summary>
    private const int MilisegundosDeFreno = 600;
    /// <summary>
    /// Every table and column name goes through DbEngineHelper.Comillas before it is put into the
    /// SQL text.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// Created on the first keystroke and then reused; it is null until then, which is why the Stop
    /// calls use the null-conditional operator.
    /// </summary>
    private DispatcherTimer? _temporizadorDelFiltro;
    private readonly ObservableCollection<ArticuloLineaLookupItem> _articulos = new();
    /// <summary>
    /// Compared by CargarYApuntar with an ordinal, untrimmed comparison, so "ab " and "ab" count as
    /// different filters and both trigger a query.
    /// </summary>
    private string _ultimoFiltroCargado = "";

    public ArticuloLineaLookupItem? ArticuloSeleccionado { get; private set; }

    public ArticulosLineaLookupWindow()
    {
        InitializeComponent();
        ArticulosGrid.ItemsSource = _articulos;
        CargarArticulos(string.Empty);
    }

    public ArticulosLineaLookupWindow(string? codigoActual)
    {
        InitializeComponent();
        ArticulosGrid.ItemsSource = _articulos;
        FiltroTextBox.Text = codigoActual ?? string.Empty;
        // Recording the initial text stops the first timer tick or Enter from reloading the same
        // filter a second time.
        _ultimoFiltroCargado = FiltroTextBox.Text;
        CargarArticulos(FiltroTextBox.Text);
    }

    private void Buscar_Click(object? sender, RoutedEventArgs e)
    {
        _temporizadorDelFiltro?.Stop();
        // Search always reloads, even for unchanged text, and records the filter so a pending tick
        // does not repeat the query.
        _ultimoFiltroCargado = FiltroTextBox.Text ?? string.Empty;
        CargarArticulos(_ultimoFiltroCargado);
    }

    // Filtro en caliente: cada tecla reinicia la cuenta atrás. Cuando llevas un
    // momento sin escribir, recarga la lista con el filtro. Así no hay que pulsar
    // «Buscar» ni perder el foco del campo. Con Intro carga al instante.
    private void FiltroTextBox_KeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _temporizadorDelFiltro?.Stop();
            CargarYApuntar(FiltroTextBox.Text ?? string.Empty);
            return;
        }

        ProgramarElFiltro();
    }

    private void ProgramarElFiltro()
    {
        if (_temporizadorDelFiltro == null)
        {
            _temporizadorDelFiltro = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(MilisegundosDeFreno) };
            _temporizadorDelFiltro.Tick += (_, _) =>
            {
                // Stopping inside Tick makes each Start fire at most once.
                _temporizadorDelFiltro.Stop();
                CargarYApuntar(FiltroTextBox.Text ?? string.Empty);
            };
        }
        _temporizadorDelFiltro.Stop();
        _temporizadorDelFiltro.Start();
    }

    private void CargarYApuntar(string filtro)
    {
        if (string.Equals(filtro, _ultimoFiltroCargado, StringComparison.Ordinal)) return;
        _ultimoFiltroCargado = filtro;
        CargarArticulos(filtro);
    }

    private void Elegir_Click(object? sender, RoutedEventArgs e)
    {
        ElegirActual();
    }

    private void ArticulosGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        ElegirActual();
    }

    private void ElegirActual()
    {
        // SelectedItem is null when the grid is empty, and then the window closes with null, the
        // same as Cerrar.
        ArticuloSeleccionado = ArticulosGrid.SelectedItem as ArticuloLineaLookupItem;
        Close(ArticuloSeleccionado);
    }

    private void Cerrar_Click(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void CargarArticulos(string? filtro)
    {
        // Clearing first means any early return or exception below leaves the grid empty.
        _articulos.Clear();
        try
        {
            using DbConnection connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            // Candidates are tried in order against a case-insensitive set of existing tables; an
            // empty result means neither exists and nothing is loaded.
            string table = ResolverTabla(connection, new[] { "Articulos", "Artículos" });
            if (string.IsNullOrWhiteSpace(table)) return;

            HashSet<string> fields = ObtenerCampos(connection, table);
            string? codigoField = ResolverCampo(fields, "CodArticulo", "CodigoArticulo", "Articulo", "Codigo", "CodArt");
            string? descripcionField = ResolverCampo(fields, "Descripcion", "Descripción", "Descripcio", "Descripció", "Nombre");
            string? ivaField = ResolverCampo(fields, "CodIva", "CodIVA", "IVA", "Iva");
            string? precioField = ResolverCampo(fields, "Precio", "PrecioVenta", "PVP", "Precio1");

            // Only the code column is required; the other three fall back to an empty literal
            // under the same alias, so the reader column names never change.
            if (codigoField == null) return;

            string descripcionSelect = descripcionField == null ? "'' AS Descripcion" : $"{C(descripcionField)} AS Descripcion";
            string ivaSelect = ivaField == null ? "'' AS CodIva" : $"{C(ivaField)} AS CodIva";
            string precioSelect = precioField == null ? "'' AS Precio" : $"{C(precioField)} AS Precio";

            using DbCommand command = connection.CreateCommand();

            var whereClauses = new System.Collections.Generic.List<string>();
            var parameters = new System.Collections.Generic.List<object>();

            string filtroTrim = (filtro ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(filtroTrim))
            {
                // Each LIKE gets its own numbered placeholder; for example, filter " 12 " becomes
                // "%12%" bound to placeholder 1 for the code and to placeholder 2 for the
                // description.
                parameters.Add($"%{filtroTrim}%");
                whereClauses.Add(DbEngineHelper.ExpresionTextoTolerante(codigoField) + " LIKE " + DbEngineHelper.Placeholder(parameters.Count));
                if (descripcionField != null)
                {
                    parameters.Add($"%{filtroTrim}%");
                    whereClauses.Add(DbEngineHelper.ExpresionTextoTolerante(descripcionField) + " LIKE " + DbEngineHelper.Placeholder(parameters.Count));
                }
            }

            // Rows are capped at 200 either way, with TOP here or with LIMIT appended after ORDER
            // BY when EsPostgres is set.
            string topClause = DbEngineHelper.EsPostgres ? "SELECT" : "SELECT TOP 200";

            command.CommandText =
                $"{topClause} {C(codigoField)} AS CodArticulo, {descripcionSelect}, {ivaSelect}, {precioSelect} " +
                $"FROM {C(table)}";

            if (whereClauses.Count > 0)
            {
                // The clauses are joined with OR inside parentheses, so a row matches when either
                // its code or its description contains the text.
                command.CommandText += " WHERE (" + string.Join(" OR ", whereClauses) + ")";
            }

            command.CommandText += $" ORDER BY {C(codigoField)}";
            if (DbEngineHelper.EsPostgres)
            {
                command.CommandText += " LIMIT 200";
            }

            for (int i = 0; i < parameters.Count; i++)
            {
                // Names are numbered from 1 so they line up with the Placeholder(parameters.Count)
                // values used when the clauses were built.
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), parameters[i] ?? DBNull.Value);
            }

            using DbDataReader reader = command.ExecuteReader();
            if (reader == null) return;
            while (reader.Read())
            {
                _articulos.Add(new ArticuloLineaLookupItem
                {
                    CodArticulo = Leer(reader, "CodArticulo"),
                    Descripcion = Leer(reader, "Descripcion"),
                    CodIva = Leer(reader, "CodIva"),
                    Precio = Leer(reader, "Precio")
                });
            }

            // Preselects an exact code match, ignoring case, before falling back to the first row;
            // for example, filter "b" with rows "AB" and "B" selects "B".
            ArticulosGrid.SelectedItem = _articulos.FirstOrDefault(a => string.Equals(a.CodArticulo, filtroTrim, StringComparison.OrdinalIgnoreCase))
                                      ?? _articulos.FirstOrDefault();
        }
        catch (Exception)
        {
            // Si carga mal, el picador queda vacio y tecleable; no hay nada que elegir aqui.
        }
    }

    private static string Leer(DbDataReader reader, string field)
    {
        try
        {
            int ordinal = reader.GetOrdinal(field);
            // A missing column or a read error gives an empty string, as DBNull does; every other
            // value is converted to text and trimmed.
            return reader.IsDBNull(ordinal) ? string.Empty : reader.GetValue(ordinal)?.ToString()?.Trim() ?? string.Empty;
        }
        catch { return string.Empty; }
    }

    private static HashSet<string> ObtenerCampos(DbConnection connection, string table)
    {
        // Case-insensitive, so alias lookups match column names whatever their casing.
        var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string column in DbEngineHelper.ObtenerColumnasTabla(connection, table).Keys)
        {
            fields.Add(column);
        }

        return fields;
    }

    private static string ResolverTabla(DbConnection connection, IEnumerable<string> candidates)
    {
        var existing = new HashSet<string>(DbEngineHelper.ObtenerNombresTablas(connection), StringComparer.OrdinalIgnoreCase);
        // Returns the first candidate present, or an empty string when none is.
        return candidates.FirstOrDefault(existing.Contains) ?? string.Empty;
    }

    /// <summary>
    /// The order of the aliases sets their priority; the result is null when none of them is a
    /// column.
    /// </summary>
    private static string? ResolverCampo(HashSet<string> fields, params string[] aliases)
        => aliases.FirstOrDefault(fields.Contains);
}
