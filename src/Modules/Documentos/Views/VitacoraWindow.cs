/*
 * Shows a read-only audit log, with a filter bar, a status line and a grid. The constructor builds
 * every control first, then queues the first query for when the window opens. Buscar reads the
 * filter controls into a repository filter and runs the query. It caps the rows at a display limit
 * and turns each record into a string-only row in the observable collection the grid is bound to.
 * Limpiar resets the filters and queries again, and any error appears in red on the status line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SolvaDor.Modules.Documentos.Repositories;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>
/// Consultor de la Vitacora (auditoria) de la empresa activa: que usuario hizo que accion sobre que documento
/// (o sesion/articulo/proveedor/cliente) y cuando, con filtros por fecha, usuario, accion, tipo y texto dentro de
/// las observaciones. Solo consulta; no permite borrar ni editar.
/// </summary>
public sealed class VitacoraWindow : Window
{
    /// <summary>
    /// Fixed Spanish culture, used only to format each row's date as dd/MM/yyyy HH:mm:ss.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Es = new("es-ES");
    /// <summary>
    /// Maximum rows copied into the grid; if the query returns more, only the first this many, in
    /// the repository's order, are shown.
    /// </summary>
    private const int LimiteFilasMostradas = 2000;

    private readonly AccessVitacoraRepository _repository = new();
    /// <summary>
    /// The grid's ItemsSource; Buscar clears and refills this same instance, so the grid updates
    /// without being rebound.
    /// </summary>
    private readonly ObservableCollection<FilaVitacora> _filas = new();

    /// <summary>
    /// Assigned while the constructor builds the content, before any event can call Buscar or
    /// Limpiar, so they are set by the time they are read.
    /// </summary>
    private DatePicker _fDesde = null!;
    private DatePicker _fHasta = null!;
    private TextBox _fUsuario = null!;
    private ComboBox _fAccion = null!;
    private ComboBox _fTipo = null!;
    private TextBox _fTexto = null!;
    private DataGrid _grid = null!;
    private TextBlock _status = null!;

    public VitacoraWindow()
    {
        Title = "Consultor de Vitácora";
        Width = 1080;
        Height = 640;
        MinWidth = 760;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        Content = BuildContent();
        // Posted at Background priority, so the first query waits behind higher-priority work
        // already queued on the UI thread instead of running inside the Opened handler.
        Opened += (_, _) => Dispatcher.UIThread.Post(Buscar, DispatcherPriority.Background);
    }

    private Avalonia.Controls.Control BuildContent()
    {
        var root = new DockPanel { LastChildFill = true, Margin = new Avalonia.Thickness(10) };

        var aviso = new TextBlock
        {
            Text = "Registro de auditoría de la empresa activa: quién ha hecho qué y cuándo (altas, "
                 + "modificaciones y bajas de documentos, sesiones, artículos, proveedores y clientes). "
                 + "Solo aparece lo registrado mientras \"Usar Vitácora\" (y, según el caso, su interruptor "
                 + "individual) estaba activado en Valores por Defecto -- ver Tablas > Valores por Defecto > "
                 + "pestaña Opciones.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            Margin = new Avalonia.Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(aviso, Dock.Top);
        root.Children.Add(aviso);

        var panelFiltros = CrearPanelFiltros();
        DockPanel.SetDock(panelFiltros, Dock.Top);
        root.Children.Add(panelFiltros);

        _status = new TextBlock { Foreground = Brushes.DarkBlue, Margin = new Avalonia.Thickness(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(_status, Dock.Top);
        root.Children.Add(_status);

        var botones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 8, 0, 0)
        };
        var cerrar = new Button { Content = "Cerrar", MinWidth = 100 };
        cerrar.Click += (_, _) => Close();
        botones.Children.Add(cerrar);
        // The buttons are docked to the bottom before the grid is added, so the grid, as the last
        // child with LastChildFill, takes the space left between the top items and the buttons.
        DockPanel.SetDock(botones, Dock.Bottom);
        root.Children.Add(botones);

        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            ItemsSource = _filas,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Visible,
            CanUserSortColumns = true
        };
        // Each column binds by nameof to a FilaVitacora property, so renaming a property keeps the
        // binding path in step; all bound values are preformatted strings.
        _grid.Columns.Add(new DataGridTextColumn { Header = "Fecha", Binding = new Avalonia.Data.Binding(nameof(FilaVitacora.FechaTexto)), Width = new DataGridLength(140) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Usuario", Binding = new Avalonia.Data.Binding(nameof(FilaVitacora.Usuario)), Width = new DataGridLength(110) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Acción", Binding = new Avalonia.Data.Binding(nameof(FilaVitacora.AccionTexto)), Width = new DataGridLength(110) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Tipo", Binding = new Avalonia.Data.Binding(nameof(FilaVitacora.TipoTexto)), Width = new DataGridLength(150) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Observaciones", Binding = new Avalonia.Data.Binding(nameof(FilaVitacora.Observaciones)), Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 260 });
        root.Children.Add(_grid);

        return root;
    }

    private Avalonia.Controls.Control CrearPanelFiltros()
    {
        var panel = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 0, 0, 4) };

        // The initial range covers the thirty days up to today; Limpiar later sets both dates to
        // null, which sends no date bound at all.
        panel.Children.Add(EtiquetaYControl("Desde:", _fDesde = new DatePicker { Width = 150, SelectedDate = new DateTimeOffset(DateTime.Today.AddDays(-30)) }));
        panel.Children.Add(EtiquetaYControl("Hasta:", _fHasta = new DatePicker { Width = 150, SelectedDate = new DateTimeOffset(DateTime.Today) }));

        panel.Children.Add(EtiquetaYControl("Usuario:", _fUsuario = new TextBox { Width = 120, PlaceholderText = "(todos)" }));

        // The position of each entry matters: Buscar maps indices 1, 2 and 3 to Alta, Modificacion
        // and Baja, and index 0 means no action filter.
        _fAccion = new ComboBox { Width = 150, ItemsSource = new object[] { "(Todas)", "Alta", "Modificación", "Baja" } };
        _fAccion.SelectedIndex = 0;
        panel.Children.Add(EtiquetaYControl("Acción:", _fAccion));

        var etiquetasTipo = new List<string> { "(Todos)" };
        etiquetasTipo.AddRange(Repositories.AccessVitacoraRepository.TiposConocidos.Select(t => t.Item2));
        _fTipo = new ComboBox { Width = 190, ItemsSource = etiquetasTipo };
        _fTipo.SelectedIndex = 0;
        panel.Children.Add(EtiquetaYControl("Tipo:", _fTipo));

        panel.Children.Add(EtiquetaYControl("Texto en Observaciones:", _fTexto = new TextBox { Width = 220, PlaceholderText = "(cualquiera)" }));

        var buscar = new Button { Content = "Buscar", MinWidth = 90, Margin = new Avalonia.Thickness(0, 20, 8, 0) };
        buscar.Click += (_, _) => Buscar();
        panel.Children.Add(buscar);

        var limpiar = new Button { Content = "Limpiar filtros", MinWidth = 110, Margin = new Avalonia.Thickness(0, 20, 0, 0) };
        limpiar.Click += (_, _) => Limpiar();
        panel.Children.Add(limpiar);

        return panel;
    }

    /// <summary>
    /// Stacks a small gray caption above the control so every filter in the wrap panel has the same
    /// label-over-field layout.
    /// </summary>
    private static Avalonia.Controls.Control EtiquetaYControl(string etiqueta, Avalonia.Controls.Control control)
    {
        var stack = new StackPanel { Orientation = Orientation.Vertical, Margin = new Avalonia.Thickness(0, 0, 12, 6), Spacing = 2 };
        stack.Children.Add(new TextBlock { Text = etiqueta, FontSize = 11, Foreground = Brushes.DimGray });
        stack.Children.Add(control);
        return stack;
    }

    /// <summary>
    /// Resets to the widest query (no dates, blank text, first combo item) rather than to the
    /// thirty-day default, then searches at once.
    /// </summary>
    private void Limpiar()
    {
        _fDesde.SelectedDate = null;
        _fHasta.SelectedDate = null;
        _fUsuario.Text = string.Empty;
        _fAccion.SelectedIndex = 0;
        _fTipo.SelectedIndex = 0;
        _fTexto.Text = string.Empty;
        Buscar();
    }

    private void Buscar()
    {
        try
        {
            // Only the DateTime part of each picker's DateTimeOffset is passed; blank or
            // whitespace-only text becomes null (no filter), while other text is passed as typed,
            // untrimmed.
            var filtro = new AccessVitacoraRepository.VitacoraFiltro
            {
                FechaDesde = _fDesde.SelectedDate?.DateTime,
                FechaHasta = _fHasta.SelectedDate?.DateTime,
                Usuario = string.IsNullOrWhiteSpace(_fUsuario.Text) ? null : _fUsuario.Text,
                TextoObservaciones = string.IsNullOrWhiteSpace(_fTexto.Text) ? null : _fTexto.Text
            };

            // The range guard leaves Accion unset for index 0 or -1; inside it the discard arm can
            // only be index 3.
            if (_fAccion.SelectedIndex is >= 1 and <= 3)
                filtro.Accion = _fAccion.SelectedIndex switch
                {
                    1 => VitacoraAccion.Alta,
                    2 => VitacoraAccion.Modificacion,
                    _ => VitacoraAccion.Baja
                };

            // Example: the third item (index 2) selects TiposConocidos[1], whose Item1 code
            // becomes the filter.
            if (_fTipo.SelectedIndex > 0)
                filtro.CodigoTipo = AccessVitacoraRepository.TiposConocidos[_fTipo.SelectedIndex - 1].Item1;

            var resultados = _repository.ObtenerFiltrado(filtro);
            // Example: 2500 results give recortado true, 2000 rows shown and a message reporting
            // 2500; exactly 2000 results are not trimmed.
            bool recortado = resultados.Count > LimiteFilasMostradas;
            var aMostrar = recortado ? resultados.Take(LimiteFilasMostradas).ToList() : resultados;

            // Runs only after the query has succeeded, so if the repository throws, the grid keeps
            // the previous rows.
            _filas.Clear();
            foreach (var fila in aMostrar)
                _filas.Add(new FilaVitacora
                {
                    FechaTexto = fila.Fecha?.ToString("dd/MM/yyyy HH:mm:ss", Es) ?? "",
                    Usuario = fila.Usuario,
                    AccionTexto = fila.Accion?.ToString() ?? "(desconocida)",
                    TipoTexto = AccessVitacoraRepository.ObtenerNombreTipoPorCodigo(fila.CodigoTipo),
                    Observaciones = fila.Observaciones
                });

            Status(recortado
                ? $"{resultados.Count} resultados -- se muestran los {LimiteFilasMostradas} más recientes. Añade más "
                  + "filtros (o acorta el rango de fechas) para ver el resto."
                : $"{resultados.Count} resultado(s).");
        }
        catch (Exception ex)
        {
            // Catches failures from building the filter, querying or mapping rows alike and shows
            // only the exception message.
            Status("Error consultando la Vitácora: " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// Every status update goes through here, so the colour always matches the latest message: dark
    /// red for errors, dark blue otherwise.
    /// </summary>
    private void Status(string mensaje, bool error = false)
    {
        _status.Text = mensaje;
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }

    /// <summary>
    /// Display-only row holding preformatted text; the empty-string defaults mean no cell binds to
    /// null.
    /// </summary>
    private sealed class FilaVitacora
    {
        public string FechaTexto { get; set; } = "";
        public string Usuario { get; set; } = "";
        public string AccionTexto { get; set; } = "";
        public string TipoTexto { get; set; } = "";
        public string Observaciones { get; set; } = "";
    }
}
