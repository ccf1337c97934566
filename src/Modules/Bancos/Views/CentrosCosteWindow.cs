/*
 * Keeps the master list of cost centres for the axis chosen in the selector, with a form to
 * create, modify and delete them and a side tree where groups nest by parent code and hold their
 * centres as leaves. LoadData is the hub. It runs when the window opens, when the axis changes,
 * when the axes dialog reports changes, and after each save, delete or migration. Each time it
 * rereads centres and groups from the repository, repaints the tree, refills the group combo and
 * selects the first centre. The shared flags _editing and _isNew, set through SetEditing, switch
 * between browsing and editing, decide which controls are enabled and tell the repository whether
 * to insert or update. Repository errors are caught and shown in the bottom status line rather
 * than propagated.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Contabilidad.Views;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;
using System.Collections.ObjectModel;

namespace SolvaDor.Modules.Bancos.Views;

/// <summary>
/// El maestro de centros de coste, con el árbol de grupos de centros que suman en los informes.
/// </summary>
public sealed partial class CentrosCosteWindow : Window
{
    /// <summary>
    /// All control fields are assigned by BuildContent and its builders from the constructor, so
    /// they exist before any event handler or LoadData can touch them.
    /// </summary>
    private ErpActionToolbar _toolbar = null!;
    private DataGrid _grid = null!;
    private TreeView _arbol = null!;
    private TextBox _txtCodigo = null!;
    private TextBox _txtDescripcion = null!;
    private ComboBox _cmbGrupo = null!;
    private ComboBox _cmbTipo = null!;
    private DatePicker _fechaAlta = null!;
    private DatePicker _fechaBaja = null!;
    private CheckBox _chkActivo = null!;
    private TextBlock _status = null!;
    private Button _btnEjes = null!;
    private Button _btnMigrar = null!;
    private Button _btnNuevoGrupo = null!;
    private Button _btnEditarGrupo = null!;
    private Button _btnBorrarGrupo = null!;

    /// <summary>
    /// One repository owned by the window, also handed to the axes dialog so both work on the same
    /// data access.
    /// </summary>
    private readonly AccessAnaliticaRepository _analitica = new();
    /// <summary>
    /// Bound as the grid's ItemsSource, so LoadData clears and refills this same instance instead
    /// of replacing it.
    /// </summary>
    private readonly ObservableCollection<CentroDeCoste> _centros = new();
    /// <summary>
    /// Groups of the current axis only; read by the tree painter and the group combo, and passed to
    /// the group form.
    /// </summary>
    private readonly List<GrupoDeCentros> _grupos = new();
    /// <summary>
    /// Besides filtering by axis, its CodEje stamps new centres and is given to the group form.
    /// </summary>
    private readonly SelectorDeEje _eje = new();
    /// <summary>
    /// Centre shown in the form; null while a new centre is being typed or when the list is empty.
    /// </summary>
    private CentroDeCoste? _selected;
    private GrupoDeCentros? _grupoSeleccionado;
    /// <summary>
    /// True between Nuevo/Editar and Aceptar/Cancelar; grid selection changes and deletions are
    /// ignored while it is set.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Read by SetEditing to unlock the code box, by DeLaFicha to pick the axis and by Aceptar to
    /// insert rather than update.
    /// </summary>
    private bool _isNew;

    public CentrosCosteWindow()
    {
        Title = LanguageService.T("Bancos.CentrosCoste.Titulo", "Centros de coste");
        Width = 1040;
        Height = 660;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = BuildContent();
        // Posting at background priority lets the Opened handler return before the data is read.
        Opened += (_, _) => Dispatcher.UIThread.Post(LoadData, DispatcherPriority.Background);
    }

    private Control BuildContent()
    {
        DockPanel root = new DockPanel { LastChildFill = true };
        _toolbar = new ErpActionToolbar();
        _toolbar.PrepararUsoDirecto();
        _toolbar.SetEditing(false);
        WireToolbar();
        DockPanel.SetDock(_toolbar, Dock.Top);
        root.Children.Add(_toolbar);

        _status = new TextBlock
        {
            Margin = new Thickness(14, 4, 14, 8),
            Foreground = Brushes.DarkBlue,
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);

        Grid body = new Grid
        {
            Margin = new Thickness(8),
            ColumnSpacing = 10,
            ColumnDefinitions = new ColumnDefinitions("*,300")
        };

        // With LastChildFill the last child added takes the remaining space, so the form (bottom)
        // and axis bar (top) must be added before the grid.
        DockPanel izda = new DockPanel { LastChildFill = true };
        Control ficha = BuildFicha();
        DockPanel.SetDock(ficha, Dock.Bottom);
        izda.Children.Add(ficha);
        Control eje = BuildEje();
        DockPanel.SetDock(eje, Dock.Top);
        izda.Children.Add(eje);
        izda.Children.Add(BuildRejilla());
        Grid.SetColumn(izda, 0);
        body.Children.Add(izda);

        Control arbol = BuildArbol();
        Grid.SetColumn(arbol, 1);
        body.Children.Add(arbol);

        root.Children.Add(body);
        // Must come after every builder because SetEditing touches all the form, tree and toolbar
        // controls.
        SetEditing(false);
        return root;
    }

    private Control BuildEje()
    {
        StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(2, 0, 2, 6) };
        // Switching axis rereads everything, since both centres and groups are filtered by the
        // axis.
        _eje.CambioElEje += (_, _) => LoadData();
        panel.Children.Add(_eje);

        _btnEjes = new Button { Content = LanguageService.T("Analitica.Ejes.Boton", "Ejes...") };
        _btnEjes.Click += (_, _) =>
        {
            // ShowDialog is not awaited, so the click handler returns at once; the reload happens
            // through HanCambiado.
            EjesAnaliticosWindow ventana = new(_analitica);
            ventana.HanCambiado += (_, _) => LoadData();
            ventana.ShowDialog(this);
        };
        panel.Children.Add(_btnEjes);
        return panel;
    }

    private Control BuildRejilla()
    {
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = _centros,
            Margin = new Thickness(2, 2, 2, 6)
        };
        _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.CentrosCoste.Col.Codigo", "Código"), Binding = new Binding("CodCentro"), Width = new DataGridLength(90) });
        _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.CentrosCoste.Col.Descripcion", "Descripción"), Binding = new Binding("Nombre"), Width = new DataGridLength(240) });
        _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.CentrosCoste.Col.Grupo", "Grupo"), Binding = new Binding("CodGrupo"), Width = new DataGridLength(110) });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = LanguageService.T("Bancos.CentrosCoste.Col.Tipo", "Tipo"),
            Binding = new Binding("Tipo") { Mode = BindingMode.OneWay, Converter = new FuncValueConverter<TipoDeCentro, string>(t => t == TipoDeCentro.Comun ? LanguageService.T("Bancos.CentrosCoste.Col.Tipo.Comun", "Común") : LanguageService.T("Bancos.CentrosCoste.Col.Tipo.Principal", "Principal")) },
            Width = new DataGridLength(90)
        });
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = LanguageService.T("Bancos.CentrosCoste.Col.Activo", "Activo"), Binding = new Binding("Activo"), Width = new DataGridLength(70) });
        _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.CentrosCoste.Col.Alta", "Alta"), Binding = new Binding("FechaAlta") { StringFormat = "{0:d}" }, Width = new DataGridLength(100) });
        _grid.Columns.Add(new DataGridTextColumn { Header = LanguageService.T("Bancos.CentrosCoste.Col.Baja", "Baja"), Binding = new Binding("FechaBaja") { StringFormat = "{0:d}" }, Width = new DataGridLength(100) });
        _grid.SelectionChanged += (_, _) =>
        {
            // Ignored during editing so a selection change can't overwrite the form being typed;
            // the grid is also disabled then.
            if (_editing) return;
            if (_grid.SelectedItem is CentroDeCoste sel) Select(sel);
        };
        return _grid;
    }

    private Control BuildFicha()
    {
        // Four columns of label/control pairs in rows 0 to 2; the check box sits in row 3 and the
        // migration button spans columns 1 to 3 in row 4.
        Grid form = new Grid
        {
            Margin = new Thickness(6, 6, 6, 2),
            RowSpacing = 8,
            ColumnSpacing = 10,
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto")
        };

        AddLabel(form, LanguageService.T("Bancos.CentrosCoste.Codigo", "Código :"), 0, 0);
        _txtCodigo = new TextBox { Width = 140 };
        AddControl(form, _txtCodigo, 0, 1);
        AddLabel(form, LanguageService.T("Bancos.CentrosCoste.Descripcion", "Descripción :"), 0, 2);
        _txtDescripcion = new TextBox { Width = 320 };
        AddControl(form, _txtDescripcion, 0, 3);

        AddLabel(form, LanguageService.T("Bancos.CentrosCoste.Grupo", "Grupo :"), 1, 0);
        _cmbGrupo = new ComboBox { Width = 140 };
        AddControl(form, _cmbGrupo, 1, 1);
        AddLabel(form, LanguageService.T("Bancos.CentrosCoste.Tipo", "Tipo :"), 1, 2);
        // Index order matters: Select and DeLaFicha treat index 1 as Comun and any other index as
        // Principal.
        _cmbTipo = new ComboBox
        {
            Width = 320,
            ItemsSource = new[]
            {
                LanguageService.T("Bancos.CentrosCoste.Tipo.Principal", "Principal — tiene actividad propia y se quiere ver su resultado"),
                LanguageService.T("Bancos.CentrosCoste.Tipo.Comun", "Común — solo acumula costes compartidos para repartirlos después")
            },
            SelectedIndex = 0
        };
        AddControl(form, _cmbTipo, 1, 3);

        AddLabel(form, LanguageService.T("Bancos.CentrosCoste.FechaAlta", "Alta :"), 2, 0);
        // Both dates may be empty: Select sets null when the centre has no date and DeLaFicha
        // reads null back.
        _fechaAlta = new DatePicker { Width = 180 };
        _fechaAlta.Classes.Add("sePuedeVaciar");
        AddControl(form, _fechaAlta, 2, 1);
        AddLabel(form, LanguageService.T("Bancos.CentrosCoste.FechaBaja", "Baja :"), 2, 2);
        _fechaBaja = new DatePicker { Width = 180 };
        _fechaBaja.Classes.Add("sePuedeVaciar");
        AddControl(form, _fechaBaja, 2, 3);

        _chkActivo = new CheckBox { Content = LanguageService.T("Bancos.CentrosCoste.Activo", "Activo") };
        Grid.SetRow(_chkActivo, 3);
        Grid.SetColumn(_chkActivo, 1);
        form.Children.Add(_chkActivo);

        _btnMigrar = new Button { Content = LanguageService.T("Bancos.CentrosCoste.Migrar", "Traer los centros de los apuntes de antes"), HorizontalAlignment = HorizontalAlignment.Left };
        // Migrar runs only when the confirmation returns true.
        _btnMigrar.Click += async (_, _) => { if (await ConfirmarAnalitica.Seguro(this, "Analitica.Confirmar.Traer", "Se pasa a la analítica el centro que tuvieran escrito los apuntes de antes, de todos los años.")) Migrar(); };
        Grid.SetRow(_btnMigrar, 4);
        Grid.SetColumn(_btnMigrar, 1);
        Grid.SetColumnSpan(_btnMigrar, 3);
        form.Children.Add(_btnMigrar);

        return form;
    }

    private Control BuildArbol()
    {
        DockPanel panel = new DockPanel { LastChildFill = true, Margin = new Thickness(2) };
        TextBlock titulo = new TextBlock { Text = LanguageService.T("Bancos.CentrosCoste.Arbol", "Grupos"), FontWeight = FontWeight.Bold, Margin = new Thickness(2, 2, 2, 2) };
        DockPanel.SetDock(titulo, Dock.Top);
        panel.Children.Add(titulo);

        TextBlock ayuda = new TextBlock
        {
            Text = LanguageService.T("Bancos.CentrosCoste.ArbolAyuda", "Una carpeta que suma centros en los informes. No se imputa nada a un grupo, y se puede dejar todo «(sin grupo)»."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
            Margin = new Thickness(2, 0, 2, 6)
        };
        DockPanel.SetDock(ayuda, Dock.Top);
        panel.Children.Add(ayuda);

        StackPanel botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(2, 0, 2, 6) };
        _btnNuevoGrupo = new Button { Content = LanguageService.T("Bancos.CentrosCoste.Grupo.Nuevo", "Nuevo") };
        _btnEditarGrupo = new Button { Content = LanguageService.T("Bancos.CentrosCoste.Grupo.Editar", "Modificar") };
        _btnBorrarGrupo = new Button { Content = LanguageService.T("Bancos.CentrosCoste.Grupo.Borrar", "Borrar") };
        _btnNuevoGrupo.Click += (_, _) => EditarGrupo(null);
        _btnEditarGrupo.Click += (_, _) =>
        {
            // Modifying needs a group folder chosen in the tree; otherwise only an error message
            // is shown.
            if (_grupoSeleccionado == null) { Status(LanguageService.T("Bancos.CentrosCoste.Grupo.Selecciona", "Selecciona un grupo del árbol."), true); return; }
            EditarGrupo(_grupoSeleccionado);
        };
        // With no group selected the confirmation is skipped and BorrarGrupo runs straight away,
        // which then reports the missing selection.
        _btnBorrarGrupo.Click += async (_, _) => { if (_grupoSeleccionado == null || await ConfirmarAnalitica.Seguro(this, "Analitica.Confirmar.BorrarGrupo", "Se borra el grupo elegido.")) BorrarGrupo(); };
        botones.Children.Add(_btnNuevoGrupo);
        botones.Children.Add(_btnEditarGrupo);
        botones.Children.Add(_btnBorrarGrupo);
        DockPanel.SetDock(botones, Dock.Top);
        panel.Children.Add(botones);

        _arbol = new TreeView();
        // Only group folders carry a Tag, so picking a centre leaf or the "(sin grupo)" folder
        // sets the selection to null.
        _arbol.SelectionChanged += (_, _) => _grupoSeleccionado = (_arbol.SelectedItem as TreeViewItem)?.Tag as GrupoDeCentros;
        panel.Children.Add(_arbol);
        return panel;
    }

    private void WireToolbar()
    {
        _toolbar.NuevoButton.Click += (_, _) => Nuevo();
        _toolbar.EditarButton.Click += (_, _) => Editar();
        // The confirmation is asked only when browsing with a centre selected; Eliminar checks
        // both conditions again.
        _toolbar.EliminarButton.Click += async (_, _) => { if (!_editing && _selected != null && await ConfirmarAnalitica.Seguro(this, "Analitica.Confirmar.BorrarCentro", "Se borra el centro de coste elegido.")) Eliminar(); };
        _toolbar.RefrescarButton.Click += (_, _) => LoadData();
        _toolbar.AceptarButton.Click += (_, _) => Aceptar();
        _toolbar.CancelarButton.Click += (_, _) => Cancelar();
        _toolbar.SalirRegistroButton.Click += (_, _) => Close();
        _toolbar.BuscarButton.Click += (_, _) => BuscarLocal();
    }

    /// <summary>
    /// Order matters: _centros must be filled before PintarArbol, which takes its leaves from it,
    /// and the combo must be refilled before Select picks a group in it. Centres are sorted by code
    /// ignoring case, while groups keep the repository's order because the tree sorts them itself.
    /// </summary>
    private void LoadData()
    {
        try
        {
            _eje.Cargar(_analitica);
            _centros.Clear();
            foreach (CentroDeCoste c in _eje.SoloLosDelEje(_analitica.ObtenerCentros()).OrderBy(c => c.CodCentro, StringComparer.OrdinalIgnoreCase)) _centros.Add(c);
            _grupos.Clear();
            _grupos.AddRange(_eje.SoloLosDelEje(_analitica.ObtenerGrupos()));
            PintarArbol();
            RellenarGrupos();
            // After any reload the first centre becomes the selection, or the form is cleared if
            // there are none.
            Select(_centros.FirstOrDefault());
            Status($"{LanguageService.T("Bancos.CentrosCoste.Cargados", "Centros de coste cargados")}: {_centros.Count}");
        }
        catch (Exception ex)
        {
            Status(LanguageService.T("Bancos.CentrosCoste.ErrorCargar", "Error cargando centros de coste") + ": " + ex.Message, true);
        }
    }

    /// <summary>Pinta el árbol: los grupos hacen de carpetas y de hojas salen sus centros.</summary>
    private void PintarArbol()
    {
        // Roots are groups whose trimmed parent code is empty. Children are matched by parent code
        // ignoring case, so a group with parent "g1" nests under the group "G1". Groups whose
        // parent matches no shown group never appear.
        List<TreeViewItem> raiz = new();
        // Shared across the whole recursion, so each group code becomes a folder at most once even
        // if repeated in the data.
        HashSet<string> vistos = new(StringComparer.OrdinalIgnoreCase);

        List<TreeViewItem> Hijos(string padre, int profundidad)
        {
            List<TreeViewItem> salida = new();
            // Depth is capped at 20 levels; groups nested deeper are left out of the tree.
            if (profundidad > 20) return salida;
            foreach (GrupoDeCentros grupo in _grupos.Where(g => string.Equals((g.GrupoPadre ?? "").Trim(), padre, StringComparison.OrdinalIgnoreCase)).OrderBy(g => g.Orden).ThenBy(g => g.Nombre, StringComparer.OrdinalIgnoreCase))
            {
                string cod = (grupo.CodGrupo ?? "").Trim();
                // Groups with a blank code, or a code already placed, are skipped.
                if (cod.Length == 0 || !vistos.Add(cod)) continue;
                TreeViewItem carpeta = new()
                {
                    Header = cod + " — " + grupo.Nombre,
                    Tag = grupo,
                    IsExpanded = true
                };
                // Subgroup folders come first inside a folder, then the centres whose group code
                // equals this one.
                foreach (TreeViewItem hijo in Hijos(cod, profundidad + 1)) carpeta.Items.Add(hijo);
                // A centre is listed only under a folder whose code it names; a centre naming a
                // group that isn't shown appears nowhere in the tree.
                foreach (CentroDeCoste centro in _centros.Where(c => string.Equals((c.CodGrupo ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase)))
                    carpeta.Items.Add(new TreeViewItem { Header = ReglasMaestroDeCentros.ComoSeLlama(centro) });
                salida.Add(carpeta);
            }
            return salida;
        }

        raiz.AddRange(Hijos("", 0));

        // The "(sin grupo)" folder is added only when at least one centre has a blank group code,
        // and it carries no Tag.
        List<CentroDeCoste> sinGrupo = _centros.Where(c => (c.CodGrupo ?? "").Trim().Length == 0).ToList();
        if (sinGrupo.Count > 0)
        {
            TreeViewItem grp = new()
            {
                Header = LanguageService.T("Bancos.CentrosCoste.SinGrupo", "(sin grupo)"),
                IsExpanded = true
            };
            foreach (CentroDeCoste c in sinGrupo) grp.Items.Add(new TreeViewItem { Header = ReglasMaestroDeCentros.ComoSeLlama(c) });
            raiz.Add(grp);
        }

        _arbol.ItemsSource = raiz;
    }

    private void RellenarGrupos()
    {
        // The leading empty entry means "no group"; after it come the non-blank group codes sorted
        // ignoring case.
        List<string> opciones = new() { "" };
        opciones.AddRange(_grupos.Select(g => (g.CodGrupo ?? "").Trim()).Where(c => c.Length > 0).OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
        // The current choice is kept if its code is still offered; for example "VENTAS" stays
        // selected across a reload unless that group was deleted, in which case it falls back to
        // "".
        string seleccion = _cmbGrupo.SelectedItem as string ?? "";
        _cmbGrupo.ItemsSource = opciones;
        _cmbGrupo.SelectedItem = opciones.Contains(seleccion) ? seleccion : "";
    }

    private void Select(CentroDeCoste? c)
    {
        _selected = c;
        if (c == null)
        {
            Limpiar();
            return;
        }
        _grid.SelectedItem = c;
        _txtCodigo.Text = c.CodCentro;
        _txtDescripcion.Text = c.Nombre;
        // The trimmed code is matched to the combo's items ignoring case. A code with no matching
        // group is added to the items so the centre keeps it.
        string codGrupo = (c.CodGrupo ?? "").Trim();
        // Works on a copy of the combo's current items, which RellenarGrupos replaces again on the
        // next reload.
        List<string> opcionesGrupo = (_cmbGrupo.ItemsSource as IEnumerable<string> ?? Enumerable.Empty<string>()).ToList();
        string? enLista = opcionesGrupo.FirstOrDefault(o => string.Equals(o, codGrupo, StringComparison.OrdinalIgnoreCase));
        if (enLista == null)
        {
            opcionesGrupo.Add(codGrupo);
            _cmbGrupo.ItemsSource = opcionesGrupo;
            enLista = codGrupo;
        }
        _cmbGrupo.SelectedItem = enLista;
        _cmbTipo.SelectedIndex = c.Tipo == TipoDeCentro.Comun ? 1 : 0;
        // The stored DateTime is turned into a DateTimeOffset for the picker; DeLaFicha keeps only
        // the date part when reading it back.
        _fechaAlta.SelectedDate = c.FechaAlta == null ? (DateTimeOffset?)null : new DateTimeOffset(c.FechaAlta.Value);
        _fechaBaja.SelectedDate = c.FechaBaja == null ? (DateTimeOffset?)null : new DateTimeOffset(c.FechaBaja.Value);
        _chkActivo.IsChecked = c.Activo;
    }

    /// <summary>
    /// Defaults for an empty form: no group, Principal, no dates and active.
    /// </summary>
    private void Limpiar()
    {
        _txtCodigo.Text = string.Empty;
        _txtDescripcion.Text = string.Empty;
        _cmbGrupo.SelectedItem = "";
        _cmbTipo.SelectedIndex = 0;
        _fechaAlta.SelectedDate = null;
        _fechaBaja.SelectedDate = null;
        _chkActivo.IsChecked = true;
    }

    /// <summary>
    /// Builds a new object from the form each time. An existing centre keeps its own axis unless it
    /// is blank; a new centre takes the axis currently in the selector. Code, name and group are
    /// trimmed, and the time of day is dropped from both dates.
    /// </summary>
    private CentroDeCoste DeLaFicha()
    {
        string eje = (_selected?.CodEje ?? "").Trim();
        if (_isNew || eje.Length == 0) eje = _eje.CodEje;
        return new CentroDeCoste
        {
            CodCentro = _txtCodigo.Text?.Trim() ?? string.Empty,
            Nombre = _txtDescripcion.Text?.Trim() ?? string.Empty,
            CodEje = eje,
            CodGrupo = (_cmbGrupo.SelectedItem as string ?? "").Trim(),
            Tipo = _cmbTipo.SelectedIndex == 1 ? TipoDeCentro.Comun : TipoDeCentro.Principal,
            Activo = _chkActivo.IsChecked == true,
            FechaAlta = _fechaAlta.SelectedDate?.Date,
            FechaBaja = _fechaBaja.SelectedDate?.Date
        };
    }

    private void Nuevo()
    {
        // _isNew is set before SetEditing so the code box becomes writable. Clearing _selected
        // makes DeLaFicha use the selector's axis and Cancelar fall back to the first centre.
        _isNew = true;
        _selected = null;
        Limpiar();
        SetEditing(true);
        _txtCodigo.Focus();
        Status(LanguageService.T("Bancos.CentrosCoste.Nuevo", "Nuevo centro de coste."));
    }

    private void Editar()
    {
        if (_selected == null)
        {
            Status(LanguageService.T("Bancos.CentrosCoste.SeleccionaEditar", "Selecciona un centro de coste para modificar."), true);
            return;
        }
        // An existing centre is edited with its code read-only, so the key it is saved under stays
        // the same.
        _isNew = false;
        SetEditing(true);
    }

    private void Aceptar()
    {
        if (!_editing) return;
        try
        {
            // The second argument tells the repository whether to insert or update. If it throws,
            // editing mode stays on so the user can correct the form.
            _analitica.GuardarCentro(DeLaFicha(), _isNew);
            SetEditing(false);
            // The reload selects the first centre, not necessarily the one just saved.
            LoadData();
            Status(LanguageService.T("Bancos.CentrosCoste.Guardado", "Centro de coste guardado."));
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    private void Cancelar()
    {
        // Discards the typed values by reloading the form from the stored centre; after Nuevo
        // there is none, so the first centre is shown.
        SetEditing(false);
        Select(_selected ?? _centros.FirstOrDefault());
    }

    private void Eliminar()
    {
        if (_editing || _selected == null) return;
        try
        {
            _analitica.BorrarCentro(_selected);
            LoadData();
            Status(LanguageService.T("Bancos.CentrosCoste.Eliminado", "Centro de coste eliminado."));
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    private void Migrar()
    {
        try
        {
            // Returns how many entries were carried over; zero gets its own message.
            int pasados = _analitica.MigrarLaColumnaVieja();
            LoadData();
            Status(pasados == 0
                ? LanguageService.T("Bancos.CentrosCoste.MigrarNada", "No había ningún apunte con centro que traer: ya está todo.")
                : LanguageService.T("Bancos.CentrosCoste.MigrarHechas", "Imputaciones traídas de los apuntes de antes") + $": {pasados}");
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    private void EditarGrupo(GrupoDeCentros? grupo)
    {
        // A null group opens the form for a new group. The form receives the current groups and
        // axis, and saving goes through its Guardado event.
        FichaDeGrupoWindow ventana = new(grupo, _grupos, _eje.CodEje);
        ventana.Guardado += (_, g) =>
        {
            try
            {
                // The group is inserted when the form was opened without one, otherwise updated.
                // ShowDialog is not awaited, so this runs whenever the dialog raises Guardado.
                _analitica.GuardarGrupo(g, grupo == null);
                LoadData();
                Status(LanguageService.T("Bancos.CentrosCoste.Grupo.Guardado", "Grupo guardado."));
            }
            catch (Exception ex)
            {
                Status(ex.Message, true);
            }
        };
        ventana.ShowDialog(this);
    }

    private void BorrarGrupo()
    {
        if (_grupoSeleccionado == null)
        {
            Status(LanguageService.T("Bancos.CentrosCoste.Grupo.Selecciona", "Selecciona un grupo del árbol."), true);
            return;
        }
        try
        {
            // Deleted by axis and code of the folder chosen in the tree.
            _analitica.BorrarGrupo(_grupoSeleccionado.CodEje, _grupoSeleccionado.CodGrupo);
            // Cleared before the reload because the tree is rebuilt and the old item no longer
            // exists.
            _grupoSeleccionado = null;
            LoadData();
            Status(LanguageService.T("Bancos.CentrosCoste.Grupo.Borrado", "Grupo borrado."));
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    private void BuscarLocal()
    {
        string texto = _toolbar.BuscarTextBox.Text?.Trim() ?? string.Empty;
        // An empty search box just returns to the first centre.
        if (string.IsNullOrWhiteSpace(texto)) { Select(_centros.FirstOrDefault()); return; }
        // Takes the first centre, in code order, whose code or name contains the text ignoring
        // case; "ven" finds code "VEN01" or name "Ventas".
        CentroDeCoste? encontrado = _centros.FirstOrDefault(c => c.CodCentro.Contains(texto, StringComparison.OrdinalIgnoreCase) || c.Nombre.Contains(texto, StringComparison.OrdinalIgnoreCase));
        if (encontrado != null) Select(encontrado);
        else Status(LanguageService.T("Bancos.CentrosCoste.NoEncontrado", "No se ha encontrado ningún centro de coste."), true);
    }

    private void SetEditing(bool editing)
    {
        _editing = editing;
        _toolbar.SetEditing(editing);
        // The code box is writable only while editing a new centre.
        _txtCodigo.IsReadOnly = !editing || !_isNew;
        _txtDescripcion.IsReadOnly = !editing;
        _cmbGrupo.IsEnabled = editing;
        _cmbTipo.IsEnabled = editing;
        _fechaAlta.IsEnabled = editing;
        _fechaBaja.IsEnabled = editing;
        _chkActivo.IsEnabled = editing;
        // Everything that changes the selection or the data outside the form is disabled while
        // editing, so the form can't be replaced or reloaded mid-edit.
        _grid.IsEnabled = !editing;
        _btnMigrar.IsEnabled = !editing;
        _btnNuevoGrupo.IsEnabled = !editing;
        _btnEditarGrupo.IsEnabled = !editing;
        _btnBorrarGrupo.IsEnabled = !editing;
        _eje.IsEnabled = !editing;
        _btnEjes.IsEnabled = !editing;
    }

    private static void AddLabel(Grid grid, string text, int row, int column)
    {
        TextBlock label = new() { Text = text, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, column);
        grid.Children.Add(label);
    }

    private static void AddControl(Grid grid, Control control, int row, int column)
    {
        // Left alignment keeps the fixed widths given to each control instead of stretching it
        // across the cell.
        control.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    /// <summary>
    /// Each message replaces the previous one; errors are shown in dark red, everything else in
    /// dark blue.
    /// </summary>
    private void Status(string message, bool error = false)
    {
        _status.Text = message;
        _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
    }
}
