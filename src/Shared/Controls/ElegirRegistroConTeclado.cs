using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System.Linq;

namespace SolvaDor.Shared.Controls
{
    /// <summary>La navegación por teclado de la pestaña de selección del selector:
    /// al abrir, el foco va al filtro adicional; Intro en la búsqueda o en el filtro busca y posa
    /// el foco en la primera fila, e Intro sobre una fila vuelve a los datos generales.</summary>
    public static class ElegirRegistroConTeclado
    {
        /// <param name="pestanaDeSeleccion">La pestaña donde viven la barra y la rejilla: es la que
        /// se selecciona al buscar con Intro.</param>
        public static void Enganchar(Window ventana, RegistroBar barra, TabControl pestanas, TabItem pestanaDeSeleccion,
                                     DataGrid rejilla, System.Func<bool> enEdicion)
        {
            ventana.Opened += (_, _) =>
            {
                // Applied on Opened so the title style reaches the visual tree once it exists.
                Styles.ErpTabTitleStyle.ApplyTo(ventana);
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // Checked again inside the posted callback because edit mode or the selected
                    // tab may change before it runs.
                    if (enEdicion() || pestanas.SelectedItem != pestanaDeSeleccion) return;
                    barra.FiltroAdicionalTextBox.Focus(NavigationMethod.Tab);
                }, Avalonia.Threading.DispatcherPriority.Background);
            };

            // Tunnel routing catches Enter before the TextBox handles it itself.
            barra.BuscarTextBox.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None || enEdicion()) return;
                e.Handled = true;
                // The command runs first; the grid is read later in the Background post so the
                // results have been loaded and laid out before the first row is chosen.
                barra.BuscarButton.Command?.Execute(null);
                pestanas.SelectedItem = pestanaDeSeleccion;
                Avalonia.Threading.Dispatcher.UIThread.Post(() => IrALaPrimeraFila(rejilla),
                    Avalonia.Threading.DispatcherPriority.Background);
            }, RoutingStrategies.Tunnel);
            // Same behaviour as the search box: Enter in the extra filter searches too.
            barra.FiltroAdicionalTextBox.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None || enEdicion()) return;
                e.Handled = true;
                barra.BuscarButton.Command?.Execute(null);
                pestanas.SelectedItem = pestanaDeSeleccion;
                Avalonia.Threading.Dispatcher.UIThread.Post(() => IrALaPrimeraFila(rejilla),
                    Avalonia.Threading.DispatcherPriority.Background);
            }, RoutingStrategies.Tunnel);

            // Mayús+Intro lo atiende `TabuladorDeFicha.MayusIntroSubeUnaFila`; Intro sobre una fila
            // de la lista la elige y vuelve a los datos generales.
            rejilla.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                // Shift+Enter is left entirely to that helper; when it reports true nothing else
                // here runs.
                if (TabuladorDeFicha.MayusIntroSubeUnaFila(rejilla, e)) return;
                if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None || enEdicion()) return;
                // With no row selected, Enter is not marked handled and keeps its default
                // behaviour.
                if (rejilla.SelectedItem == null) return;

                e.Handled = true;
                IrAGenerales(pestanas);
            }, RoutingStrategies.Tunnel);

            // Doble clic sobre una fila de la lista = elegirla: vuelve a los datos generales igual
            // que Intro.
            rejilla.DoubleTapped += (_, e) =>
            {
                if (enEdicion()) return;
                if (rejilla.SelectedItem == null) return;
                if (e.Source is not Avalonia.Visual visual) return;
                // Only double-clicks on a row count; clicks on headers or empty grid area do
                // nothing.
                if (visual.FindAncestorOfType<DataGridRow>(includeSelf: true) == null) return;

                e.Handled = true;
                IrAGenerales(pestanas);
            };
        }

        private static void IrALaPrimeraFila(DataGrid rejilla)
        {
            var fuente = rejilla.ItemsSource;
            // With no results the selection and focus stay unchanged.
            if (fuente == null || !fuente.Cast<object>().Any()) return;

            rejilla.SelectedIndex = 0;
            var columna = rejilla.Columns.FirstOrDefault(c => c.IsVisible);
            var fila = rejilla.SelectedItem;
            if (fila != null) rejilla.ScrollIntoView(fila, columna);
            // Setting the current column to the first visible one makes the keyboard start at that
            // cell.
            rejilla.CurrentColumn = columna;
            rejilla.Focus(NavigationMethod.Tab);
        }

        private static void IrAGenerales(TabControl pestanas)
        {
            var pestanaDatos = pestanas.Items.OfType<TabItem>()
                .FirstOrDefault(t => t.Tag as string == "PestanaDeDatos");
            // Forms without a tab tagged "PestanaDeDatos" do nothing on Enter or double-click.
            if (pestanaDatos == null) return;

            pestanas.SelectedItem = pestanaDatos;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Deferred so focus is set after the newly selected tab has been shown.
                pestanaDatos.Focus(NavigationMethod.Tab);
            }, Avalonia.Threading.DispatcherPriority.Background);
        }
    }
}
