/*
 * Edits the per-user, per-company permission overrides laid over a fixed catalog of forms and
 * options. On open, users and companies are loaded off the UI thread and the first of each is
 * selected. RecargarArbolAsync then builds a fresh tree of EstadoNodo with default state and
 * applies the stored overrides, matched by their (form, sub, item) key. It renders the tree as
 * nested Expanders. Every checkbox or level change is written at once through GuardarNodoAsync,
 * which deletes the row when the node is back at its default. The shared _cargando flag keeps
 * rebuilds from writing and postpones context reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Seguridad.Models;
using SolvaDor.Modules.Seguridad.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Seguridad.Views
{
    /// <summary>
    /// Ventana "Privilegios sobre el programa": asignación por usuario y empresa de visibilidad y nivel
    /// (C/A/M/T, o solo consulta/todos) en el árbol de formularios y opciones, con perfiles preconfigurados
    /// por grupo funcional y restauración a acceso total. Cada cambio se guarda inmediatamente, sin botón Guardar.</summary>
    public partial class PrivilegiosWindow : Window
    {
        /// <summary>
        /// Every repository call is run through Task.Run so database work stays off the UI thread.
        /// </summary>
        private readonly PermisosRepository _repository = new PermisosRepository();

        private List<UsuarioRegistro> _usuarios = new();
        private List<EmpresaInfo> _empresas = new();
        /// <summary>
        /// Replaced on every reload; the row controls of the current tree capture these nodes
        /// directly.
        /// </summary>
        private List<EstadoNodo> _raiz = new();
        private bool _cargando; // evita guardados en cascada mientras se rellena el árbol
        /// <summary>
        /// Consumed in the finally block of RecargarArbolAsync, so any number of context changes
        /// during one reload cause exactly one extra reload.
        /// </summary>
        private bool _recargaPendiente; // contexto cambiado durante una recarga en curso

        /// <summary>Estado editable local de un nodo (visibilidad/nivel), independiente de la BD hasta que se guarda.</summary>
        private sealed class EstadoNodo
        {
            public required NodoPermiso Catalogo { get; init; }
            /// <summary>
            /// Visible true and level "T" are the state a node has when no override row exists;
            /// GuardarNodoAsync deletes the row whenever a node returns to these values.
            /// </summary>
            public bool Visible { get; set; } = true;
            public string Nivel { get; set; } = "T";
            public EstadoNodo? Padre { get; init; }
            public List<EstadoNodo> Hijos { get; } = new();
            /// <summary>
            /// The same key indexes nodes when overrides are loaded and identifies the row when
            /// saving, so both paths address the same database record.
            /// </summary>
            public (int Formulario, int Sub, int Item) ClaveAlmacenamiento() => CatalogoPermisos.ClaveDe(Catalogo);
            public EstadoNodo Top => Padre?.Top ?? this;
        }

        /// <summary>Opción del desplegable de nivel de consulta (código y texto ya localizado en el momento de construir la fila).</summary>
        private sealed record NivelOpcion(string Codigo, string Texto);

        // Código de nivel + clave de traducción del texto del desplegable.
        private static readonly (string Codigo, string ClaveTexto)[] NivelesPermiso = new[]
        {
            ("C", "Privilegios.Nivel.SoloConsulta"),
            ("A", "Privilegios.Nivel.ConsultaAnadir"),
            ("M", "Privilegios.Nivel.ConsultaAnadirModificar"),
            ("T", "Privilegios.Nivel.Todos")
        };

        public PrivilegiosWindow()
        {
            InitializeComponent();
            // The load runs on every Opened event; CargarInicialAsync handles its own errors with
            // a dialog.
            Opened += async (_, __) => await CargarInicialAsync();
        }

        // ---------- Carga de contextos (usuario + empresa) y del árbol ----------

        private async Task CargarInicialAsync()
        {
            try
            {
                // The two loads run one after the other; if either throws, the dialog is shown and
                // the combos and tree stay empty.
                _usuarios = await Task.Run(() => _repository.ObtenerUsuarios());
                _empresas = await Task.Run(() => _repository.ObtenerEmpresas());
            }
            catch (Exception ex)
            {
                await DialogService.MostrarErrorAsync(this, LanguageService.T("Seguridad.Privilegios.Titulo"), ex.Message);
                return;
            }

            UsuarioCombo.ItemsSource = _usuarios;
            EmpresaCombo.ItemsSource = _empresas;
            // With an empty list nothing is selected, and the reload below only clears the panel.
            if (_usuarios.Count > 0) UsuarioCombo.SelectedIndex = 0;
            if (_empresas.Count > 0) EmpresaCombo.SelectedIndex = 0;

            await RecargarArbolAsync();
        }

        /// <summary>
        /// A user or company change while a rebuild is running would otherwise start a second,
        /// overlapping rebuild.
        /// </summary>
        private async void ContextoCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Selection changes fired while the tree is loading are deferred until it finishes.
            if (_cargando)
            {
                _recargaPendiente = true;
                return;
            }
            await RecargarArbolAsync();
        }

        /// <summary>
        /// Builds a brand-new tree from the catalog on each call, plus a dictionary from storage
        /// key to node used to apply overrides.
        /// </summary>
        private (List<EstadoNodo> Raiz, Dictionary<(int, int, int), EstadoNodo> Indice) ConstruirEstadoInicial()
        {
            var indice = new Dictionary<(int, int, int), EstadoNodo>();
            var raiz = CatalogoPermisos.Obtener().Select(n => ConstruirNodo(n, null, indice)).ToList();
            return (raiz, indice);
        }

        /// <summary>
        /// Depth-first recursion; the parent is indexed before its children. If two catalog nodes
        /// share a key, the one built later replaces the earlier in the index.
        /// </summary>
        private EstadoNodo ConstruirNodo(NodoPermiso catalogo, EstadoNodo? padre, Dictionary<(int, int, int), EstadoNodo> indice)
        {
            var nodo = new EstadoNodo { Catalogo = catalogo, Padre = padre };
            indice[nodo.ClaveAlmacenamiento()] = nodo;
            foreach (var hijo in catalogo.Hijos) nodo.Hijos.Add(ConstruirNodo(hijo, nodo, indice));
            return nodo;
        }

        private async Task RecargarArbolAsync()
        {
            // Without both a user and a company there is no context to read, so the tree is just
            // cleared.
            if (UsuarioCombo.SelectedItem is not UsuarioRegistro usuario ||
                EmpresaCombo.SelectedItem is not EmpresaInfo empresa)
            {
                ArbolPanel.Children.Clear();
                return;
            }

            // While this is set, the change handlers do nothing and the context combos only defer
            // a reload, so rebuilding the tree never writes back to the database.
            _cargando = true;
            try
            {
                var (raiz, indice) = ConstruirEstadoInicial();
                _raiz = raiz;

                List<PermisoRegistro> overrides;
                try
                {
                    // If the override load fails, the error is shown and the tree is still drawn
                    // with defaults: everything visible and every form at "T".
                    overrides = await Task.Run(() => _repository.ObtenerPermisos(empresa.Codigo, usuario.IdUsuario));
                }
                catch (Exception ex)
                {
                    await DialogService.MostrarErrorAsync(this, LanguageService.T("Seguridad.Privilegios.Titulo"), ex.Message);
                    overrides = new List<PermisoRegistro>();
                }

                foreach (var registro in overrides)
                {
                    // Rows whose key is not in the catalog are skipped.
                    if (!indice.TryGetValue((registro.CodFormulario, registro.CodSubFormulario, registro.CodItemSubFormulario), out var nodo)) continue;
                    // Form rows hold the level code itself. For any other node, only "0" means
                    // hidden and any other code leaves it visible. For example, a row for (5, 2,
                    // 0) with "0" unchecks that option.
                    if (nodo.Catalogo.Tipo == TipoNodoPermiso.Formulario)
                    {
                        nodo.Nivel = registro.CodPermiso;
                    }
                    else
                    {
                        nodo.Visible = registro.CodPermiso != "0";
                    }
                }

                // The controls are created while _cargando is still true, so change events raised
                // by their initial values are ignored by the change handlers.
                ArbolPanel.Children.Clear();
                foreach (var nodo in _raiz) ArbolPanel.Children.Add(ConstruirFila(nodo, 0));
            }
            finally
            {
                // Reset in finally so a failed rebuild does not leave the window refusing every
                // edit; the pending reload then runs through a recursive call.
                _cargando = false;
                if (_recargaPendiente)
                {
                    _recargaPendiente = false;
                    await RecargarArbolAsync();
                }
            }
        }

        /// <summary>
        /// Leaves are plain rows and nodes with children become Expanders; each level indents 18
        /// units, so depth 2 gets a left margin of 36.
        /// </summary>
        private Control ConstruirFila(EstadoNodo nodo, int profundidad)
        {
            Control contenido = ConstruirContenidoCabecera(nodo);

            if (nodo.Hijos.Count == 0)
            {
                contenido.Margin = new Thickness(profundidad * 18, 2, 0, 2);
                return contenido;
            }

            var hijos = new StackPanel { Spacing = 2 };
            foreach (var hijo in nodo.Hijos) hijos.Children.Add(ConstruirFila(hijo, profundidad + 1));

            var expander = new Expander { Header = contenido, Content = hijos, Margin = new Thickness(profundidad * 18, 0, 0, 0) };
            return expander;
        }

        private Control ConstruirContenidoCabecera(EstadoNodo nodo)
        {
            var cabecera = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };

            switch (nodo.Catalogo.Tipo)
            {
                case TipoNodoPermiso.Visibilidad:
                    var casilla = new CheckBox { IsChecked = nodo.Visible, Content = nodo.Catalogo.Texto };
                    // The handler captures this node and checkbox, so toggling it saves that
                    // single node immediately.
                    casilla.IsCheckedChanged += async (_, __) => await CambiarVisibilidadAsync(nodo, casilla.IsChecked == true);
                    cabecera.Children.Add(casilla);
                    break;

                case TipoNodoPermiso.Formulario:
                    cabecera.Children.Add(new TextBlock { Text = nodo.Catalogo.Texto, FontWeight = Avalonia.Media.FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
                    // Texts are localized when the row is built, so they follow the current
                    // language only after a rebuild.
                    var opciones = NivelesPermiso.Select(n => new NivelOpcion(n.Codigo, LanguageService.T(n.ClaveTexto))).ToList();
                    var combo = new ComboBox
                    {
                        Width = 190,
                        ItemsSource = opciones,
                        DisplayMemberBinding = new Avalonia.Data.Binding("Texto"),
                        SelectedItem = opciones.FirstOrDefault(o => o.Codigo == nodo.Nivel) ?? opciones[^1]
                    };
                    combo.SelectionChanged += async (_, __) =>
                    {
                        if (combo.SelectedItem is NivelOpcion opcion) await CambiarNivelAsync(nodo, opcion.Codigo);
                    };
                    cabecera.Children.Add(combo);
                    break;

                // Group nodes get only a label; they have no state of their own and are never
                // saved by the row controls.
                default: // grupo
                    cabecera.Children.Add(new TextBlock { Text = nodo.Catalogo.Texto, FontWeight = Avalonia.Media.FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
                    break;
            }

            return cabecera;
        }

        // ---------- Guardado inmediato de un cambio concreto ----------

        private async Task CambiarVisibilidadAsync(EstadoNodo nodo, bool visible)
        {
            // Ignores events raised while the tree is being rebuilt.
            if (_cargando) return;
            nodo.Visible = visible;
            await GuardarNodoAsync(nodo);
        }

        private async Task CambiarNivelAsync(EstadoNodo nodo, string nivel)
        {
            if (_cargando) return;
            nodo.Nivel = nivel;
            await GuardarNodoAsync(nodo);
        }

        /// <summary>Persiste el estado de un nodo: un formulario guarda su nivel (o se borra si es el nivel Todos,
        /// para aplicar el defecto); una opción oculta se guarda como no visible y una visible se borra.</summary>
        private async Task GuardarNodoAsync(EstadoNodo nodo)
        {
            // Without a selected context the change stays only in the local node.
            if (EmpresaCombo.SelectedItem is not EmpresaInfo empresa ||
                UsuarioCombo.SelectedItem is not UsuarioRegistro usuario)
            {
                return;
            }

            var (formulario, sub, item) = nodo.ClaveAlmacenamiento();
            bool esFormulario = nodo.Catalogo.Tipo == TipoNodoPermiso.Formulario;
            // Example: a form set to "M" stores a row with "M", and set back to "T" its row is
            // deleted. An unchecked option stores "0", and checking it again deletes the row.
            bool borrar = esFormulario ? nodo.Nivel == "T" : nodo.Visible;

            try
            {
                if (borrar)
                {
                    await Task.Run(() => _repository.BorrarPermiso(empresa.Codigo, usuario.IdUsuario, formulario, sub, item));
                }
                else
                {
                    string valor = esFormulario ? nodo.Nivel : "0";
                    await Task.Run(() => _repository.GuardarPermiso(new PermisoRegistro
                    {
                        CodEmpresa = empresa.Codigo,
                        CodUsuario = usuario.IdUsuario,
                        CodFormulario = formulario,
                        CodSubFormulario = sub,
                        CodItemSubFormulario = item,
                        CodPermiso = valor
                    }));
                }
            }
            catch (Exception ex)
            {
                // The local node keeps the new value even though the write failed; only the error
                // is shown.
                await DialogService.MostrarErrorAsync(this, LanguageService.T("Seguridad.Privilegios.Titulo"), DbEngineHelper.ExtraerDetalleError(ex));
            }
        }

        // ---------- Perfiles preconfigurados y restauración a acceso total ----------

        private static IEnumerable<EstadoNodo> Aplanar(IEnumerable<EstadoNodo> nodos)
        {
            // Lazy pre-order walk: each node is yielded before all of its descendants.
            foreach (var nodo in nodos)
            {
                yield return nodo;
                foreach (var hijo in Aplanar(nodo.Hijos)) yield return hijo;
            }
        }

        /// <summary>
        /// Touches only the children of the first Grupo root and the Formulario roots; deeper nodes
        /// keep their current state. Nodes are saved one by one, and a failed save shows its error
        /// and the loop goes on.
        /// </summary>
        private async Task AplicarPerfilAsync(GrupoPerfil perfil, string claveNombrePerfil)
        {
            if (EmpresaCombo.SelectedItem is not EmpresaInfo || UsuarioCombo.SelectedItem is not UsuarioRegistro) return;

            bool confirmado = await DialogService.PreguntarSiNoAsync(
                this,
                LanguageService.T("Seguridad.Privilegios.ConfirmarPerfilTitulo"),
                string.Format(LanguageService.T("Seguridad.Privilegios.ConfirmarPerfilMensaje"), LanguageService.T(claveNombrePerfil)),
                LanguageService.T("Seguridad.Privilegios.BotonAplicar"),
                LanguageService.T("Common.Cancel"));
            if (!confirmado) return;

            // Lo global y lo del perfil queda accesible; lo demás, oculto o en solo consulta.
            var nodosGlobales = _raiz.FirstOrDefault(n => n.Catalogo.Tipo == TipoNodoPermiso.Grupo);
            var aAplicar = new List<EstadoNodo>();
            if (nodosGlobales != null) aAplicar.AddRange(nodosGlobales.Hijos);
            aAplicar.AddRange(_raiz.Where(n => n.Catalogo.Tipo == TipoNodoPermiso.Formulario));

            foreach (var nodo in aAplicar)
            {
                // Nodes of the Global group or of the chosen profile keep full access; all others
                // become read-only forms or hidden options.
                bool esPerfil = nodo.Catalogo.Grupo == GrupoPerfil.Global || nodo.Catalogo.Grupo == perfil;
                if (nodo.Catalogo.Tipo == TipoNodoPermiso.Formulario)
                {
                    nodo.Nivel = esPerfil ? "T" : "C";
                }
                else
                {
                    nodo.Visible = esPerfil;
                }
                await GuardarNodoAsync(nodo);
            }

            // Reloads from the database so the tree shows what was actually stored, including any
            // failed writes.
            await RecargarArbolAsync();
        }

        private async void PerfilCompras_Click(object? sender, RoutedEventArgs e) =>
            await AplicarPerfilAsync(GrupoPerfil.Compras, "Seguridad.Privilegios.PerfilCompras");

        private async void PerfilVentas_Click(object? sender, RoutedEventArgs e) =>
            await AplicarPerfilAsync(GrupoPerfil.Ventas, "Seguridad.Privilegios.PerfilVentas");

        private async void PerfilContabilidad_Click(object? sender, RoutedEventArgs e) =>
            await AplicarPerfilAsync(GrupoPerfil.Contabilidad, "Seguridad.Privilegios.PerfilContabilidad");

        /// <summary>
        /// Deleting every row for the pair gives the default state, which is full access
        /// everywhere.
        /// </summary>
        private async void AccesoTodo_Click(object? sender, RoutedEventArgs e)
        {
            if (EmpresaCombo.SelectedItem is not EmpresaInfo empresa || UsuarioCombo.SelectedItem is not UsuarioRegistro usuario) return;

            bool confirmado = await DialogService.PreguntarSiNoAsync(
                this,
                LanguageService.T("Seguridad.Privilegios.AccesoTodo"),
                LanguageService.T("Seguridad.Privilegios.ConfirmarTodoMensaje"),
                LanguageService.T("Seguridad.Privilegios.BotonAplicar"),
                LanguageService.T("Common.Cancel"));
            if (!confirmado) return;

            try
            {
                await Task.Run(() => _repository.BorrarTodosLosPermisos(empresa.Codigo, usuario.IdUsuario));
            }
            catch (Exception ex)
            {
                await DialogService.MostrarErrorAsync(this, LanguageService.T("Seguridad.Privilegios.Titulo"), ex.Message);
            }

            // Reloads even when the delete failed, so the tree matches the database.
            await RecargarArbolAsync();
        }

        private async void AccesoNada_Click(object? sender, RoutedEventArgs e)
        {
            if (EmpresaCombo.SelectedItem is not EmpresaInfo || UsuarioCombo.SelectedItem is not UsuarioRegistro) return;

            bool confirmado = await DialogService.PreguntarSiNoAsync(
                this,
                LanguageService.T("Seguridad.Privilegios.AccesoNada"),
                LanguageService.T("Seguridad.Privilegios.ConfirmarNadaMensaje"),
                LanguageService.T("Seguridad.Privilegios.BotonAplicar"),
                LanguageService.T("Common.Cancel"));
            if (!confirmado) return;

            // Unlike the profiles, this walks the whole tree. Every non-group node is saved: forms
            // as "C" rows and options as "0" rows.
            foreach (var nodo in Aplanar(_raiz))
            {
                if (nodo.Catalogo.Tipo == TipoNodoPermiso.Grupo) continue;
                if (nodo.Catalogo.Tipo == TipoNodoPermiso.Formulario) nodo.Nivel = "C";
                else nodo.Visible = false;
                await GuardarNodoAsync(nodo);
            }

            await RecargarArbolAsync();
        }

        /// <summary>
        /// Nothing is pending on close, because every change has already been saved.
        /// </summary>
        private void SalirButton_Click(object? sender, RoutedEventArgs e) => Close();
    }
}
