using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Controls
{
    /// <summary>
    /// Hace que los DatePicker vacíos muestren día, mes y año traducidos en vez de
    /// «dd/mm/yyyy», y permite vaciar los que llevan la clase correspondiente.
    /// Se instala sin tocar la plantilla de cada uno.
    /// </summary>
    public static class FechasDeLosDatePicker
    {
        /// <summary>
        /// Class a DatePicker must carry for Delete or Backspace to clear it; pickers without it
        /// keep the default key handling.
        /// </summary>
        public const string ClaseSePuedeVaciar = "sePuedeVaciar";

        /// <summary>
        /// Guards Iniciar so the class handlers are registered only once; a second registration
        /// would run each handler twice per event.
        /// </summary>
        private static bool _iniciado;

        /// <summary>
        /// Se llama una sola vez, al arrancar, antes de que se abra ninguna pantalla.
        /// </summary>
        public static void Iniciar()
        {
            if (_iniciado)
                return;
            _iniciado = true;

            // Aplicar la plantilla trae consigo los tres TextBlock de «dd/mm/yyyy».
            TemplatedControl.TemplateAppliedEvent
                .AddClassHandler<DatePicker>((d, _) => Traducir(d));

            // La fecha se puede borrar desde el campo y desde el calendario; se retraduce en las dos.
            DatePicker.SelectedDateProperty.Changed
                .AddClassHandler<DatePicker>((d, _) => Traducir(d));

            // Tunnel routing reaches the picker before its inner parts, so the key is seen and
            // marked handled before any child control acts on it.
            DatePicker.KeyDownEvent
                .AddClassHandler<DatePicker>(AlPulsar, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }

        /// <summary>
        /// Cambia el marcador por la palabra que le corresponde a cada segmento. Los
        /// TextBlock se buscan por su nombre de la plantilla («PART_YearTextBlock»).
        /// </summary>
        private static void Traducir(DatePicker d)
        {
            // Hay que esperar a que el segmento termine de componerse: cambiarle un
            // texto a mitad de la inicialización de su plantilla no llega a verse.
            Dispatcher.UIThread.Post(() =>
            {
                // Con fecha ya se están viendo las cifras: se respetan.
                if (d.SelectedDate != null)
                    return;

                // Only TextBlocks named after the three template parts change; any other text in
                // the template is written back unchanged.
                foreach (var visual in d.GetVisualDescendants().OfType<TextBlock>())
                    visual.Text = visual.Name switch
                    {
                        "PART_DayTextBlock" => LanguageService.T("Common.Fecha.Dia", "día"),
                        "PART_MonthTextBlock" => LanguageService.T("Common.Fecha.Mes", "mes"),
                        "PART_YearTextBlock" => LanguageService.T("Common.Fecha.Ano", "año"),
                        _ => visual.Text
                    };
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Un campo que ha de poder quedarse en blanco lleva la clase. Los que sí tienen
        /// que ir llenos no la llevan y conservan su comportamiento de siempre.
        /// </summary>
        private static void AlPulsar(DatePicker d, Avalonia.Input.KeyEventArgs e)
        {
            // Any key other than Delete or Backspace goes on to the normal handling untouched.
            if (e.Key is not (Avalonia.Input.Key.Delete or Avalonia.Input.Key.Back))
                return;
            // A disabled picker is never cleared, even with the class.
            if (!d.Classes.Contains(ClaseSePuedeVaciar) || !d.IsEnabled)
                return;

            // Setting null raises SelectedDate changed, which runs Traducir and puts the
            // translated placeholders back.
            d.SelectedDate = null;
            // Marking the key handled stops it from reaching the picker's own parts after the date
            // is cleared.
            e.Handled = true;
        }
    }
}
