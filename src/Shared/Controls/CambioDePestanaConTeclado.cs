using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Controls
{
    /// <summary>Mayús+Tabulador, desde un campo editable de la ficha, pasa a la siguiente pestaña y deja
    /// el cursor en su primer campo. Se engancha una sola vez.</summary>
    public static class CambioDePestanaConTeclado
    {
        private static bool _iniciado;

        /// <summary>
        /// Registers one class handler for every Window; the flag keeps repeated calls from adding
        /// a second handler, which would move two tabs per keypress.
        /// </summary>
        public static void Iniciar()
        {
            if (_iniciado) return;
            _iniciado = true;

            // Tunnel routing sees Shift+Tab at the window before the focused field, so the default
            // backward focus move can be suppressed.
            InputElement.KeyDownEvent.AddClassHandler<Window>(AlPulsar, RoutingStrategies.Tunnel, handledEventsToo: false);
        }

        private static void AlPulsar(Window ventana, KeyEventArgs e)
        {
            // Only plain Shift+Tab; Ctrl+Shift+Tab or Alt combinations fall through to normal
            // handling.
            if (e.Handled || e.Key != Key.Tab || e.KeyModifiers != KeyModifiers.Shift) return;

            // La pestaña que barremos es la del control que tiene el foco; si el foco está fuera
            // de pestañas, la primera pestaña visible del formulario.
            if (ventana.FocusManager?.GetFocusedElement() is not Control centro) return;

            // Solo desde un campo de texto editable o un combo marcado como parada de la ficha,
            // y nunca desde dentro de una rejilla.
            bool esParadaDeFicha = centro is TextBox { IsReadOnly: false }
                || (centro is ComboBox && centro.Classes.Contains("paradaDeFicha"));
            // Inside a grid Shift+Tab keeps its cell navigation.
            if (!esParadaDeFicha || centro.FindAncestorOfType<DataGrid>() != null) return;

            TabControl? pestanas = centro.FindAncestorOfType<TabControl>()
                ?? ventana.GetVisualDescendants().OfType<TabControl>().FirstOrDefault(t => t.IsEffectivelyVisible);
            if (pestanas == null) return;

            var candidatas = LasQueSeRellenan(pestanas);
            if (candidatas.Count == 0) return;

            // Marked handled only once there is somewhere to go; with no candidate tabs the
            // default backward tab still happens.
            e.Handled = true;
            // If the selected tab is not a candidate (for example a selection tab), IndexOf gives
            // -1, so a jump of 1 lands on candidate 0.
            int actual = candidatas.IndexOf(pestanas.SelectedItem as TabItem ?? candidatas[0]);
            IrALaSiguiente(pestanas, candidatas, actual, 1);
        }

        private static List<TabItem> LasQueSeRellenan(TabControl pestanas)
        {
            return pestanas.Items
                .OfType<TabItem>()
                .Where(t => t.IsVisible && t.IsEnabled)
                .Where(t =>
                {
                    // Las pestañas de selección y las de solo consulta no tienen campos que rellenar.
                    if (t.Tag is not string marca) return true;
                    // Untagged tabs, or tags with any other string, count as fillable.
                    return marca != "PestanaDeSeleccion" && marca != "PestanaSoloConsulta";
                })
                .ToList();
        }

        private static void IrALaSiguiente(TabControl pestanas, List<TabItem> candidatas, int actual, int salto)
        {
            // Si tras recorrer todas las candidatas ninguna tiene dónde poner el cursor, parar:
            // el foco se queda donde está.
            if (salto > candidatas.Count) return;

            // Modulo wraps around: from index 2 of 3, a jump of 1 selects index 0.
            pestanas.SelectedItem = candidatas[(actual + salto) % candidatas.Count];

            // Se difiere al Background para que la pestaña recién elegida ya tenga el layout hecho;
            // si no tiene ningún campo donde parar, se pasa a la siguiente.
            Dispatcher.UIThread.Post(() =>
            {
                var primero = TabuladorDeFicha.Paradas(new Control[] { pestanas }).FirstOrDefault();
                // Retries from the same starting index with a larger jump, so each attempt selects
                // the next candidate along.
                if (primero == null) { IrALaSiguiente(pestanas, candidatas, actual, salto + 1); return; }
                TabuladorDeFicha.PonerElCursor(primero);
            }, DispatcherPriority.Background);
        }
    }
}
