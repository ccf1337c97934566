using System.Linq;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace SolvaDor.Shared.Controls;

/// <summary>
/// Alt+Intro pulsa el botón Aceptar visible de la ventana abierta; si no lo hay,
/// la ventana que sepa hacerlo elige lo que se está viendo. Con un escuchador en
/// la clase Window, lo tienen todas las ventanas del programa.
/// </summary>
public static class AceptarConAltIntro
{
    private static bool _iniciado;

    /// <summary>
    /// Registered once for the whole process; later calls do nothing.
    /// </summary>
    public static void Iniciar()
    {
        if (_iniciado)
            return;
        _iniciado = true;
        InputElement.KeyDownEvent.AddClassHandler<Window>(AlPulsar, RoutingStrategies.Bubble);
    }

    private static void AlPulsar(Window ventana, KeyEventArgs e)
    {
        // Only Alt alone: Ctrl+Alt+Enter or Shift+Alt+Enter are ignored.
        if (e.Handled || e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.Alt)
            return;

        // Solo lo que se ve: un botón oculto no debe ganarle al visible.
        Button? aceptar = ventana
            .GetVisualDescendants()
            .OfType<RegistroBar>()
            .Select(b => b.AceptarButton)
            .FirstOrDefault(b => b.IsEffectivelyVisible);
        if (aceptar is not null)
        {
            e.Handled = true;
            // The key is consumed before the enabled check, so a disabled button still blocks the
            // window's own Alt+Enter handling.
            if (!aceptar.IsEffectivelyEnabled)
                return; // deshabilitado: la tecla se consume sin pulsar nada
            // Focus first, so a field being edited loses focus and commits its value before the
            // click.
            aceptar.Focus();
            ((IInvokeProvider)new ButtonAutomationPeer(aceptar)).Invoke();
            return;
        }

        // Sin botón Aceptar a la vista: la propia ventana decide qué elegir.
        if (ventana is IElegibleConAltIntro elegible)
        {
            e.Handled = true;
            elegible.ElegirLoQueSeEstaViendo();
        }
    }
}
