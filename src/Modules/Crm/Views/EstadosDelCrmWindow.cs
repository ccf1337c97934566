/*
 * Edits the list of CRM pipeline states in a window. A grid shows each loaded state with its
 * order, probability, marks and how many opportunities use it, and a form below edits the selected
 * state or a new one. Recargar reads the states and usage counts from AccessCrmPipelineRepository
 * into _estados and _cuantasUsan, and Pintar turns them into FilaDeEstado rows. Saving and
 * deleting first ask ReglasConfiguracionDelCrm for a verdict, and reordering asks it for the moved
 * list; each then writes through the repository and reloads. _idEnEdicion ties the form to the
 * grid: it is empty for a new state and otherwise holds the selected code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Crm.Models;
using SolvaDor.Modules.Crm.Repositories;
using SolvaDor.Shared.Crm;
using SolvaDor.Shared.Localization;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Crm.Views
{
    /// <summary>
    /// Los estados por los que pasa una venta: las columnas del embudo.
    /// Los estados se leen con <see cref="AccessCrmPipelineRepository.ObtenerEstados"/>
    /// y se guardan con <see cref="AccessCrmPipelineRepository.GuardarEstado"/>.
    /// </summary>
    public sealed partial class EstadosDelCrmWindow : Window
    {
        // ---- marcas (colores de referencia) ----
        // Se nombran para no repetir literales sueltos en el código.
        private static readonly Color VerdeGanado = Color.Parse("#16A34A");
        private static readonly Color RojoPerdido = Color.Parse("#DC2626");
        private static readonly Color AzulInicial = Color.Parse("#2563EB");
        private static readonly Color GrisDeBaja = Color.Parse("#94A3B8");
        private static readonly Color TextoApagado = Color.Parse("#64748B");

        /// <summary>
        /// One repository instance serves every read, save, delete and reorder in this window, and
        /// each handler calls it directly.
        /// </summary>
        private readonly AccessCrmPipelineRepository _repositorio = new();

        private readonly DataGrid _rejilla = new();
        private readonly TextBox _id = new();
        private readonly TextBox _nombre = new();
        private readonly TextBox _probabilidad = new();
        private readonly CheckBox _inicial = new();
        private readonly CheckBox _ganado = new();
        private readonly CheckBox _perdido = new();
        private readonly CheckBox _activo = new();
        private readonly TextBlock _aviso = new();
        /// <summary>
        /// The warning strip above the grid. It stays hidden until Avisar receives non-empty text,
        /// and Avisar("") hides it again.
        /// </summary>
        private readonly Border _avisoBloque;
        /// <summary>
        /// Assigned in Montar, which the constructor calls, and kept as a field so that Pintar can
        /// enable or disable deletion.
        /// </summary>
        private Button _borrar = null!;

        // cuántas oportunidades usan cada estado (para saber qué se puede borrar)
        private List<CrmListaItem> _estados = new();
        /// <summary>
        /// Keys are compared ignoring case, the same way ids are compared everywhere in this class.
        /// A state missing from the dictionary reads as 0 through TryGetValue.
        /// </summary>
        private Dictionary<string, int> _cuantasUsan = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set to false when the repository reports that it could not count. Deletion is then
        /// blocked and the grid shows "?" instead of a count.
        /// </summary>
        private bool _sePudoContar = true;

        // el estado que se está editando (vacío = está creando uno nuevo)
        private string _idEnEdicion = "";
        // la probabilidad tal como estaba al abrir la ficha, para no avisar de
        // "hay N oportunidades" cuando ni se le ha tocado.
        private decimal _probabilidadAntes;

        public EstadosDelCrmWindow()
        {
            Title = T("Crm.Estados.Titulo", "Estados del embudo");
            Width = 920;
            Height = 660;
            MinWidth = 760;
            MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.Parse("#F8FAFC"));

            // The warning strip is built in the constructor rather than in Montar because
            // _avisoBloque is readonly, and a readonly field can only be assigned in a constructor
            // or initializer.
            _aviso.TextWrapping = TextWrapping.Wrap;
            _aviso.Foreground = new SolidColorBrush(Color.Parse("#B45309"));
            _aviso.VerticalAlignment = VerticalAlignment.Center;
            StackPanel avisos = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
            PathIcon icono = SolvaDor.Shared.Controls.IconosDeCodigo.Dibujo(
                "M12 2 1 21h22L12 2m0 4 7.5 13h-15L12 6m-1 4v5h2v-5h-2m0 6v2h2v-2h-2Z", 15);
            icono.Foreground = new SolidColorBrush(Color.Parse("#B45309"));
            avisos.Children.Add(icono);
            avisos.Children.Add(_aviso);
            _avisoBloque = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#FFFBEB")),
                Padding = new Thickness(10, 6),
                Margin = new Thickness(12, 8, 12, 0),
                IsVisible = false,
                Child = avisos
            };

            // This must run after _avisoBloque is created, because Montar places that block in row
            // 1 of the layout.
            Content = Montar();
            // Loading waits for Opened so that any read error shows up in a visible window.
            // LimpiarLaFicha runs before Recargar, so the form starts empty and any warning from
            // the load stays visible.
            Opened += (_, _) => { LimpiarLaFicha(); Recargar(); };
        }

        /// <summary>
        /// Looks up a localized text by key and falls back to the given Spanish text; every visible
        /// string in the window goes through here.
        /// </summary>
        private static string T(string clave, string porDefecto) => RuntimeI18n.T(clave, porDefecto);

        /// <summary>
        /// Checks are made in priority order, so an inactive state is grey even if it is won, and a
        /// state marked both won and lost gets the won colour. A state that is only initial gets
        /// AzulInicial, and a state with no marks gets TextoApagado.
        /// </summary>
        private static Color ColorDelEstado(CrmListaItem e)
        {
            if (!e.Activo) return GrisDeBaja;
            if (e.EsGanado) return VerdeGanado;
            if (e.EsPerdido) return RojoPerdido;
            if (e.EsInicial) return AzulInicial;
            return TextoApagado;
        }

        /// <summary>
        /// Builds the whole layout: a top bar of buttons, the warning strip, the grid, the edit
        /// form, the Save button and a note, stacked in the rows of one Grid.
        /// </summary>
        private Control Montar()
        {
            // ---------- barra de arriba ----------
            StackPanel arriba = new()
            {
                Orientation = Orientation.Horizontal, Margin = new Thickness(12, 10, 12, 4), Spacing = 4
            };
            Button nuevo = SolvaDor.Shared.Controls.IconosDeCodigo.Boton(
                "M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2Z",
                T("Crm.Estados.Nuevo", "Nuevo"), T("Crm.Estados.Nuevo", "Nuevo"));
            // Clearing the form empties _idEnEdicion, which makes GuardarAsync append a new state
            // instead of replacing one.
            nuevo.Click += (_, _) => LimpiarLaFicha();
            Button subir = SolvaDor.Shared.Controls.IconosDeCodigo.Boton(
                "M7.4 15.4 12 10.8l4.6 4.6L18 14l-6-6-6 6 1.4 1.4Z",
                T("Crm.Estados.Subir", "Subir"),
                T("Crm.Estados.Subir.Tip", "Mover este estado hacia el principio del embudo"));
            subir.Click += (_, _) => Mover(haciaArriba: true);
            Button bajar = SolvaDor.Shared.Controls.IconosDeCodigo.Boton(
                "M7.4 8.6 12 13.2l4.6-4.6L18 10l-6 6-6-6 1.4-1.4Z",
                T("Crm.Estados.Bajar", "Bajar"),
                T("Crm.Estados.Bajar.Tip", "Mover este estado hacia el final del embudo"));
            bajar.Click += (_, _) => Mover(haciaArriba: false);
            _borrar = SolvaDor.Shared.Controls.IconosDeCodigo.Boton(
                "M9 3v1H4v2h1v13a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V6h1V4h-5V3H9m-2 3h10v13H7V6m2 2v9h2V8H9m4 0v9h2V8h-2Z",
                T("Crm.Estados.Borrar", "Borrar"), T("Crm.Estados.Borrar", "Borrar"));
            _borrar.Click += async (_, _) => await BorrarAsync();
            Button cerrar = new()
            {
                Content = T("Crm.Estados.Cerrar", "Cerrar"),
                Margin = new Thickness(12, 0, 0, 0), Height = 32
            };
            cerrar.Click += (_, _) => Close();
            arriba.Children.Add(nuevo);
            arriba.Children.Add(subir);
            arriba.Children.Add(bajar);
            arriba.Children.Add(_borrar);
            arriba.Children.Add(cerrar);

            // ---------- la rejilla ----------
            _rejilla.AutoGenerateColumns = false;
            _rejilla.IsReadOnly = true;
            _rejilla.CanUserReorderColumns = false;
            _rejilla.Margin = new Thickness(12, 4, 12, 4);
            _rejilla.MinHeight = 160;
            _rejilla.Columns.Add(new DataGridTextColumn
            { Header = T("Crm.Estados.Col.Orden", "Orden"), Binding = new Avalonia.Data.Binding("Orden"), Width = new DataGridLength(90) });
            _rejilla.Columns.Add(new DataGridTextColumn
            { Header = T("Crm.Estados.Col.Id", "Código"), Binding = new Avalonia.Data.Binding("Id"), Width = new DataGridLength(155) });
            _rejilla.Columns.Add(new DataGridTextColumn
            { Header = T("Crm.Estados.Col.Nombre", "Nombre"), Binding = new Avalonia.Data.Binding("Nombre"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _rejilla.Columns.Add(new DataGridTextColumn
            { Header = T("Crm.Estados.Col.Probabilidad", "Probabilidad"), Binding = new Avalonia.Data.Binding("Probabilidad"), Width = new DataGridLength(130) });
            // A template column is needed because one cell can show several coloured pills, which
            // a text column cannot do.
            _rejilla.Columns.Add(new DataGridTemplateColumn
            {
                Header = T("Crm.Estados.Col.Marcas", "Marcas"),
                Width = new DataGridLength(190),
                CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<FilaDeEstado>((fila, _) => PintarLasMarcas(fila))
            });
            _rejilla.Columns.Add(new DataGridTextColumn
            {
                Header = T("Crm.Estados.Col.EnUso", "Oportunidades"),
                Binding = new Avalonia.Data.Binding("EnUso"), Width = new DataGridLength(135)
            });
            // This also fires when LimpiarLaFicha sets SelectedItem to null, and AlElegirFila
            // returns early in that case.
            _rejilla.SelectionChanged += (_, _) => AlElegirFila();
            // el que está de baja en gris: se pinta todo el renglón (no solo
            // la columna de activo).
            _rejilla.LoadingRow += (_, e) =>
            {
                if (e.Row.DataContext is not FilaDeEstado fila) return;
                // Both branches assign a value, including a transparent background and normal
                // style, so a row reused for a different item does not keep the grey look of the
                // previous one.
                e.Row.Background = fila.EsDeBaja
                    ? Tenue(GrisDeBaja, 28)
                    : new SolidColorBrush(Color.Parse("#00000000"));
                e.Row.FontStyle = fila.EsDeBaja ? FontStyle.Italic : FontStyle.Normal;
            };

            // ---------- la ficha del que está seleccionado ----------
            Grid ficha = new()
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,180,Auto,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                Margin = new Thickness(12, 4, 12, 4)
            };
            // Places a control in the form grid at the given cell with a uniform margin, and adds
            // it to the form.
            void Campo(Control c, int fila, int col)
            {
                Grid.SetRow(c, fila);
                Grid.SetColumn(c, col);
                c.Margin = new Thickness(0, 3, 8, 3);
                ficha.Children.Add(c);
            }
            Campo(new TextBlock { Text = T("Crm.Estados.Col.Id", "Código"), VerticalAlignment = VerticalAlignment.Center }, 0, 0);
            Campo(_id, 0, 1);
            Campo(new TextBlock { Text = T("Crm.Estados.Col.Nombre", "Nombre"), VerticalAlignment = VerticalAlignment.Center }, 0, 2);
            Campo(_nombre, 0, 3);
            Campo(new TextBlock { Text = T("Crm.Estados.Col.Probabilidad", "Probabilidad"), VerticalAlignment = VerticalAlignment.Center }, 1, 0);
            Campo(_probabilidad, 1, 1);

            _inicial.Content = T("Crm.Estados.Inicial", "Es el estado inicial");
            _ganado.Content = T("Crm.Estados.Ganado", "Cerrado con venta (ganado)");
            _perdido.Content = T("Crm.Estados.Perdido", "Cerrado sin venta (perdido)");
            _activo.Content = T("Crm.Estados.Activo", "Activo");
            StackPanel marcas = new() { Orientation = Orientation.Horizontal, Spacing = 14 };
            marcas.Children.Add(_inicial);
            marcas.Children.Add(_ganado);
            marcas.Children.Add(_perdido);
            marcas.Children.Add(_activo);
            // The four checkboxes share the third row and span all four columns of the form.
            Grid.SetRow(marcas, 2);
            Grid.SetColumn(marcas, 0);
            Grid.SetColumnSpan(marcas, 4);
            marcas.Margin = new Thickness(0, 8, 0, 3);
            ficha.Children.Add(marcas);

            Border fichaBloque = new()
            {
                BorderBrush = new SolidColorBrush(Color.Parse("#E2E8F0")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8),
                Background = Brushes.White,
                Margin = new Thickness(12, 4, 12, 4),
                Child = ficha
            };
            // "Margin" de la ficha por dentro queda en 0: el marco de arriba
            // trae ya su propio margen.
            ficha.Margin = new Thickness(0);

            Button guardar = new Button { Content = T("Crm.Estados.Guardar", "Guardar"), Height = 32, Margin = new Thickness(12, 4, 12, 12), HorizontalAlignment = HorizontalAlignment.Right };
            guardar.Click += async (_, _) => await GuardarAsync();
            TextBlock nota = new()
            {
                Text = T("Crm.Estados.Nota", "Cambiar la probabilidad de un estado solo afecta a las oportunidades nuevas: es lo que se propone al llegar a ese estado. Las que ya existen conservan la suya."),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 0, 12, 14),
                FontStyle = FontStyle.Italic, Foreground = new SolidColorBrush(Color.Parse("#64748B")),
                MinHeight = 44
            };

            // Row 2 is the only star row, so the grid of states takes all the spare height, and
            // the other rows size to their content.
            Grid grid = new() { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto,Auto") };
            void Poner(Control c, int fila)
            {
                Grid.SetRow(c, fila);
                grid.Children.Add(c);
            }
            Poner(arriba, 0);
            Poner(_avisoBloque, 1);
            Poner(_rejilla, 2);
            Poner(fichaBloque, 3);
            Poner(guardar, 4);
            Poner(nota, 5);
            return grid;
        }

        /// <summary>
        /// Las marcas de un estado: ganado / perdido, de baja e inicial. Una
        /// píldora de color por marca en la misma celda de la columna
        /// "Marcas".
        /// </summary>
        private static Control PintarLasMarcas(FilaDeEstado fila)
        {
            // Builds one pill per entry in fila.Marcas, in list order. Each pill has a faint fill
            // (alpha 38 of 255), a stronger border (alpha 90) and text in the full colour. An
            // empty list gives an empty panel.
            StackPanel caja = new() { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0) };

            void Pinta(string texto, Color color)
            {
                Border marca = new()
                {
                    Background = Tenue(color, 38),
                    BorderBrush = Tenue(color, 90),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(7, 1),
                    Child = new TextBlock { Text = texto, FontSize = 11, Foreground = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center }
                };
                caja.Children.Add(marca);
            }

            foreach ((string texto, Color color) in fila.Marcas)
                Pinta(texto, color);
            return caja;
        }

        // ------------------------------------------------------------------
        // Datos
        // ------------------------------------------------------------------

        private void Recargar()
        {
            try
            {
                // Both reads are inside one try block, so a failure in either one skips Pintar and
                // leaves the grid showing whatever it showed before; on first open that is
                // nothing.
                _estados = _repositorio.ObtenerEstados();
                // (Diccionario, Pudo): "no pude contar" no es "nadie usa
                // este estado".
                (_cuantasUsan, _sePudoContar) = _repositorio.CuantasOportunidadesUsan("IdEstado");
            }
            catch (Exception ex)
            {
                // The full exception goes to the incident log, and the user sees a localized
                // explanation followed by the exception message.
                IncidenciaHelper.Registrar("[CRM ESTADOS R754] " + ex);
                Avisar(T("Crm.Estados.NoSePuedeLeer",
                    "No se han podido leer los estados. Las tablas del CRM se crean solas la primera vez que se usan, así que esto suele querer decir que el usuario de la base de datos no puede crearlas.")
                    + "\n" + ex.Message);
                return;
            }
            Pintar();
        }

        private void Pintar()
        {
            // Rebuilds the display rows from _estados and _cuantasUsan, turning flags into
            // coloured marks and numbers into already-formatted text.
            List<FilaDeEstado> filas = new();
            foreach (CrmListaItem e in _estados)
            {
                List<(string Texto, Color Color)> marcas = new();
                // Marks are added in the order initial, won, lost, inactive; that is the
                // left-to-right order of the pills.
                if (e.EsInicial) marcas.Add((T("Crm.Estados.Marca.Inicial", "inicial"), AzulInicial));
                if (e.EsGanado) marcas.Add((T("Crm.Estados.Marca.Ganado", "ganado"), VerdeGanado));
                if (e.EsPerdido) marcas.Add((T("Crm.Estados.Marca.Perdido", "perdido"), RojoPerdido));
                if (!e.Activo) marcas.Add((T("Crm.Estados.Marca.DeBaja", "de baja"), GrisDeBaja));

                // A state with no entry in the count dictionary gets usan = 0.
                _cuantasUsan.TryGetValue(e.Id, out int usan);
                // The probability is formatted with at most one decimal in the current culture, so
                // 62.5 shows as "62,5 %" under a Spanish culture and 40 shows as "40 %".
                filas.Add(new FilaDeEstado
                {
                    Id = e.Id, Orden = e.Orden, Nombre = e.Nombre,
                    Probabilidad = (e.Probabilidad).ToString("0.#", CultureInfo.CurrentCulture) + " %",
                    Marcas = marcas, EsDeBaja = !e.Activo,
                    EnUso = _sePudoContar ? usan.ToString(CultureInfo.CurrentCulture) : T("Crm.Estados.NoSeSabe", "?"),
                });
            }
            _rejilla.ItemsSource = filas;
            // The Delete button is enabled only when the counts are known. BorrarAsync repeats the
            // same check.
            _borrar.IsEnabled = _sePudoContar;
            if (!_sePudoContar)
            {
                Avisar(T("Crm.Estados.NoSePuedeContar",
                    "No se ha podido comprobar cuántas oportunidades usa cada estado, así que no se puede borrar ninguno: borrar uno en uso dejaría esas oportunidades sin estado. Lo demás funciona igual."));
            }
        }

        /// <summary>Al elegir uno en la lista, rellena la ficha con lo que tiene.</summary>
        private void AlElegirFila()
        {
            // Rows are matched back to their CrmListaItem by Id, ignoring case. If the row is no
            // longer in _estados, the form is left unchanged.
            if (_rejilla.SelectedItem is not FilaDeEstado fila) return;
            CrmListaItem? e = _estados.FirstOrDefault(x => string.Equals(x.Id, fila.Id, StringComparison.OrdinalIgnoreCase));
            if (e == null) return;

            // _idEnEdicion and _probabilidadAntes are what later decide, in GuardarAsync, whether
            // this state is replaced and whether to warn about the probability change.
            _idEnEdicion = e.Id;
            _probabilidadAntes = e.Probabilidad;
            _id.Text = e.Id;
            _id.IsEnabled = false; // no se le cambia el identificador a uno que ya existe
            _nombre.Text = e.Nombre;
            _probabilidad.Text = e.Probabilidad.ToString("0.#", CultureInfo.CurrentCulture);
            _inicial.IsChecked = e.EsInicial;
            _ganado.IsChecked = e.EsGanado;
            _perdido.IsChecked = e.EsPerdido;
            _activo.IsChecked = e.Activo;
            // Clears any warning left from a previous action once a state is chosen.
            Avisar("");
        }

        private void LimpiarLaFicha()
        {
            _idEnEdicion = "";
            // For a new state, -1 is used here instead of a real earlier probability. It is the
            // value passed to HayQueAvisarDeLaProbabilidad when saving one.
            _probabilidadAntes = -1;
            _id.Text = "";
            _id.IsEnabled = true;
            _nombre.Text = "";
            _probabilidad.Text = "0";
            _inicial.IsChecked = false;
            _ganado.IsChecked = false;
            _perdido.IsChecked = false;
            _activo.IsChecked = true;
            // Clearing the selection lets the same state be picked again afterwards and fire
            // SelectionChanged.
            _rejilla.SelectedItem = null;
            Avisar("");
        }

        private void Avisar(string texto)
        {
            _aviso.Text = texto;
            // Empty text hides the whole strip, icon included.
            _avisoBloque.IsVisible = texto.Length > 0;
        }

        private ReglasConfiguracionDelCrm.EstadoQueSeEdita DeLaFicha()
        {
            // If the text does not parse, prob stays 0. Parsing uses the current culture, so under
            // a Spanish culture "62,5" gives 62.5.
            decimal.TryParse((_probabilidad.Text ?? "").Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out decimal prob);
            // For example, with four loaded states a new code gets Orden 50, while a code that
            // already exists keeps its stored order.
            return new ReglasConfiguracionDelCrm.EstadoQueSeEdita
            {
                Id = (_id.Text ?? "").Trim(),
                Nombre = (_nombre.Text ?? "").Trim(),
                // el orden no se escribe: el que ya tuviera, o el del final si
                // es uno nuevo. Ordenarlos es lo de "Subir" y "Bajar".
                Orden = _estados.FirstOrDefault(x => string.Equals(x.Id, (_id.Text ?? "").Trim(), StringComparison.OrdinalIgnoreCase))?.Orden ?? (_estados.Count + 1) * 10,
                Probabilidad = prob,
                EsInicial = _inicial.IsChecked == true,
                EsGanado = _ganado.IsChecked == true,
                EsPerdido = _perdido.IsChecked == true,
                Activo = _activo.IsChecked == true,
            };
        }

        /// <summary>
        /// Copies a stored state into the shape the rule checks take, so that they can be given the
        /// whole current list.
        /// </summary>
        private static ReglasConfiguracionDelCrm.EstadoQueSeEdita ComoRegla(CrmListaItem e) => new()
        { Id = e.Id, Nombre = e.Nombre, Orden = e.Orden, Probabilidad = e.Probabilidad, EsInicial = e.EsInicial, EsGanado = e.EsGanado, EsPerdido = e.EsPerdido, Activo = e.Activo };

        /// <summary>
        /// Cómo quedaría la lista si se guardara éste: uno solo de "inicial",
        /// y si el que se está editando ya existe se sustituye por la ficha, si
        /// no se añade.
        /// </summary>
        private List<ReglasConfiguracionDelCrm.EstadoQueSeEdita> ComoQuedaria(ReglasConfiguracionDelCrm.EstadoQueSeEdita editado)
        {
            // Builds the full list as it would be after saving. For example, with states A
            // (initial), B and C, editing B and marking it initial gives A (not initial), B from
            // the form, and C.
            List<ReglasConfiguracionDelCrm.EstadoQueSeEdita> lista = new();
            bool estaba = false;
            foreach (CrmListaItem pos in _estados)
            {
                // A state is replaced only while editing an existing one. With _idEnEdicion empty,
                // a new state whose code matches an existing one is appended next to it, and the
                // rule check sees both.
                if (_idEnEdicion.Length > 0 && string.Equals(pos.Id, editado.Id, StringComparison.OrdinalIgnoreCase))
                {
                    lista.Add(editado);
                    estaba = true;
                    continue;
                }
                // When the edited state is marked initial, every other state loses its initial
                // flag; otherwise each keeps its own.
                lista.Add(new ReglasConfiguracionDelCrm.EstadoQueSeEdita
                {
                    Id = pos.Id, Nombre = pos.Nombre, Orden = pos.Orden, Probabilidad = pos.Probabilidad,
                    EsInicial = editado.EsInicial && pos.EsInicial ? false : pos.EsInicial, // uno solo de inicial
                    EsGanado = pos.EsGanado, EsPerdido = pos.EsPerdido, Activo = pos.Activo
                });
            }
            // Reached for new states, and also when the edited code is no longer among the loaded
            // states.
            if (!estaba)
            {
                lista.Add(editado);
            }
            return lista;
        }

        /// <summary>
        /// Validates the would-be list, optionally confirms a probability change for a state in
        /// use, saves every state in that list, then clears the form and reloads.
        /// </summary>
        private async Task GuardarAsync()
        {
            ReglasConfiguracionDelCrm.EstadoQueSeEdita editado = DeLaFicha();
            List<ReglasConfiguracionDelCrm.EstadoQueSeEdita> quedaria = ComoQuedaria(editado);
            ReglasConfiguracionDelCrm.Veredicto veredicto = ReglasConfiguracionDelCrm.PuedeGuardarseElEstado(editado, quedaria);
            // The rule code returns a reason code, and ExplicarMotivo turns it into the message
            // shown in the warning strip.
            if (!veredicto.SePuede) { Avisar(ExplicarMotivo(veredicto.Motivo)); return; }

            // A new code has no count entry, so usan is 0 for it.
            _cuantasUsan.TryGetValue(editado.Id, out int usan);
            if (ReglasConfiguracionDelCrm.HayQueAvisarDeLaProbabilidad(_probabilidadAntes, editado.Probabilidad, usan))
            {
                bool seguir = await DialogService.PreguntarSiNoAsync(this,
                    T("Crm.Estados.Titulo", "Estados del embudo"),
                    string.Format(CultureInfo.CurrentCulture,
                        T("Crm.Estados.AvisoProbabilidad",
                            "Hay {0} oportunidades en este estado y NO se les va a cambiar la probabilidad: la del estado es solo la que se propone al llegar. ¿Guardo igualmente?"), usan),
                    T("Crm.Estados.Guardar", "Guardar"), T("Crm.Estados.Cancelar", "Cancelar"));
                if (!seguir) return;
            }

            try
            {
                // Every state in the would-be list is saved, not only the edited one. This is how
                // the initial flag cleared on other states in ComoQuedaria gets stored.
                foreach (ReglasConfiguracionDelCrm.EstadoQueSeEdita estado in quedaria)
                {
                    _repositorio.GuardarEstado(new CrmListaItem
                    {
                        Id = estado.Id, Nombre = estado.Nombre, Orden = estado.Orden, Probabilidad = estado.Probabilidad,
                        EsInicial = estado.EsInicial, EsGanado = estado.EsGanado, EsPerdido = estado.EsPerdido, Activo = estado.Activo,
                    });
                }
            }
            catch (Exception ex)
            {
                IncidenciaHelper.Registrar("[CRM ESTADOS R754] guardar: " + ex);
                await DialogService.MostrarErrorAsync(this, T("Crm.Estados.Titulo", "Estados del embudo"), ex.Message);
                return;
            }
            // The form is cleared before the reload so any warning from the reload stays
            // visible and the grid shows what was actually stored.
            LimpiarLaFicha();
            Recargar();
        }

        private async Task BorrarAsync()
        {
            // Nothing to delete while the form holds a new, unsaved state.
            if (_idEnEdicion.Length == 0) return; // está escribiendo uno nuevo: nada que borrar
            // The Delete button is already disabled in this case, but the guard here keeps the
            // rule even if the method is reached another way.
            if (!_sePudoContar)
            {
                Avisar(T("Crm.Estados.NoSePuedeContar",
                    "No se ha podido comprobar cuántas oportunidades usa cada estado, así que no se puede borrar ninguno: borrar uno en uso dejaría esas oportunidades sin estado. Lo demás funciona igual."));
                return;
            }

            CrmListaItem? seleccionado = _estados.FirstOrDefault(x => string.Equals(x.Id, _idEnEdicion, StringComparison.OrdinalIgnoreCase));
            if (seleccionado == null) return;
            _cuantasUsan.TryGetValue(seleccionado.Id, out int usan);
            // The delete check gets the selected state, the whole current list and its usage
            // count, so it can refuse for reasons such as opportunities in use or the list rules.
            ReglasConfiguracionDelCrm.Veredicto veredicto =
                ReglasConfiguracionDelCrm.PuedeBorrarseElEstado(ComoRegla(seleccionado), _estados.Select(ComoRegla).ToList(), usan);

            if (!veredicto.SePuede)
            {
                // Deactivation is offered only when the verdict names it as the alternative and
                // the deactivation check on the current list also passes. Any other refusal is
                // just explained in the warning strip.
                if (veredicto.EnSuLugar == "DAR_DE_BAJA" && ReglasConfiguracionDelCrm.PuedeDarseDeBajaElEstado(ComoRegla(seleccionado), _estados.Select(ComoRegla).ToList()).SePuede)
                {
                    bool confirma = await DialogService.PreguntarSiNoAsync(this,
                        T("Crm.Estados.Titulo", "Estados del embudo"),
                        ExplicarMotivo(veredicto.Motivo) + "\n\n" + T("Crm.Estados.OfrecerBaja",
                            "Puedo darlo de baja: desaparece de donde se elige y las oportunidades que ya están en él se quedan como están."),
                        T("Crm.Estados.DarDeBaja", "Dar de baja"), T("Crm.Estados.Cancelar", "Cancelar"));
                    if (!confirma) return;
                    // The flag is changed on the object held in _estados and that object is saved.
                    // The reload that follows replaces the whole list.
                    seleccionado.Activo = false;
                    try { _repositorio.GuardarEstado(seleccionado); }
                    catch (Exception bajaEx)
                    {
                        IncidenciaHelper.Registrar("[CRM ESTADOS R754] baja: " + bajaEx);
                        await DialogService.MostrarErrorAsync(this, T("Crm.Estados.Titulo", "Estados del embudo"), bajaEx.Message);
                        return;
                    }
                    LimpiarLaFicha();
                    Recargar();
                    return;
                }
                Avisar(ExplicarMotivo(veredicto.Motivo));
                return;
            }

            // The confirmation shows the state's name rather than its code.
            bool seguir = await DialogService.PreguntarSiNoAsync(this,
                T("Crm.Estados.Titulo", "Estados del embudo"),
                string.Format(CultureInfo.CurrentCulture, T("Crm.Estados.ConfirmarBorrado", "¿Borro el estado «{0}»?"), seleccionado.Nombre),
                T("Crm.Estados.Borrar", "Borrar"), T("Crm.Estados.Cancelar", "Cancelar"));
            if (!seguir) return;

            try { _repositorio.BorrarEstado(seleccionado.Id); }
            catch (Exception borrarEx)
            {
                IncidenciaHelper.Registrar("[CRM ESTADOS R754] borrar: " + borrarEx);
                await DialogService.MostrarErrorAsync(this, T("Crm.Estados.Titulo", "Estados del embudo"), borrarEx.Message);
                return;
            }
            // After a successful delete the form is emptied before reloading, the same order used
            // after a save.
            LimpiarLaFicha();
            Recargar();
        }

        /// <summary>
        /// Mueve un estado un puesto arriba o abajo
        /// (<see cref="ReglasConfiguracionDelCrm.Mover"/>).
        /// </summary>
        private void Mover(bool haciaArriba)
        {
            // Moving needs a selected existing state, and _idEnEdicion is empty otherwise.
            if (_idEnEdicion.Length == 0) return;
            // The rule code returns the full list with the new orders, and all of it is written in
            // one call to the repository.
            List<ReglasConfiguracionDelCrm.EstadoQueSeEdita> recolocados = ReglasConfiguracionDelCrm.Mover(
                _estados.Select(ComoRegla).ToList(), _idEnEdicion, haciaArriba);

            try
            {
                _repositorio.GuardarElOrdenDeLosEstados(
                    recolocados.Select(e => new CrmListaItem { Id = e.Id, Nombre = e.Nombre, Orden = e.Orden, Probabilidad = e.Probabilidad, EsInicial = e.EsInicial, EsGanado = e.EsGanado, EsPerdido = e.EsPerdido, Activo = e.Activo }).ToList());
            }
            catch (Exception ex)
            {
                IncidenciaHelper.Registrar("[CRM ESTADOS R754] orden: " + ex);
                // On failure the error shows in the warning strip instead of a dialog, and the
                // grid is not reloaded.
                Avisar(ex.Message);
                return;
            }

            // Recargar does not clear the form, so _idEnEdicion still names the moved state.
            // Selecting it again fires SelectionChanged and refills the form from the reloaded
            // data.
            Recargar();
            SeleccionarPorId(_idEnEdicion);
        }

        private void SeleccionarPorId(string id)
        {
            // ItemsSource is the List<FilaDeEstado> set in Pintar; before the first successful
            // Pintar it is null and nothing is selected.
            if (_rejilla.ItemsSource is not IEnumerable<FilaDeEstado> filas) return;
            foreach (FilaDeEstado fila in filas)
            {
                if (string.Equals(fila.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    _rejilla.SelectedItem = fila;
                    return;
                }
            }
        }

        /// <summary>
        /// Maps the reason codes returned by ReglasConfiguracionDelCrm to localized messages; any
        /// code not listed gets the generic text.
        /// </summary>
        private static string ExplicarMotivo(string motivo) => motivo switch
        {
            "SIN_INICIAL" => T("Crm.Estados.Error.SinInicial", "Tiene que haber un estado inicial: es donde nace una oportunidad nueva."),
            "DOS_INICIALES" => T("Crm.Estados.Error.DosIniciales", "Solo puede haber un estado inicial. Marca el nuevo y el otro se desmarca solo."),
            "SIN_GANADO" => T("Crm.Estados.Error.SinGanado", "Tiene que haber al menos un estado de «ganado», o no se podrá cerrar ninguna venta."),
            "SIN_PERDIDO" => T("Crm.Estados.Error.SinPerdido", "Tiene que haber al menos un estado de «perdido», o no se podrá apuntar por qué se pierde."),
            "TIENE_OPORTUNIDADES" => T("Crm.Estados.Error.EnUso", "No se puede borrar: hay oportunidades en este estado y se quedarían sin estado."),
            "ES_EL_ULTIMO_ABIERTO" => T("Crm.Estados.Error.UltimoAbierto", "Es el único estado abierto que queda: sin ninguno, el embudo se queda sin tramos."),
            "SIN_NOMBRE" => T("Crm.Estados.Error.SinNombre", "Hace falta un nombre."),
            "ID_REPETIDO" => T("Crm.Estados.Error.IdRepetido", "Ya hay otro estado con ese código."),
            "PROBABILIDAD_FUERA" => T("Crm.Estados.Error.Probabilidad", "La probabilidad va de 0 a 100."),
            "GANADO_Y_PERDIDO" => T("Crm.Estados.Error.GanadoYPerdido", "Un estado no puede ser ganado y perdido a la vez: no se sabría si esa venta cuenta."),
            _ => T("Crm.Estados.Error.Generico", "No se puede hacer."),
        };

        /// <summary>Un color con menos intensidad, para los fondos de las marcas.</summary>
        private static SolidColorBrush Tenue(Color color, byte alfa)
            => new(Color.FromArgb(alfa, color.R, color.G, color.B));

        /// <summary>
        /// A display-only row for the grid. Texts are already formatted, and the flags are reduced
        /// to what the grid needs: the marks to draw and whether the row is shown as inactive.
        /// </summary>
        private sealed class FilaDeEstado
        {
            public string Id { get; init; } = "";
            public int Orden { get; init; }
            public string Nombre { get; init; } = "";
            /// <summary>
            /// Kept as text with the " %" suffix already added, so the grid column shows it as is.
            /// </summary>
            public string Probabilidad { get; init; } = "";
            public List<(string Texto, Color Color)> Marcas { get; init; } = new();
            public bool EsDeBaja { get; init; }
            /// <summary>
            /// Holds the count as text, or "?" when the counts could not be read.
            /// </summary>
            public string EnUso { get; init; } = "";
        }
    }
}
