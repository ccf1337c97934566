/*
 * Maintains the sections table in a three-tab window. The grid on the first tab lists every
 * section read from the repository, and selecting one fills the header and numeric text boxes and
 * loads that section's print documents into the third tab. The toolbar switches edit mode through
 * SetEditing. Aceptar then builds a Seccion from the text boxes and inserts or updates it, reloads
 * everything and selects the saved code again. The fields _selected, _original, _editing, _isNew
 * and _seleccionando carry that state between handlers. Print documents are edited in a modal
 * detail dialog, which receives a list of local printers read in the background.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Tablas.Secciones.Models;
using SolvaDor.Modules.Tablas.Secciones.Repositories;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace SolvaDor.Modules.Tablas.Secciones.Views
{
    /// <summary>
    /// Mantenimiento de la tabla de secciones.
    /// Los documentos de impresión se cargan al seleccionar la sección.
    /// </summary>
    public sealed class SeccionesWindow : Window
    {
        /// <summary>
        /// Single repository for the window; every read and write below goes through it
        /// synchronously on the UI thread.
        /// </summary>
        private readonly AccessSeccionesRepository _repository = new();
        /// <summary>
        /// Bound to the sections grid; LoadData clears and refills it, and all navigation and
        /// searching works on its order.
        /// </summary>
        private readonly ObservableCollection<Seccion> _secciones = new();
        /// <summary>
        /// Bound to the documents grid and refilled by CargarDocumentos each time a section is
        /// selected or a document is saved or deleted.
        /// </summary>
        private readonly ObservableCollection<DocumentoSeccion> _documentos = new();
        /// <summary>
        /// Rebuilt by RellenarDispositivosAsync: an empty string first, then each local printer
        /// once.
        /// </summary>
        private readonly ObservableCollection<string> _dispositivos = new();

        /// <summary>
        /// Assigned in BuildContent, which the constructor runs before any handler can fire, so the
        /// null-forgiving initialisers are never observed.
        /// </summary>
        private ErpActionToolbar _toolbar = null!;
        private DataGrid _gridSecciones = null!;
        private DataGrid _gridDocumentos = null!;
        private TabControl _tabs = null!;

        /// <summary>
        /// Header boxes for code and name; unlike the numeric boxes they are created inline in
        /// BuildContent rather than through TextBoxNum.
        /// </summary>
        private TextBox _txtSeccion = null!;
        private TextBox _txtDescripcion = null!;
        private TextBox _txtPresCli = null!, _txtPedCli = null!, _txtAlbCli = null!, _txtAboCli = null!, _txtFacCli = null!;
        private TextBox _txtPresPro = null!, _txtPedPro = null!, _txtAlbPro = null!, _txtAboPro = null!, _txtFacPro = null!;
        private TextBox _txtOrdenFab = null!, _txtAsiento = null!;
        private TextBlock _status = null!;

        /// <summary>
        /// Section currently shown; null after Nuevo or when the table is empty, which the
        /// Anterior/Siguiente lambdas rely on IndexOf turning into -1.
        /// </summary>
        private Seccion? _selected;
        /// <summary>
        /// Clone taken when editing starts: its Codigo is the key passed to ActualizarSeccion and
        /// the code Cancelar returns to; null while creating a new section.
        /// </summary>
        private Seccion? _original;
        /// <summary>
        /// While true, grid selection changes and Mover are ignored and both grids are disabled.
        /// </summary>
        private bool _editing = false;
        /// <summary>
        /// Chooses insert over update in Aceptar and is read by SetEditing to decide whether the
        /// code box becomes editable.
        /// </summary>
        private bool _isNew = false;
        /// <summary>
        /// Re-entrancy guard: SelectSeccion sets the grid's SelectedItem, which raises
        /// SelectionChanged and would call SelectSeccion again.
        /// </summary>
        private bool _seleccionando = false;

        public SeccionesWindow()
        {
            Classes.Add("erp-global-toolbar-applied-v24-barra-unica");
            Classes.Add("erp-global-toolbar-ignored-v24-barra-unica");

            Title = T("Secciones.Form.Title", "Secciones");
            Width = 1080;
            Height = 680;
            MinWidth = 940;
            MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Timing notes mark the start of opening and measure only control construction; data
            // loading is measured separately in LoadData.
            TrazaTiempos.Nota("Secciones", "---- abriendo la ventana ----");
            using (TrazaTiempos.Medir("Secciones", "montar los controles (constructor)"))
            {
                Content = BuildContent();
            }

            // Los datos se cargan DESPUÉS de mostrar la ventana, para que la apertura no espere
            // a leer las impresoras del sistema ni las tablas.
            Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(LoadData,
                Avalonia.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Docks the toolbar and header row at the top and the status line at the bottom, and adds
        /// the tab control between them.
        /// </summary>
        private Control BuildContent()
        {
            var root = new DockPanel { LastChildFill = true };

            _toolbar = new ErpActionToolbar();
            // The toolbar starts outside edit mode; WireToolbar only subscribes lambdas, so the
            // collections they read need not be filled yet.
            _toolbar.PrepararUsoDirecto();
            _toolbar.SetEditing(false);
            WireToolbar();
            DockPanel.SetDock(_toolbar, Dock.Top);
            root.Children.Add(_toolbar);

            // Four columns: code label, fixed 90-wide cell for the 70-wide code box, name label,
            // and the name box in the remaining width.
            var top = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,90,Auto,*"),
                RowDefinitions = new RowDefinitions("Auto"),
                Margin = new Thickness(12, 10, 12, 4)
            };

            Add(top, Label(TC("Secciones.Field.Seccion", "Sección")), 0, 0);
            Add(top, _txtSeccion = new TextBox { Width = 70, IsReadOnly = true }, 0, 1);
            Add(top, Label(TC("Secciones.Field.Descripcion", "Descripción")), 0, 2);
            Add(top, _txtDescripcion = new TextBox { Width = 320, IsReadOnly = true }, 0, 3);

            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            _tabs = new TabControl { Margin = new Thickness(8) };
            // Tab order matters: index 1 is Generales, which Nuevo, Editar and the double tap on
            // the sections grid jump to by number.
            _tabs.Items.Add(new TabItem { Header = T("Secciones.Tab.Seleccion", "Selección"), Content = CrearSeleccionTab() });
            _tabs.Items.Add(new TabItem { Header = T("Secciones.Tab.Generales", "Generales"), Content = new ScrollViewer { Content = CrearGeneralesTab() } });
            _tabs.Items.Add(new TabItem { Header = T("Secciones.Tab.Impresos", "Impresos"), Content = CrearImpresosTab() });
            root.Children.Add(_tabs);

            _status = new TextBlock { Margin = new Thickness(10, 2, 10, 8), Foreground = Brushes.DarkBlue };
            DockPanel.SetDock(_status, Dock.Bottom);
            root.Children.Add(_status);

            return root;
        }

        private Control CrearSeleccionTab()
        {
            // Read-only and single-selection; the grid never edits values, it only drives
            // SelectSeccion.
            _gridSecciones = new DataGrid
            {
                Margin = new Thickness(8),
                AutoGenerateColumns = false,
                IsReadOnly = true,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                SelectionMode = DataGridSelectionMode.Single,
                ItemsSource = _secciones
            };

            _gridSecciones.Columns.Add(new DataGridTextColumn { Header = T("Secciones.Field.Seccion", "Sección"), Binding = new Binding("Codigo"), Width = new DataGridLength(80) });
            _gridSecciones.Columns.Add(new DataGridTextColumn { Header = T("Secciones.Field.NombreSeccion", "NombreSeccion"), Binding = new Binding("NombreSeccion"), Width = new DataGridLength(260) });
            _gridSecciones.Columns.Add(new DataGridTextColumn { Header = T("Secciones.Field.PresupuestoCliente", "PresupuestoCliente"), Binding = new Binding("PresupuestoCliente"), Width = new DataGridLength(140) });
            _gridSecciones.Columns.Add(new DataGridTextColumn { Header = T("Secciones.Field.PedidoCliente", "PedidoCliente"), Binding = new Binding("PedidoCliente"), Width = new DataGridLength(120) });
            _gridSecciones.Columns.Add(new DataGridTextColumn { Header = T("Secciones.Field.FacturaCliente", "FacturaCliente"), Binding = new Binding("FacturaCliente"), Width = new DataGridLength(120) });

            _gridSecciones.SelectionChanged += (_, _) =>
            {
                // Ignoring selection while editing keeps the text boxes from being overwritten by
                // another section's values mid-edit.
                if (_editing) return;
                if (_gridSecciones.SelectedItem is Seccion s) SelectSeccion(s);
            };
            // Double tap opens the Generales tab for the section that the preceding tap already
            // selected.
            _gridSecciones.DoubleTapped += (_, _) => _tabs.SelectedIndex = 1;

            return _gridSecciones;
        }

        /// <summary>
        /// Three columns: five client counters, five supplier counters, and a third column stacking
        /// the manufacturing and accounting counters.
        /// </summary>
        private Control CrearGeneralesTab()
        {
            var panel = new StackPanel { Margin = new Thickness(12), Spacing = 12 };
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), ColumnSpacing = 12 };

            var clientes = FormPanel();
            // Each numeric box comes from TextBoxNum read-only; SetEditing later toggles all
            // twelve together.
            _txtPresCli = TextBoxNum(); AddRow(clientes, TC("Secciones.Field.Presupuestos", "Presupuestos"), _txtPresCli);
            _txtPedCli = TextBoxNum(); AddRow(clientes, TC("Secciones.Field.Pedidos", "Pedidos"), _txtPedCli);
            _txtAlbCli = TextBoxNum(); AddRow(clientes, TC("Secciones.Field.Albaranes", "Albaranes"), _txtAlbCli);
            _txtAboCli = TextBoxNum(); AddRow(clientes, TC("Secciones.Field.Abonos", "Abonos"), _txtAboCli);
            _txtFacCli = TextBoxNum(); AddRow(clientes, TC("Secciones.Field.Facturas", "Facturas"), _txtFacCli);
            var gbClientes = Group(T("Secciones.Group.Clientes", "Clientes"), clientes);
            Grid.SetColumn(gbClientes, 0);
            grid.Children.Add(gbClientes);

            var proveedores = FormPanel();
            _txtPresPro = TextBoxNum(); AddRow(proveedores, TC("Secciones.Field.Presupuestos", "Presupuestos"), _txtPresPro);
            _txtPedPro = TextBoxNum(); AddRow(proveedores, TC("Secciones.Field.Pedidos", "Pedidos"), _txtPedPro);
            _txtAlbPro = TextBoxNum(); AddRow(proveedores, TC("Secciones.Field.Albaranes", "Albaranes"), _txtAlbPro);
            _txtAboPro = TextBoxNum(); AddRow(proveedores, TC("Secciones.Field.Abonos", "Abonos"), _txtAboPro);
            _txtFacPro = TextBoxNum(); AddRow(proveedores, TC("Secciones.Field.Facturas", "Facturas"), _txtFacPro);
            var gbProveedores = Group(T("Secciones.Group.Proveedores", "Proveedores"), proveedores);
            Grid.SetColumn(gbProveedores, 1);
            grid.Children.Add(gbProveedores);

            var centro = new StackPanel { Spacing = 10 };
            var fab = FormPanel();
            _txtOrdenFab = TextBoxNum(); AddRow(fab, TC("Secciones.Field.Ordenes", "Órdenes"), _txtOrdenFab);
            centro.Children.Add(Group(T("Secciones.Group.Fabricacion", "Fabricación"), fab));

            var cont = FormPanel();
            _txtAsiento = TextBoxNum(); AddRow(cont, TC("Secciones.Field.Asientos", "Asientos"), _txtAsiento);
            centro.Children.Add(Group(T("Secciones.Group.Contabilidad", "Contabilidad"), cont));

            Grid.SetColumn(centro, 2);
            grid.Children.Add(centro);

            panel.Children.Add(grid);
            return panel;
        }

        /// <summary>
        /// Buttons for the print documents sit above a read-only grid; every change goes through
        /// the detail dialog or a direct repository call.
        /// </summary>
        private Control CrearImpresosTab()
        {
            var root = new DockPanel { LastChildFill = true };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(8, 8, 8, 4)
            };

            var btnNuevoImp = new Button { Content = T("Secciones.Print.New", "Nuevo impreso"), MinWidth = 120 };
            btnNuevoImp.Click += (_, _) => NuevoImpreso();

            var btnEditarImp = new Button { Content = T("Secciones.Print.Edit", "Modificar impreso"), MinWidth = 130 };
            btnEditarImp.Click += (_, _) => EditarImpreso();

            var btnEliminarImp = new Button { Content = T("Secciones.Print.Delete", "Eliminar impreso"), MinWidth = 120 };
            btnEliminarImp.Click += (_, _) => EliminarImpreso();

            var btnRefrescarImp = new Button { Content = T("Secciones.Print.RefreshPrinters", "Refrescar impresoras"), MinWidth = 140 };
            btnRefrescarImp.Click += (_, _) =>
            {
                // The status text is set as soon as the background read starts, because the async
                // void call returns at its first await, so it appears before the list is actually
                // refilled.
                ImpresorasDelSistema.Olvidar();
                RefrescarImpresorasEnSegundoPlano();
                Status(T("Secciones.Status.PrintersReloaded", "Impresoras locales recargadas."), false);
            };

            buttons.Children.Add(btnNuevoImp);
            buttons.Children.Add(btnEditarImp);
            buttons.Children.Add(btnEliminarImp);
            buttons.Children.Add(btnRefrescarImp);

            DockPanel.SetDock(buttons, Dock.Top);
            root.Children.Add(buttons);

            // Read-only; a row only identifies the document to edit or delete.
            _gridDocumentos = new DataGrid
            {
                Margin = new Thickness(8),
                AutoGenerateColumns = false,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                SelectionMode = DataGridSelectionMode.Single,
                ItemsSource = _documentos,
                IsReadOnly = true
            };

            _gridDocumentos.Columns.Add(new DataGridTextColumn
            {
                Header = T("Secciones.Print.Grid.SeccionShort", "S"),
                Binding = new Binding("Seccion"),
                IsReadOnly = true,
                Width = new DataGridLength(45)
            });

            _gridDocumentos.Columns.Add(new DataGridTextColumn
            {
                Header = T("Secciones.Print.Grid.TipoDoc", "TipoDoc"),
                Binding = new Binding("TipoDoc"),
                IsReadOnly = true,
                Width = new DataGridLength(75)
            });

            // TipoDocDescripcion is not read from the table; CargarDocumentos fills it with the
            // translated text for TipoDoc.
            _gridDocumentos.Columns.Add(new DataGridTextColumn
            {
                Header = T("Secciones.Print.Grid.Tipo", "Tipo"),
                Binding = new Binding("TipoDocDescripcion"),
                IsReadOnly = true,
                Width = new DataGridLength(180)
            });
            _gridDocumentos.Columns.Add(new DataGridTextColumn
            {
                Header = T("Secciones.Print.Grid.Documento", "Documento"),
                Binding = new Binding("Documento"),
                IsReadOnly = true,
                Width = new DataGridLength(230)
            });

            _gridDocumentos.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = T("Secciones.Print.Grid.CabeceraShort", "Cab"),
                Binding = new Binding("Cabecera"),
                IsReadOnly = true,
                Width = new DataGridLength(55)
            });

            _gridDocumentos.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = T("Secciones.Print.Grid.DisenoShort", "Dis"),
                Binding = new Binding("Diseno"),
                IsReadOnly = true,
                Width = new DataGridLength(55)
            });
            _gridDocumentos.Columns.Add(new DataGridTextColumn
            {
                Header = T("Secciones.Print.Grid.Dispositivo", "Dispositivo"),
                Binding = new Binding("Dispositivo"),
                IsReadOnly = true,
                Width = new DataGridLength(280)
            });


            _gridDocumentos.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = T("Secciones.Print.Grid.Agujas", "Agujas"),
                Binding = new Binding("Agujas"),
                IsReadOnly = true,
                Width = new DataGridLength(70)
            });

            _gridDocumentos.Columns.Add(new DataGridTextColumn
            {
                Header = T("Secciones.Print.Grid.Copias", "Copias"),
                Binding = new Binding("NumCopias"),
                IsReadOnly = true,
                Width = new DataGridLength(70)
            });

            _gridDocumentos.Columns.Add(new DataGridTextColumn
            {
                Header = T("Secciones.Print.Grid.Usuario", "Usuario"),
                Binding = new Binding("Usuario"),
                IsReadOnly = true,
                Width = new DataGridLength(140)
            });

            // Double tap opens the same edit dialog as the Modificar impreso button.
            _gridDocumentos.DoubleTapped += (_, _) => EditarImpreso();

            root.Children.Add(_gridDocumentos);
            return root;
        }

        /// <summary>
        /// Navigation buttons compute a target index and Mover clamps it. With five sections and
        /// the last one selected, Siguiente asks for Min(4, 5) = 4 and stays put; with nothing
        /// selected IndexOf gives -1, so both Anterior (Max(0, -2)) and Siguiente (Min(Count-1, 0))
        /// land on the first row.
        /// </summary>
        private void WireToolbar()
        {
            _toolbar.NuevoButton.Click += (_, _) => Nuevo();
            _toolbar.EditarButton.Click += (_, _) => Editar();
            _toolbar.EliminarButton.Click += (_, _) => Eliminar();
            _toolbar.RefrescarButton.Click += (_, _) => LoadData();
            _toolbar.AceptarButton.Click += (_, _) => Aceptar();
            _toolbar.CancelarButton.Click += (_, _) => Cancelar();
            _toolbar.SalirRegistroButton.Click += (_, _) => Close();
            _toolbar.PrimeroButton.Click += (_, _) => Mover(0);
            _toolbar.AnteriorButton.Click += (_, _) => Mover(Math.Max(0, _secciones.IndexOf(_selected!) - 1));
            _toolbar.SiguienteButton.Click += (_, _) => Mover(Math.Min(_secciones.Count - 1, _secciones.IndexOf(_selected!) + 1));
            _toolbar.UltimoButton.Click += (_, _) => Mover(_secciones.Count - 1);
            _toolbar.BuscarButton.Click += (_, _) => BuscarLocal();
        }

        /// <summary>
        /// Reloads the whole table, leaves edit mode and always selects the first section, so
        /// callers that want another row must select it afterwards, as Aceptar does.
        /// </summary>
        private void LoadData()
        {
            using (TrazaTiempos.Medir("Secciones", "cargar datos (total)"))
            {
                try
                {
                    // Clearing first means a failure during the read leaves only the rows already
                    // added before the exception.
                    _secciones.Clear();
                    using (TrazaTiempos.Medir("Secciones", "leer tabla Secciones"))
                    {
                        foreach (var item in _repository.ObtenerSecciones())
                        {
                            _secciones.Add(item);
                        }
                    }
                    SetEditing(false);
                    SelectSeccion(_secciones.FirstOrDefault());
                    Status(T("Secciones.Status.Loaded", "Secciones cargadas") + $": {_secciones.Count}");
                }
                catch (Exception ex)
                {
                    // On failure the message goes to the status line and the previous edit state
                    // is left as it was.
                    Status(T("Secciones.Status.LoadError", "Error cargando secciones") + ": " + ex.Message, true);
                }

                // Las impresoras locales no forman parte de la lectura de Access: se piden a Windows en
                // segundo plano (con caché) para no dejar la ventana un buen rato en blanco.
                RefrescarImpresorasEnSegundoPlano();
            }
        }

        /// <summary>
        /// Sets the shown section and updates the screen. A null value clears the boxes and the
        /// document list; otherwise it syncs the grid selection, copies the values into the boxes
        /// and reads the section's documents.
        /// </summary>
        private void SelectSeccion(Seccion? s)
        {
            // A nested call raised by the SelectedItem assignment below returns here, and the
            // finally block resets the flag even after an early return or an exception.
            if (_seleccionando) return;
            _seleccionando = true;

            try
            {
                _selected = s;

                if (s is null)
                {
                    LimpiarPantalla();
                    _documentos.Clear();
                    return;
                }

                _gridSecciones.SelectedItem = s;
                CargarEnPantalla(s);
                CargarDocumentos(s.Codigo);
            }
            finally
            {
                _seleccionando = false;
            }
        }

        /// <summary>
        /// Blocking read of one section's documents. Each item gets its display text before being
        /// added, so the grid never shows a row without it.
        /// </summary>
        private void CargarDocumentos(string seccion)
        {
            using (TrazaTiempos.Medir("Secciones", "leer impresos de la seccion " + seccion))
            {
                _documentos.Clear();

                foreach (var item in _repository.ObtenerDocumentos(seccion))
                {
                    item.TipoDocDescripcion = TipoDocumentoTextoTraducido(item.TipoDoc);
                    _documentos.Add(item);
                }
            }
        }

        /// <summary>
        /// _isNew must be set before SetEditing, which reads it to unlock the code box; clearing
        /// _original makes Cancelar fall back to the first section.
        /// </summary>
        private void Nuevo()
        {
            _isNew = true;
            _original = null;
            _selected = null;
            LimpiarPantalla();
            SetEditing(true);
            _tabs.SelectedIndex = 1;
            _txtSeccion.Focus();
            Status(T("Secciones.Status.New", "Nueva sección."));
        }

        /// <summary>
        /// The clone is taken before any box is changed, so it keeps the stored code even though
        /// the key box stays read-only during an update.
        /// </summary>
        private void Editar()
        {
            if (_selected is null)
            {
                Status(T("Secciones.Status.SelectToEdit", "Selecciona una sección para modificar."), true);
                return;
            }

            _isNew = false;
            _original = _selected.Clone();
            SetEditing(true);
            _tabs.SelectedIndex = 1;
            Status(T("Secciones.Status.EditMode", "Modo edición."));
        }

        /// <summary>
        /// Saves the screen as a section. An update is keyed by the original code, or by an empty
        /// string when _original is null. On any exception the window stays in edit mode with the
        /// message shown, so the user can correct the values and try again.
        /// </summary>
        private void Aceptar()
        {
            if (!_editing) return;

            try
            {
                var nueva = CrearDesdePantalla();

                if (_isNew)
                    _repository.InsertarSeccion(nueva);
                else
                    _repository.ActualizarSeccion(_original?.Codigo ?? string.Empty, nueva);

                // Edit mode is left before reloading; LoadData then selects the first row, and
                // SelectByCodigo moves back to the saved code, or to the first row if it is not
                // found.
                SetEditing(false);
                LoadData();
                SelectByCodigo(nueva.Codigo);
                Status(T("Secciones.Status.Saved", "Sección guardada."));
            }
            catch (Exception ex)
            {
                Status(ex.Message, true);
            }
        }

        /// <summary>
        /// Unsaved values exist only in the text boxes, so selecting the section again from the
        /// unchanged collection restores the stored values without touching the repository.
        /// </summary>
        private void Cancelar()
        {
            SetEditing(false);

            if (_original != null)
                SelectByCodigo(_original.Codigo);
            else
                SelectSeccion(_secciones.FirstOrDefault());

            Status(T("Secciones.Status.Cancelled", "Edición cancelada."));
        }

        /// <summary>
        /// Deletes the shown section immediately with no confirmation step; afterwards LoadData
        /// selects the first remaining section.
        /// </summary>
        private void Eliminar()
        {
            if (_editing || _selected is null) return;

            try
            {
                var codigo = _selected.Codigo;
                _repository.EliminarSeccion(codigo);
                LoadData();
                Status(T("Secciones.Status.Deleted", "Sección eliminada."));
            }
            catch (Exception ex)
            {
                Status(ex.Message, true);
            }
        }

        /// <summary>
        /// Writes the document selected in the grid exactly as it is, doing nothing when no row is
        /// selected and reporting failures in the status line.
        /// </summary>
        private void GuardarDocumentoActual()
        {
            if (_gridDocumentos.SelectedItem is not DocumentoSeccion doc)
                return;

            try
            {
                _repository.GuardarDocumento(doc);
                Status(T("Secciones.Status.PrintSaved", "Impreso guardado."));
            }
            catch (Exception ex)
            {
                Status(T("Secciones.Status.PrintSaveError", "No se ha podido guardar el impreso") + ": " + ex.Message, true);
            }
        }

        /// <summary>
        /// Pide las impresoras locales de Windows en un hilo de fondo y, al volver, rellena la lista de dispositivos.
        /// Así la apertura de la ventana no se queda esperando.
        /// </summary>
        private async void RefrescarImpresorasEnSegundoPlano()
        {
            // Being async void, any exception escaping here would be unobserved, so read failures
            // are only written to the timing trace and never to the status line.
            try
            {
                await RellenarDispositivosAsync();
            }
            catch (Exception ex)
            {
                TrazaTiempos.Nota("Secciones", "no se han podido leer las impresoras: " + ex.Message);
            }
        }

        /// <summary>
        /// ConfigureAwait(true) resumes on the UI thread, which the bound collection needs before
        /// it is cleared and refilled.
        /// </summary>
        private async Task RellenarDispositivosAsync()
        {
            var impresoras = await ImpresorasDelSistema.ObtenerAsync().ConfigureAwait(true);

            _dispositivos.Clear();
            // The empty entry is always first, so the dialog can offer a blank device alongside
            // the printers.
            _dispositivos.Add(string.Empty);

            foreach (var printer in impresoras)
            {
                // Case-insensitive de-duplication: if the system reports "Laser" and "LASER", only
                // the first spelling is kept.
                if (!_dispositivos.Any(x => x.Equals(printer, StringComparison.OrdinalIgnoreCase)))
                    _dispositivos.Add(printer);
            }
        }

        /// <summary>
        /// Refreshes the printers each time a dialog opens and returns a copied list, so the dialog
        /// does not hold the live bound collection.
        /// </summary>
        private async Task<List<string>> ListaDispositivosAsync()
        {
            await RellenarDispositivosAsync().ConfigureAwait(true);
            return _dispositivos.ToList();
        }

        /// <summary>
        /// Builds a document for the shown section with header and design on and one copy, then
        /// saves it only if the dialog returns a result; a null result means the dialog was
        /// cancelled.
        /// </summary>
        private async void NuevoImpreso()
        {
            if (_selected is null)
            {
                Status(T("Secciones.Status.SelectSectionFirst", "Selecciona primero una sección."), true);
                return;
            }

            var nuevo = new DocumentoSeccion
            {
                Seccion = _selected.Codigo,
                Cabecera = true,
                Diseno = true,
                NumCopias = 1
            };

            var dispositivos = await ListaDispositivosAsync();
            var dialog = new DocumentoSeccionDetalleWindow(nuevo, dispositivos, esNuevo: true);
            var resultado = await dialog.ShowDialog<DocumentoSeccion?>(this);

            if (resultado is null)
                return;

            try
            {
                _repository.GuardarDocumento(resultado);
                // The list is reloaded from the repository rather than appending the result, so
                // the grid shows the stored rows and their translated types.
                CargarDocumentos(_selected.Codigo);
                Status(T("Secciones.Status.PrintCreated", "Impreso creado."));
            }
            catch (Exception ex)
            {
                Status(T("Secciones.Status.PrintCreateError", "No se ha podido crear el impreso") + ": " + ex.Message, true);
            }
        }

        /// <summary>
        /// The dialog edits a clone, so cancelling it leaves the grid row unchanged; on acceptance
        /// the result is saved and its section's documents are reread.
        /// </summary>
        private async void EditarImpreso()
        {
            if (_gridDocumentos.SelectedItem is not DocumentoSeccion selected)
            {
                Status(T("Secciones.Status.SelectPrintToEdit", "Selecciona un impreso para modificar."), true);
                return;
            }

            var copia = selected.Clone();
            var dispositivos = await ListaDispositivosAsync();
            var dialog = new DocumentoSeccionDetalleWindow(copia, dispositivos, esNuevo: false);
            var resultado = await dialog.ShowDialog<DocumentoSeccion?>(this);

            if (resultado is null)
                return;

            try
            {
                _repository.GuardarDocumento(resultado);
                CargarDocumentos(resultado.Seccion);
                Status(T("Secciones.Status.PrintModified", "Impreso modificado."));
            }
            catch (Exception ex)
            {
                Status(T("Secciones.Status.PrintModifyError", "No se ha podido modificar el impreso") + ": " + ex.Message, true);
            }
        }

        /// <summary>
        /// The document is identified by section plus TipoDoc and is removed with no confirmation
        /// step.
        /// </summary>
        private void EliminarImpreso()
        {
            if (_gridDocumentos.SelectedItem is not DocumentoSeccion doc)
            {
                Status(T("Secciones.Status.SelectPrintToDelete", "Selecciona un impreso para eliminar."), true);
                return;
            }

            try
            {
                _repository.EliminarDocumento(doc.Seccion, doc.TipoDoc);
                CargarDocumentos(doc.Seccion);
                Status(T("Secciones.Status.PrintDeleted", "Impreso eliminado."));
            }
            catch (Exception ex)
            {
                Status(T("Secciones.Status.PrintDeleteError", "No se ha podido eliminar el impreso") + ": " + ex.Message, true);
            }
        }


        /// <summary>
        /// Case-insensitive substring search over code and name, taking the first match in grid
        /// order. For example, "01" selects a section whose code is "001" if no earlier row
        /// matches. Empty or blank text goes back to the first section.
        /// </summary>
        private void BuscarLocal()
        {
            var texto = _toolbar.BuscarTextBox.Text?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(texto))
            {
                SelectSeccion(_secciones.FirstOrDefault());
                return;
            }

            var encontrado = _secciones.FirstOrDefault(s =>
                s.Codigo.Contains(texto, StringComparison.OrdinalIgnoreCase) ||
                s.NombreSeccion.Contains(texto, StringComparison.OrdinalIgnoreCase));

            if (encontrado != null)
                SelectSeccion(encontrado);
            else
                Status(T("Secciones.Status.NotFound", "No se ha encontrado ninguna sección."), true);
        }

        /// <summary>
        /// Clamps out-of-range indexes to the ends, so -1 becomes 0 and Count becomes Count-1, and
        /// does nothing while editing or with an empty table.
        /// </summary>
        private void Mover(int index)
        {
            if (_editing || _secciones.Count == 0)
                return;

            if (index < 0)
                index = 0;

            if (index >= _secciones.Count)
                index = _secciones.Count - 1;

            SelectSeccion(_secciones[index]);
        }

        /// <summary>
        /// Case-insensitive lookup by code; when the code is missing, for example after it was
        /// deleted elsewhere, the first section is shown instead.
        /// </summary>
        private void SelectByCodigo(string codigo)
        {
            var found = _secciones.FirstOrDefault(x => x.Codigo.Equals(codigo, StringComparison.OrdinalIgnoreCase));
            SelectSeccion(found ?? _secciones.FirstOrDefault());
        }

        /// <summary>
        /// Applies edit mode to the toolbar, the boxes and the grids together.
        /// </summary>
        private void SetEditing(bool editing)
        {
            _editing = editing;
            _toolbar.SetEditing(editing);

            // The code box opens only when creating a section, so an existing section's key cannot
            // change during an update.
            _txtSeccion.IsReadOnly = !editing || !_isNew;
            _txtDescripcion.IsReadOnly = !editing;

            foreach (TextBox txt in new[] { _txtPresCli, _txtPedCli, _txtAlbCli, _txtAboCli, _txtFacCli,
                                             _txtPresPro, _txtPedPro, _txtAlbPro, _txtAboPro, _txtFacPro,
                                             _txtOrdenFab, _txtAsiento })
            {
                txt.IsReadOnly = !editing;
            }

            // Disabling both grids stops selection and document actions while a section is being
            // edited.
            _gridSecciones.IsEnabled = !editing;
            _gridDocumentos.IsEnabled = !editing;
        }

        /// <summary>
        /// Copies every field into its box, formatting the numbers with ToString and the current
        /// culture.
        /// </summary>
        private void CargarEnPantalla(Seccion s)
        {
            _txtSeccion.Text = s.Codigo;
            _txtDescripcion.Text = s.NombreSeccion;
            _txtPresCli.Text = s.PresupuestoCliente.ToString();
            _txtPedCli.Text = s.PedidoCliente.ToString();
            _txtAlbCli.Text = s.AlbaranCliente.ToString();
            _txtAboCli.Text = s.AbonoCliente.ToString();
            _txtFacCli.Text = s.FacturaCliente.ToString();
            _txtPresPro.Text = s.PresupuestoProveedor.ToString();
            _txtPedPro.Text = s.PedidoProveedor.ToString();
            _txtAlbPro.Text = s.AlbaranProveedor.ToString();
            _txtAboPro.Text = s.AbonoProveedor.ToString();
            _txtFacPro.Text = s.FacturaProveedor.ToString();
            _txtOrdenFab.Text = s.OrdenFabricacion.ToString();
            _txtAsiento.Text = s.Asiento.ToString();
        }

        /// <summary>
        /// Numeric boxes get "0" rather than an empty string, so saving a new section without
        /// typing gives zero counters.
        /// </summary>
        private void LimpiarPantalla()
        {
            _txtSeccion.Text = string.Empty;
            _txtDescripcion.Text = string.Empty;

            foreach (TextBox txt in new[] { _txtPresCli, _txtPedCli, _txtAlbCli, _txtAboCli, _txtFacCli,
                                             _txtPresPro, _txtPedPro, _txtAlbPro, _txtAboPro, _txtFacPro,
                                             _txtOrdenFab, _txtAsiento })
            {
                txt.Text = "0";
            }
        }

        /// <summary>
        /// Rebuilds a section from the boxes. Code and name are trimmed, and any counter that fails
        /// ToInt is stored as 0 without warning.
        /// </summary>
        private Seccion CrearDesdePantalla()
        {
            return new Seccion
            {
                Codigo = _txtSeccion.Text?.Trim() ?? string.Empty,
                NombreSeccion = _txtDescripcion.Text?.Trim() ?? string.Empty,
                PresupuestoCliente = ToInt(_txtPresCli.Text),
                PedidoCliente = ToInt(_txtPedCli.Text),
                AlbaranCliente = ToInt(_txtAlbCli.Text),
                AbonoCliente = ToInt(_txtAboCli.Text),
                FacturaCliente = ToInt(_txtFacCli.Text),
                PresupuestoProveedor = ToInt(_txtPresPro.Text),
                PedidoProveedor = ToInt(_txtPedPro.Text),
                AlbaranProveedor = ToInt(_txtAlbPro.Text),
                AbonoProveedor = ToInt(_txtAboPro.Text),
                FacturaProveedor = ToInt(_txtFacPro.Text),
                OrdenFabricacion = ToInt(_txtOrdenFab.Text),
                Asiento = ToInt(_txtAsiento.Text)
            };
        }

        /// <summary>
        /// Looks up a translated text, with the Spanish fallback passed in.
        /// </summary>
        private static string T(string key, string fallback)
        {
            return SolvaDor.Shared.I18n.LanguageService.T(key, fallback);
        }

        /// <summary>
        /// Traducción de etiqueta de control con separador.
        /// </summary>
        private static string TC(string key, string fallback)
        {
            // Adds a colon for field labels, so "Sección" becomes "Sección:".
            return T(key, fallback) + ":";
        }

        /// <summary>
        /// The key is built from the number, so type 3 looks up "Secciones.TipoDoc.3" and falls
        /// back to the repository's own text for that type.
        /// </summary>
        private static string TipoDocumentoTextoTraducido(int tipoDoc)
        {
            var fallback = AccessSeccionesRepository.TipoDocumentoTexto(tipoDoc);
            return T($"Secciones.TipoDoc.{tipoDoc}", fallback);
        }

        /// <summary>
        /// Errors are shown in dark red and every other message in dark blue; messages are not
        /// errors by default.
        /// </summary>
        private void Status(string message, bool error = false)
        {
            _status.Text = message;
            _status.Foreground = error ? Brushes.DarkRed : Brushes.DarkBlue;
        }

        /// <summary>
        /// Null becomes "0" and surrounding spaces are trimmed: " 12 " gives 12, while "12a" or a
        /// value beyond int range such as "99999999999" fails TryParse and gives 0.
        /// </summary>
        private static int ToInt(string? text)
        {
            return int.TryParse((text ?? "0").Trim(), out var value) ? value : 0;
        }

        private static StackPanel FormPanel()
        {
            return new StackPanel { Margin = new Thickness(10), Spacing = 8 };
        }

        private static TextBlock Label(string text)
        {
            return new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
        }

        /// <summary>
        /// Bold dark-blue heading text with a small bottom margin.
        /// </summary>
        private static TextBlock SectionTitle(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = Brushes.DarkBlue,
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(0, 0, 0, 4)
            };
        }

        /// <summary>
        /// Numeric boxes start read-only with a fixed width; only SetEditing makes them writable.
        /// </summary>
        private static TextBox TextBoxNum()
        {
            return new TextBox { Width = 110, IsReadOnly = true };
        }

        private static GroupBox Group(string header, Control content)
        {
            return new GroupBox
            {
                Header = header,
                Content = content,
                Margin = new Thickness(4),
                Padding = new Thickness(8)
            };
        }

        /// <summary>
        /// Places the control in the given cell and replaces any margin it already had with a right
        /// and bottom gap of 6.
        /// </summary>
        private static void Add(Grid grid, Control control, int row, int column)
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            control.Margin = new Thickness(0, 0, 6, 6);
            grid.Children.Add(control);
        }

        /// <summary>
        /// A fixed 120-wide label keeps the editors aligned in a column across every row of a
        /// group.
        /// </summary>
        private static void AddRow(StackPanel panel, string label, Control editor)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            line.Children.Add(new TextBlock { Text = label, Width = 120, VerticalAlignment = VerticalAlignment.Center });
            line.Children.Add(editor);
            panel.Children.Add(line);
        }
    }
}
