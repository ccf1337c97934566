using System;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Shared.Controls
{
    public partial class RegistroBar : UserControl
    {
        public static readonly StyledProperty<string?> TituloDocumentoProperty =
            AvaloniaProperty.Register<RegistroBar, string?>(nameof(TituloDocumento));

        public static readonly StyledProperty<string?> NumeroOficialDocumentoProperty =
            AvaloniaProperty.Register<RegistroBar, string?>(nameof(NumeroOficialDocumento));

        public static readonly StyledProperty<bool> MostrarNumeroOficialDocumentoProperty =
            AvaloniaProperty.Register<RegistroBar, bool>(nameof(MostrarNumeroOficialDocumento));

        public static readonly StyledProperty<string?> NumeroOficialTooltipProperty =
            AvaloniaProperty.Register<RegistroBar, string?>(nameof(NumeroOficialTooltip));

        /// <summary>
        /// Shared by every bar: it accepts any call, does nothing and never raises
        /// CanExecuteChanged, so a button holding it stays enabled and its click runs only the
        /// handlers the form attaches itself.
        /// </summary>
        private static readonly ICommand ComandoSiempreActivo = new SiempreActivoCommand();

        public string? NumeroOficialDocumento
        {
            get => GetValue(NumeroOficialDocumentoProperty);
            set => SetValue(NumeroOficialDocumentoProperty, value);
        }

        public bool MostrarNumeroOficialDocumento
        {
            get => GetValue(MostrarNumeroOficialDocumentoProperty);
            set => SetValue(MostrarNumeroOficialDocumentoProperty, value);
        }

        public string? NumeroOficialTooltip
        {
            get => GetValue(NumeroOficialTooltipProperty);
            set => SetValue(NumeroOficialTooltipProperty, value);
        }

        public string? TituloDocumento
        {
            get => GetValue(TituloDocumentoProperty);
            set => SetValue(TituloDocumentoProperty, value);
        }

        public RegistroBar()
        {
            InitializeComponent();
            DataContextChanged += RegistroBar_DataContextChanged;
        }

        // Si el formulario avisa de que empieza un registro nuevo, nos llevamos la bandeja
        // a su pestaña de datos para escribir directamente sus campos.
        private void RegistroBar_DataContextChanged(object? sender, EventArgs e)
        {
            // The handler must come off the previous DataContext before anything else; otherwise
            // an old form would keep the bar alive and keep switching tabs.
            Desenganchar(_vmSuscrito);
            _vmSuscrito = null;

            // Runs on every DataContext change so the deactivate-or-delete request follows the new
            // form; it subscribes nothing until ConLaCasillaDeBaja has set _conBaja.
            EngancharLaBaja();

            if (DataContext is null) return;
            // Found by name through reflection, so the form needs no shared type; a form without
            // the event simply gets no tab switching.
            var evento = DataContext.GetType().GetEvent("NuevoRegistroIniciado");
            if (evento is null) return;
            try
            {
                // AddEventHandler throws when the event's delegate type is not EventHandler, in
                // which case _vmSuscrito stays null and nothing is unsubscribed later.
                evento.AddEventHandler(DataContext, new EventHandler(AlEmpezarUnRegistroNuevo));
                _vmSuscrito = DataContext;
            }
            catch (Exception)
            {
                // Un evento con otra firma no nos afecta.
            }
        }

        // La pestaña elegida pasa al formulario según su Tag, como en Clientes: borrar solo se deja
        // desde la de datos. Una ventana sin pestañas, o una pestaña sin marca, es «Otra».
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            var bandeja = TopLevel.GetTopLevel(this)?.GetVisualDescendants().OfType<TabControl>().FirstOrDefault();
            void PasarLaPestana() => DataContext?.GetType().GetProperty("PestanaActual")?.SetValue(DataContext,
                SolvaDor.Shared.Clientes.ReglasPestanasDeFicha.LoQueEs((bandeja?.SelectedItem as TabItem)?.Tag as string));
            PasarLaPestana();
            if (bandeja is not null) bandeja.SelectionChanged += (_, _) => PasarLaPestana();
        }

        // La marca de la pestaña de datos va en su Tag; así no dependemos del nombre ni del idioma
        // de la pestaña, y una ficha que no la marca no se toca.
        public const string MarcaPestanaDeDatos = "PestanaDeDatos";

        // El formulario al que se ha enganchado el aviso de registro nuevo, para soltarlo al cambiar de DataContext.
        private object? _vmSuscrito;

        private void Desenganchar(object? vm)
        {
            if (vm is null) return;
            try
            {
                // A new delegate over the same instance method compares equal, so it removes the
                // one added in RegistroBar_DataContextChanged.
                vm.GetType().GetEvent("NuevoRegistroIniciado")
                    ?.RemoveEventHandler(vm, new EventHandler(AlEmpezarUnRegistroNuevo));
            }
            catch (Exception)
            {
                // Si no se puede soltar, se ignora.
            }
        }

        private void AlEmpezarUnRegistroNuevo(object? sender, EventArgs e)
        {
            // Sin esto el usuario no ve los campos del registro nuevo hasta que encuentra la pestaña de datos.
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    var raiz = TopLevel.GetTopLevel(this);
                    if (raiz is null) return;
                    // Searches the whole window, not just this bar's form; the first TabItem
                    // tagged with the marker wins.
                    var pestana = raiz.GetVisualDescendants().OfType<TabItem>()
                        .FirstOrDefault(x => x.Tag as string == MarcaPestanaDeDatos);
                    if (pestana is null) return; // sin pestaña marcada no hay nada que mover
                    // Only a TabItem whose logical parent is the TabControl is selected; tabs
                    // produced from ItemsSource are left alone.
                    if (pestana.Parent is TabControl bandeja) bandeja.SelectedItem = pestana;
                }
                catch (Exception)
                {
                    // La bandeja se queda como está.
                }
            });
        }

        /// <summary>Pone las dos casillas de buscar con sus pistas ya traducidas; una ficha cambia lo suyo.</summary>
        public void LasDosCasillasFiltran()
        {
            BuscarTextBoxControl.PlaceholderText = SolvaDor.Shared.I18n.LanguageService.T("RegistroBar.Filtro.PorElCampo", "Filtrar por el campo elegido...");
            FiltroAdicionalTextBoxControl.PlaceholderText = SolvaDor.Shared.I18n.LanguageService.T("RegistroBar.Filtro.PorCualquierCampo", "Filtrar por cualquier campo...");
            ToolTip.SetTip(BuscarRegistrosButton, SolvaDor.Shared.I18n.LanguageService.T("RegistroBar.Filtro.Ya", "Filtrar ya"));
        }

        /// <summary>La casilla solo sale en las fichas que de verdad distinguen lo que está de baja.</summary>
        public void ConLaCasillaDeBaja(string texto)
        {
            MostrarDeBajaCheck.Content = texto;
            MostrarDeBajaCheck.IsVisible = true;
            // TwoWay so ticking the box writes MostrarDeBaja back to the form; the binding
            // resolves against whatever DataContext the bar has at that moment and later.
            MostrarDeBajaCheck.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("MostrarDeBaja") { Mode = Avalonia.Data.BindingMode.TwoWay });
            _conBaja = true;
            // Called again here because the DataContext may already be set before the box is
            // enabled.
            EngancharLaBaja();
        }

        private bool _conBaja;

        // El formulario que pide elegir entre dar de baja o borrar la ficha.
        private SolvaDor.Shared.ViewModels.IPideBajaOBorrado? _bajaSuscrita;

        private void EngancharLaBaja()
        {
            // Unsubscribing first keeps a form from getting two handlers when this runs twice for
            // the same DataContext.
            if (_bajaSuscrita != null) _bajaSuscrita.SolicitarBajaOBorrado -= AlPedirBajaOBorrado;
            _bajaSuscrita = null;

            // Solo las fichas con la casilla de baja atienden la petición.
            if (!_conBaja || DataContext is not SolvaDor.Shared.ViewModels.IPideBajaOBorrado vm) return;
            vm.SolicitarBajaOBorrado += AlPedirBajaOBorrado;
            _bajaSuscrita = vm;
        }

        /// <summary>
        /// Pregunta al usuario si da de baja, borra o reactiva la ficha.
        ///
        /// El VM no abre diálogos: pide, la barra lo pregunta aquí y contesta con la elección.
        /// </summary>
        private async void AlPedirBajaOBorrado(object? sender, SolvaDor.Shared.ViewModels.PeticionBajaOBorrado peticion)
        {
            try
            {
                // Only a top-level Window can own the dialog; when the bar is not inside one the
                // request is dropped unanswered.
                if (TopLevel.GetTopLevel(this) is not Window raiz) return;
                // The labels keep the order of peticion.Opciones, so the index returned by the
                // dialog maps straight back to the option; the boolean marks only the delete
                // option.
                var lista = peticion.Opciones.Select(o => o switch
                {
                    SolvaDor.Shared.Datos.QueSeHaceConLaFicha.Borrar => (SolvaDor.Shared.I18n.LanguageService.T("Baja.Opcion.Borrar", "Borrar definitivamente"), true),
                    SolvaDor.Shared.Datos.QueSeHaceConLaFicha.DarDeBaja => (SolvaDor.Shared.I18n.LanguageService.T("Baja.Opcion.DarDeBaja", "Dar de baja (hoy)"), false),
                    _ => (SolvaDor.Shared.I18n.LanguageService.T("Baja.Opcion.Reactivar", "Reactivar"), false),
                }).ToList();
                var eleccion = await SolvaDor.Shared.Views.DialogoDeAviso.ElegirAsync(raiz, peticion.Titulo, peticion.Mensaje, lista);
                // A negative or out-of-range index, such as a closed dialog, means no choice, and
                // AlElegir is not called.
                if (eleccion >= 0 && eleccion < peticion.Opciones.Count) peticion.AlElegir(peticion.Opciones[eleccion]);
            }
            catch (Exception ex)
            {
                if (TopLevel.GetTopLevel(this) is Window raiz)
                    await SolvaDor.Shared.Views.DialogoDeAviso.MostrarAsync(raiz, SolvaDor.Shared.I18n.LanguageService.T("Baja.Error.Titulo", "No se ha podido hacer"),
                        SolvaDor.Shared.Data.DbEngineHelper.ExtraerDetalleError(ex));
            }
        }
        

        // Los botones de la barra tienen nombres propios; el formulario recoge su referencia
        // con estos nombres.
        public ComboBox CampoBusqueda => CampoBusquedaCombo;
        public TextBox BuscarTextBox => BuscarTextBoxControl;
        public TextBox FiltroAdicionalTextBox => FiltroAdicionalTextBoxControl;
        public Button NuevoButton => NuevoRegistroButton;
        public Button EditarButton => ModificarRegistroButton;
        public Button EliminarButton => EliminarRegistroButton;
        public Button ImprimirButton => ImprimirRegistroButton;
        public Button RefrescarButton => RefrescarRegistrosButton;
        public Button BuscarButton => BuscarRegistrosButton;
        public Button PrimeroButton => PrimerRegistroButton;
        public Button AnteriorButton => RegistroAnteriorButton;
        public Button SiguienteButton => RegistroSiguienteButton;
        public Button UltimoButton => UltimoRegistroButton;
        public Button SalirRegistroButton => SalirButton;
        public Button AceptarButton => AceptarEdicionButton;
        public Button CancelarButton => CancelarEdicionButton;

        public void PrepararUsoDirecto()
        {
            Button[] buttons =
            {
                NuevoRegistroButton,
                ModificarRegistroButton,
                EliminarRegistroButton,
                ImprimirRegistroButton,
                RefrescarRegistrosButton,
                BuscarRegistrosButton,
                PrimerRegistroButton,
                RegistroAnteriorButton,
                RegistroSiguienteButton,
                UltimoRegistroButton,
                SalirButton,
                AceptarEdicionButton,
                CancelarEdicionButton,
            };

            foreach (var button in buttons)
            {
                // Replacing the command drops the binding to the view model's command, so from
                // here on the Click handlers of the form do the work and nothing can disable the
                // button through CanExecute.
                button.Command = ComandoSiempreActivo;
                button.IsEnabled = true;
            }

            // Algunas fichas sustituyen estas propiedades al construirse; esta segunda pasada
            // deja la barra en estado de uso directo cuando el control ya se ha montado.
            Dispatcher.UIThread.Post(() =>
            {
                foreach (var button in buttons)
                {
                    button.Command = ComandoSiempreActivo;
                    button.IsEnabled = true;
                }
            }, DispatcherPriority.Loaded);
        }
        

        public void SetEditing(bool editing)
        {
            // Every visibility switch reasserts the direct-use commands; setting IsVisible here
            // also replaces the MostrarBarraNormal and MostrarBarraEdicion bindings for this bar.
            PrepararUsoDirecto();
            BarraNormalBorder.IsVisible = !editing;
            BarraEdicionBorder.IsVisible = editing;
        }

        public void SetCamposBusqueda(params string[] campos)
        {
            PrepararUsoDirecto();
            CampoBusquedaCombo.ItemsSource = campos;
            // With a null or empty list the combo keeps no selection; otherwise the first field is
            // chosen.
            if (campos != null && campos.Length > 0)
                CampoBusquedaCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Da a la barra un aspecto de tarjeta: bordes redondeados, sombra, grupos sin recuadro
        /// y rótulo junto al icono en Nuevo, Editar y Eliminar.
        /// </summary>
        public void ConAspectoModerno(bool sinCasillasDeBuscar)
        {
            // Sin nada que buscar, la fila de buscar se oculta entera.
            if (sinCasillasDeBuscar)
            {
                // Only hides the search row; the box stays where it was, so a form without search
                // still shows it in the bottom row.
                FilaDeBuscar.IsVisible = false;
            }
            else if (MostrarDeBajaCheck.IsVisible)
            {
                // La casilla de dar de baja pasa a la fila de buscar, en una columna propia
                // tras un hueco de 14 píxeles.
                if (MostrarDeBajaCheck.Parent is Panel padreDeLaCasilla)
                {
                    // A control can have only one parent, so the box must leave its panel before
                    // it joins FilaDeBuscar.
                    padreDeLaCasilla.Children.Remove(MostrarDeBajaCheck);
                    // The row starts with five columns, so these become column 5, a 14-pixel gap,
                    // and column 6, sized to the box.
                    FilaDeBuscar.ColumnDefinitions.Add(new ColumnDefinition(14, GridUnitType.Pixel));   // aire
                    FilaDeBuscar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                    // Count - 1 is the Auto column just added.
                    Grid.SetColumn(MostrarDeBajaCheck, FilaDeBuscar.ColumnDefinitions.Count - 1);
                    FilaDeBuscar.Children.Add(MostrarDeBajaCheck);
                }
            }

            foreach (var borde in new[] { BarraNormalBorder, BarraEdicionBorder })
            {
                borde.CornerRadius = new CornerRadius(12);
                borde.Padding = new Avalonia.Thickness(12, 10);
                borde.Margin = new Avalonia.Thickness(0, 0, 0, 12);
                // Offset 0,1, blur 4, in a dark colour whose alpha byte 1A is about 10% opacity.
                borde.BoxShadow = Avalonia.Media.BoxShadows.Parse("0 1 4 0 #1A0F172A");
            }

            BarraNormalBorder.Background = Avalonia.Media.Brushes.White;
            BarraNormalBorder.BorderBrush = Avalonia.Media.SolidColorBrush.Parse("#E2E8F0");

            // Los tres grupos cuelgan del mismo tablero, sin recuadro propio.
            foreach (var grupo in new[] { GrupoCrear, GrupoMover, GrupoHerramientas })
            {
                grupo.Background = Avalonia.Media.Brushes.Transparent;
                grupo.BorderThickness = new Avalonia.Thickness(0);
                grupo.Padding = new Avalonia.Thickness(0);
                grupo.Margin = new Avalonia.Thickness(0, 0, 18, 0);
            }

            foreach (var boton in new[] { NuevoRegistroButton, ModificarRegistroButton,
                EliminarRegistroButton, PrimerRegistroButton, RegistroAnteriorButton,
                RegistroSiguienteButton, UltimoRegistroButton, ImprimirRegistroButton,
                RefrescarRegistrosButton, BuscarRegistrosButton, SalirButton })
            {
                boton.CornerRadius = new CornerRadius(8);
                boton.Height = 40;
            }

            // Nuevo, Editar y Eliminar llevan la letra al lado del icono.
            Rotular(NuevoRegistroButton, SolvaDor.Shared.I18n.LanguageService.T("RegistroBar.Rotulo.Nuevo", "Nuevo"));
            Rotular(ModificarRegistroButton, SolvaDor.Shared.I18n.LanguageService.T("RegistroBar.Rotulo.Editar", "Editar"));
            Rotular(EliminarRegistroButton, SolvaDor.Shared.I18n.LanguageService.T("RegistroBar.Rotulo.Eliminar", "Eliminar"));
        }

        private static void Rotular(Button boton, string texto)
        {
            if (boton.Content is not Control icono) return;
            // Clearing Content first detaches the icon from the button, so it can be placed inside
            // the new StackPanel.
            boton.Content = null;
            boton.Content = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Children =
                {
                    icono,
                    new TextBlock { Text = texto, FontSize = 13, FontWeight = Avalonia.Media.FontWeight.SemiBold,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                },
            };
            // Con el texto al lado del icono, el ancho se mide con el conjunto.
            boton.Width = double.NaN;
            boton.Padding = new Avalonia.Thickness(14, 0);
        }

        private sealed class SiempreActivoCommand : ICommand
        {
            public event EventHandler? CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object? parameter) => true;

            public void Execute(object? parameter)
            {
            }
        }
    }
}
