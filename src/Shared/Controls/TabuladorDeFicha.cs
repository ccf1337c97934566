#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace SolvaDor.Shared.Controls;

// El tabulador entre los campos de una ficha: al pulsar Tab o Intro se pasa al
// siguiente campo que tiene parada. Los cuadros de escribir tienen parada por su
// IsTabStop y por no ser de solo lectura; los desplegables, por la clase de
// estilo "paradaDeFicha".
public static class TabuladorDeFicha
{
    // Le pone a una ventana las escuchas de Tab, Intro y F2 sobre los campos de
    // las raíces dadas. activo dice si esto está encendido en esta ventana.
    public static void Enganchar(Window ventana, Func<bool> activo, params Control[] raices)
    {
        ventana.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Shift is allowed because it means going backwards. Tab with Ctrl or Alt is left for
            // other handlers.
            if (e.Key != Key.Tab || (e.KeyModifiers & ~KeyModifiers.Shift) != KeyModifiers.None)
            {
                return;
            }
            // The event is marked handled only when the focus actually moved. Otherwise the normal
            // Tab navigation still runs.
            if (Saltar(ventana, activo, raices, atras: e.KeyModifiers == KeyModifiers.Shift, porIntro: false))
            {
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // El Intro sobre un desplegable cerrado se atiende por el túnel, antes de
        // que el propio desplegable se lo quede.
        ventana.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter || (e.KeyModifiers & ~KeyModifiers.Shift) != KeyModifiers.None)
            {
                return;
            }
            var desplegable = (ventana as TopLevel)?.FocusManager?.GetFocusedElement() as ComboBox;
            // With the list open, Enter belongs to the dropdown so it can pick an item. The field
            // jump applies only while it is closed.
            if (desplegable is null || desplegable.IsDropDownOpen)
            {
                return;
            }
            if (Saltar(ventana, activo, raices, atras: e.KeyModifiers == KeyModifiers.Shift, porIntro: true))
            {
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // This handler is registered without handledEventsToo. A control that consumes Enter, such
        // as a multi-line box or a button, keeps it, and only unconsumed Enters jump to the next
        // field.
        ventana.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter || (e.KeyModifiers & ~KeyModifiers.Shift) != KeyModifiers.None)
            {
                return;
            }
            if (Saltar(ventana, activo, raices, atras: e.KeyModifiers == KeyModifiers.Shift, porIntro: true))
            {
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble);
        // F2 con el foco en un cuadro de escribir pulsa el botón que tiene pegado
        // a su derecha (BotonDeAlLado), si lo hay.
        ventana.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.F2 || e.KeyModifiers != KeyModifiers.None)
            {
                return;
            }
            var cuadro = (ventana as TopLevel)?.FocusManager?.GetFocusedElement() as TextBox;
            if (cuadro is null)
            {
                return;
            }
            var boton = BotonDeAlLado(cuadro);
            if (boton is null)
            {
                return;
            }
            e.Handled = true;
            // This raises the Click routed event on the button rather than giving it focus, so the
            // caret stays in the text box.
            boton.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        }, RoutingStrategies.Bubble);
    }

    // Si la tecla que llegó es la de sumar, la del teclado numérico o la del
    // teclado principal, sin más modificador que la mayúscula.
    public static bool EsLaTeclaMas(KeyEventArgs e) =>
        (e.Key == Key.Add || e.Key == Key.OemPlus) &&
        (e.KeyModifiers & ~KeyModifiers.Shift) == KeyModifiers.None;

    // May+Intro sobre una rejilla de una ficha: sube a la fila de arriba, si la
    // hay, y la muestra en la misma columna. Con cualquier otra tecla no hace
    // nada y devuelve false.
    public static bool MayusIntroSubeUnaFila(DataGrid rejilla, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.Shift)
        {
            return false;
        }
        // The event is marked handled even on the first row, so Shift+Enter never reaches the
        // grid's own Enter handling.
        e.Handled = true;
        if (rejilla.SelectedIndex > 0)
        {
            rejilla.SelectedIndex--;
            var arriba = rejilla.SelectedItem;
            if (arriba is not null)
            {
                // Passing CurrentColumn keeps the view on the same column rather than scrolling
                // horizontally.
                rejilla.ScrollIntoView(arriba, rejilla.CurrentColumn);
            }
        }
        return true;
    }

    // El botón que queda pegado a la derecha del cuadro dentro de su panel,
    // habilitado y visible. null si no lo hay o si el cuadro está dentro de un
    // LookupBox, que ya atiende sus propios botones.
    public static Button? BotonDeAlLado(TextBox caja)
    {
        // Boxes inside a LookupBox are skipped so F2 is not acted on twice.
        if (caja.FindAncestorOfType<LookupBox>() is not null)
        {
            return null;
        }
        if (caja.Parent is not Panel panel)
        {
            return null;
        }
        var indice = panel.Children.IndexOf(caja);
        // Only the sibling immediately after the box counts, so a button further along in the same
        // panel is ignored.
        if (indice >= 0 && indice + 1 < panel.Children.Count &&
            panel.Children[indice + 1] is Button boton &&
            boton.IsEffectivelyEnabled && boton.IsEffectivelyVisible)
        {
            return boton;
        }
        return null;
    }

    // Pasa el foco a la parada siguiente (o a la anterior), dando la vuelta al
    // llegar a un extremo. Devuelve false si no hizo nada.
    private static bool Saltar(Window ventana, Func<bool> activo, Control[] raices, bool atras, bool porIntro)
    {
        if (!activo())
        {
            return false;
        }
        var enfoque = ventana.FocusManager?.GetFocusedElement() as Control;
        if (enfoque is null)
        {
            return false;
        }
        // El Intro en un cuadro de varias líneas se queda en el cuadro.
        if (porIntro && enfoque is TextBox letra && letra.AcceptsReturn)
        {
            return false;
        }
        var paradas = Paradas(raices);
        // The lookup is by the focused control itself. Focus inside a grid, or on a control that
        // is not a stop, gives -1.
        var posicion = paradas.IndexOf(enfoque);
        // Si la que tiene el foco no está entre las paradas de estas raíces, o es
        // la única, se deja como está.
        if (posicion < 0 || paradas.Count < 2)
        {
            return false;
        }
        // C# % can return a negative number, so the count is added before the second %. For
        // example, going back from position 0 with 5 stops gives ((-1 % 5) + 5) % 5 = 4, the last
        // stop.
        var siguiente = ((atras ? posicion - 1 : posicion + 1) % paradas.Count + paradas.Count) % paradas.Count;
        PonerElCursor(paradas[siguiente]);
        return true;
    }

    // Las paradas de las raíces, en orden de árbol: los campos visibles,
    // habilitados y enfocables que no están dentro de una rejilla.
    public static List<Control> Paradas(params Control[] raices) =>
        raices
            .Where(r => r.IsEffectivelyVisible)
            .SelectMany(r => r.GetVisualDescendants().OfType<Control>())
            .Where(c => c.IsEffectivelyVisible && c.IsEffectivelyEnabled && c.Focusable &&
                        c.FindAncestorOfType<DataGrid>() is null)
            .Where(c => c is TextBox t ? t.IsTabStop && !t.IsReadOnly :
                        c is ComboBox b ? b.Classes.Contains("paradaDeFicha") :
                        false)
            .ToList();

    // Pone el foco en la parada como si se hubiera llegado con Tab y, si es un
    // cuadro de escribir, selecciona todo su texto.
    public static void PonerElCursor(Control parada)
    {
        // Focusing with NavigationMethod.Tab makes the control treat this as keyboard navigation,
        // just as a real Tab would.
        parada.Focus(NavigationMethod.Tab, KeyModifiers.None);
        if (parada is TextBox cuadro)
        {
            // With all the text selected, typing replaces the existing value instead of appending
            // to it.
            cuadro.SelectAll();
        }
    }

    // Los cuadros de escribir de las raíces, en los mismos términos de las paradas.
    public static List<TextBox> Casillas(params Control[] raices) =>
        raices
            .Where(r => r.IsEffectivelyVisible)
            .SelectMany(r => r.GetVisualDescendants().OfType<TextBox>())
            .Where(t => t.IsEffectivelyVisible && t.IsEffectivelyEnabled && t.IsTabStop && t.Focusable && !t.IsReadOnly)
            .Where(t => t.FindAncestorOfType<DataGrid>() is null)
            .ToList();
}
