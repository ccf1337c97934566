/*
 * Builds the upper part and the side panel of the bank reconciliation window. The top bar holds
 * the account selector, the date range, the state filter and the action buttons, followed by a row
 * of four balance tiles and a row of text filters; the side panel shows the proposal, the action
 * picker and cost-centre assignment. Each builder creates its controls, stores them in fields that
 * other methods of the class read, and wires their events to handlers such as
 * ProgramarRecargaPorFecha, AplicarFiltros and CargarMovimientos. Those fields stay unset until
 * the builders run, so code that touches them depends on these methods being called first.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Bancos.Views
{
    public sealed partial class ConciliacionBancariaWindow : Window
    {
        #region Construccion de la UI

        /// <summary>
        /// Creates the top bar and wires each control's events to the loading, filtering and dialog
        /// methods of the class; the returned panel is meant to be placed in a DockPanel.
        /// </summary>
        private Control BuildBarraSuperior()
        {
            // A WrapPanel lets the many controls flow onto a second row when the window is too
            // narrow to fit them on one.
            var linea = new WrapPanel
            {
                Margin = new Thickness(0, 0, 0, 8)
            };
            // The Dock attached property only takes effect when the panel's parent is a DockPanel;
            // under any other parent it is ignored.
            DockPanel.SetDock(linea, Avalonia.Controls.Dock.Top);

            linea.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Bancos.Conciliacion.Cuenta", "Cuenta :"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });
            // The combo shows the shared _cuentas collection directly, so adding or removing
            // accounts there updates the list without rebuilding; each item must expose
            // DescripcionMostrar for the displayed text.
            _comboCuenta = new ComboBox
            {
                Width = 260,
                ItemsSource = _cuentas,
                DisplayMemberBinding = new Avalonia.Data.Binding("DescripcionMostrar"),
                Margin = new Thickness(0, 0, 12, 0)
            };
            _comboCuenta.SelectionChanged += ComboCuenta_SelectionChanged;
            // Only writes a trace line for each change to the account list; for example, adding
            // one account to an empty list logs Action=Add, NewItems=1, OldItems=0 and a count of
            // 1.
            _cuentas.CollectionChanged += (_, e) =>
                TrazaConciliacion($"_cuentas.CollectionChanged: Action={e.Action}, NewItems={e.NewItems?.Count ?? 0}, OldItems={e.OldItems?.Count ?? 0}, _cuentas.Count ahora={_cuentas.Count}.");
            linea.Children.Add(_comboCuenta);

            linea.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Bancos.Conciliacion.Desde", "Desde :"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });
            // The range starts one month back from today; AddMonths clamps to the end of a shorter
            // month, so starting from the 31st gives the 30th, or the 28th or 29th for February.
            _fechaDesde = new CalendarDatePicker
            {
                Width = 130,
                SelectedDate = DateTime.Today.AddMonths(-1),
                Margin = new Thickness(0, 0, 12, 0)
            };
            // PropertyChanged is raised for every property of the picker, so the check keeps only
            // date changes; the initial SelectedDate was set before this handler was attached and
            // therefore triggers no reload.
            _fechaDesde.PropertyChanged += (_, e) =>
            {
                if (e.Property == CalendarDatePicker.SelectedDateProperty)
                {
                    ProgramarRecargaPorFecha();
                }
            };
            linea.Children.Add(_fechaDesde);

            linea.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Bancos.Conciliacion.Hasta", "Hasta :"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });
            _fechaHasta = new CalendarDatePicker
            {
                Width = 130,
                SelectedDate = DateTime.Today,
                Margin = new Thickness(0, 0, 12, 0)
            };
            _fechaHasta.PropertyChanged += (_, e) =>
            {
                if (e.Property == CalendarDatePicker.SelectedDateProperty)
                {
                    ProgramarRecargaPorFecha();
                }
            };
            linea.Children.Add(_fechaHasta);

            // This button reloads the account list through CargarCuentas, not the movements.
            _btnCargar = new Button { Content = LanguageService.T("Bancos.Conciliacion.Cargar", "Cargar"), Margin = new Thickness(0, 0, 8, 0) };
            _btnCargar.Click += (_, _) => CargarCuentas();
            Colorear(_btnCargar, ColorCian);
            linea.Children.Add(_btnCargar);

            linea.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Bancos.Conciliacion.Estado", "Estado :"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 4, 0)
            });
            // Only the first entry is translated; the other state names are fixed strings and read
            // the same in every language.
            _comboEstado = new ComboBox
            {
                Width = 210,
                Margin = new Thickness(0, 0, 12, 0),
                ItemsSource = new[]
                {
                    LanguageService.T("Bancos.Conciliacion.Estado.Todos", "Todos"),
                    "Conciliado",
                    "Pendiente de factura",
                    "Pendiente de identificar",
                    "Cobro pendiente de asignar",
                    "Clasificado",
                    "Revisar",
                    "Dividido"
                }
            };
            // The first entry is selected before the handler is attached, so building the bar does
            // not run AplicarFiltros.
            _comboEstado.SelectedIndex = 0;
            _comboEstado.SelectionChanged += (_, _) => AplicarFiltros();
            linea.Children.Add(_comboEstado);

            _btnImportar = new Button { Content = LanguageService.T("Bancos.Conciliacion.Importar", "Importar extracto...") };
            _btnImportar.Click += (_, _) => AbrirImportar();
            Colorear(_btnImportar, ColorAzul);
            linea.Children.Add(_btnImportar);

            _btnHistorialImportaciones = new Button { Content = LanguageService.T("Bancos.Conciliacion.HistorialImportaciones", "Historial de importaciones..."), Margin = new Thickness(8, 0, 0, 0) };
            _btnHistorialImportaciones.Click += (_, _) =>
            {
                // The history window needs an account; without one, a status message flagged as an
                // error is shown and nothing opens.
                var cuenta = ObtenerCuentaTrabajo();
                if (cuenta == null)
                {
                    Status(LanguageService.T("Bancos.Conciliacion.SeleccionaCuentaBanco", "Selecciona primero la cuenta bancaria, arriba."), true);
                    return;
                }
                var ventana = new HistorialImportacionesWindow(cuenta);
                // The movement list is reloaded when the history window closes, so it reflects
                // whatever that window left behind.
                ventana.Closed += (_, _) => CargarMovimientos();
                ventana.Show(this);
            };
            Colorear(_btnHistorialImportaciones, ColorGris);
            linea.Children.Add(_btnHistorialImportaciones);

            _btnAutomatico = new Button { Content = LanguageService.T("Bancos.Conciliacion.Automatico", "Conciliar automáticamente"), Margin = new Thickness(8, 0, 0, 0) };
            // The handler awaits the automatic reconciliation, so the work runs without blocking
            // the UI thread while it waits.
            _btnAutomatico.Click += async (_, _) => await BtnAutomatico_Click();
            Colorear(_btnAutomatico, ColorFucsia);
            linea.Children.Add(_btnAutomatico);

            _btnReglas = new Button { Content = LanguageService.T("Bancos.Conciliacion.Reglas", "Reglas de conciliación..."), Margin = new Thickness(8, 0, 0, 0) };
            // The rules and alias windows open without an owner, unlike the history window, which
            // is shown owned by this one.
            _btnReglas.Click += (_, _) => new ReglasConciliacionWindow().Show();
            Colorear(_btnReglas, ColorGris);
            linea.Children.Add(_btnReglas);

            _btnAlias = new Button { Content = LanguageService.T("Bancos.Conciliacion.Alias", "Alias de proveedores/clientes..."), Margin = new Thickness(8, 0, 0, 0) };
            _btnAlias.Click += (_, _) => new AliasConciliacionWindow().Show();
            Colorear(_btnAlias, ColorTeal);
            linea.Children.Add(_btnAlias);

            return linea;
        }

        /// <summary>
        /// Builds the row of four balance tiles; each border goes into the row, and its value
        /// TextBlock is kept in a field so other code can update the figure later.
        /// </summary>
        private Control BuildTiles()
        {
            var fila = new WrapPanel
            {
                Margin = new Thickness(0, 0, 0, 8)
            };
            DockPanel.SetDock(fila, Avalonia.Controls.Dock.Top);

            var (inicial, t1) = CrearTile(LanguageService.T("Bancos.Conciliacion.SaldoInicial", "Saldo inicial"));
            var (movimientos, t2) = CrearTile(LanguageService.T("Bancos.Conciliacion.Movimientos", "Movimientos"));
            var (final, t3) = CrearTile(LanguageService.T("Bancos.Conciliacion.SaldoFinalCalculado", "Saldo final (calculado)"));
            var (banco, t4) = CrearTile(LanguageService.T("Bancos.Conciliacion.SaldoBanco", "Saldo banco (extracto)"));
            _tileSaldoInicial = t1;
            _tileMovimientos = t2;
            _tileSaldoFinal = t3;
            _tileSaldoBanco = t4;

            // The order in which the tiles are added sets their left-to-right order: opening
            // balance, movements, calculated closing balance, bank balance.
            fila.Children.Add(inicial);
            fila.Children.Add(movimientos);
            fila.Children.Add(final);
            fila.Children.Add(banco);
            return fila;
        }

        /// <summary>
        /// Builds the concept and reference filter boxes plus a counter label; AplicarFiltros runs
        /// again on every keystroke in either box.
        /// </summary>
        private Control BuildFiltrosTexto()
        {
            var linea = new WrapPanel
            {
                Margin = new Thickness(0, 0, 0, 8)
            };
            DockPanel.SetDock(linea, Avalonia.Controls.Dock.Top);

            linea.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Bancos.Conciliacion.FiltrarConcepto", "Filtrar Concepto :"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });
            _filtroConcepto = new TextBox
            {
                Width = 220,
                Margin = new Thickness(0, 0, 16, 0),
                PlaceholderText = LanguageService.T("Bancos.Conciliacion.FiltrarPlaceholder", "texto a buscar...")
            };
            _filtroConcepto.TextChanged += (_, _) => AplicarFiltros();
            linea.Children.Add(_filtroConcepto);

            linea.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Bancos.Conciliacion.FiltrarReferencia", "Filtrar Referencia :"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });
            _filtroReferencia = new TextBox
            {
                Width = 160,
                PlaceholderText = LanguageService.T("Bancos.Conciliacion.FiltrarPlaceholder", "texto a buscar...")
            };
            _filtroReferencia.TextChanged += (_, _) => AplicarFiltros();
            linea.Children.Add(_filtroReferencia);

            // The counter gets no text here and stays empty until other code sets it.
            _contadorFiltrados = new TextBlock
            {
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0),
                Foreground = Brushes.Gray
            };
            linea.Children.Add(_contadorFiltrados);

            return linea;
        }

        /// <summary>
        /// Returns the framed tile together with its value TextBlock, so the caller can change the
        /// figure without searching the visual tree.
        /// </summary>
        private static (Border, TextBlock) CrearTile(string titulo)
        {
            var cuerpo = new StackPanel
            {
                Margin = new Thickness(10, 6, 10, 6),
                Children =
                {
                    new TextBlock
                    {
                        // The small grey title sits above the bold value, which shows "-" until a
                        // real figure is written into it.
                        Text = titulo,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        Foreground = Brushes.Gray,
                        FontSize = 11
                    },
                    new TextBlock
                    {
                        Text = "-",
                        FontSize = 16,
                        FontWeight = Avalonia.Media.FontWeight.Bold,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                    }
                }
            };
            // Index 1 is the second child, the value TextBlock; the cast depends on the order of
            // the Children initializer above.
            var valor = (TextBlock)cuerpo.Children[1];
            var borde = new Border
            {
                Child = cuerpo,
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Background = Brushes.WhiteSmoke,
                Margin = new Thickness(0, 0, 8, 0)
            };
            return (borde, valor);
        }

        /// <summary>
        /// Builds the right-hand detail panel, 340 units wide: proposal text, action picker, a
        /// container for action-specific controls and the cost-centre lookup.
        /// </summary>
        private Control BuildPanelDetalle()
        {
            var stack = new StackPanel
            {
                Width = 340,
                Spacing = 8
            };

            stack.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Bancos.Conciliacion.Propuesta", "Propuesta del programa"),
                FontWeight = Avalonia.Media.FontWeight.Bold
            });
            // The proposal text starts with the prompt to select a movement and wraps so long
            // proposals fit within the panel's fixed width.
            _propuestaTexto = new TextBlock
            {
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Text = LanguageService.T("Bancos.Conciliacion.SelecionaMovimiento", "Selecciona un movimiento en la lista.")
            };
            stack.Children.Add(_propuestaTexto);
            stack.Children.Add(new Border { Height = 1, Background = Brushes.LightGray, Margin = new Thickness(0, 4, 0, 4) });

            stack.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Bancos.Conciliacion.Accion", "Acción a realizar"),
                FontWeight = Avalonia.Media.FontWeight.Bold
            });
            // The choices come from OpcionesAccion, and ComboAccion_SelectionChanged reacts when
            // the user picks one.
            _comboAccion = new ComboBox
            {
                ItemsSource = OpcionesAccion,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
            };
            _comboAccion.SelectionChanged += ComboAccion_SelectionChanged;
            stack.Children.Add(_comboAccion);

            // This panel is empty when built; it is the container into which other code places the
            // controls for the chosen action.
            _panelAccion = new StackPanel { Spacing = 6 };
            stack.Children.Add(_panelAccion);

            stack.Children.Add(new Border { Height = 1, Background = Brushes.LightGray, Margin = new Thickness(0, 4, 0, 4) });
            stack.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Bancos.Conciliacion.AsignarCentroCoste", "Centro de coste (opcional, se puede asignar en cualquier momento -- solo tiene efecto en la cuenta de gasto/ingreso del movimiento, 6/7)"),
                FontWeight = Avalonia.Media.FontWeight.Bold,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
            // The lookup reads the CentrosCoste table, using CodCentroCoste as the key and
            // Descripcion as the text shown next to the code.
            _lookupCentroCosteRapido = new SolvaDor.Shared.Controls.LookupBox
            {
                TableName = "CentrosCoste",
                KeyField = "CodCentroCoste",
                DescriptionField = "Descripcion",
                CodeWidth = 80,
                DescriptionWidth = 190,
                ForceEditable = true
            };
            stack.Children.Add(_lookupCentroCosteRapido);
            // The button passes the lookup's current value to AsignarCentroCosteRapido,
            // independent of the action chosen above.
            var btnAsignarCentro = new Button { Content = LanguageService.T("Bancos.Conciliacion.Asignar", "Asignar centro de coste") };
            btnAsignarCentro.Click += (_, _) => AsignarCentroCosteRapido();
            Colorear(btnAsignarCentro, ColorTeal);
            stack.Children.Add(btnAsignarCentro);

            // The ScrollViewer lets the panel scroll when its content is taller than the space the
            // window gives it.
            var scroll = new ScrollViewer
            {
                Content = stack,
                Margin = new Thickness(0, 0, 0, 0)
            };
            return scroll;
        }

        #endregion
    }
}
