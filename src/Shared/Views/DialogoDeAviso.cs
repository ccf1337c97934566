using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Views;

/// <summary>Un aviso/confirmación al estilo del resto de los diálogos del ERP
/// (cuerpo blanco) en vez del chrome del sistema operativo, que rompía la
/// estética de la aplicación. Los textos de los botones salen del idioma
/// activo al construirse el diálogo.</summary>
public static class DialogoDeAviso
{
    /// <summary>Aviso de un botón (Aceptar).</summary>
    public static async Task MostrarAsync(Window propietario, string titulo, string mensaje)
    {
        var aceptar = new Button { Content = LanguageService.T("Common.Accept"), Width = 100, Height = 32,
            Background = new SolidColorBrush(Color.Parse("#2563EB")), Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Right };
        // A read-only, borderless TextBox instead of a TextBlock lets the user select and copy the
        // message.
        var texto = new TextBox
        {
            Text = mensaje, TextWrapping = TextWrapping.Wrap, MaxWidth = 420,
            IsReadOnly = true, AcceptsReturn = true,
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Padding = new Thickness(0), Foreground = Brushes.Black,
        };
        // The 360 scroll cap keeps a long message inside the window's 560 maximum, leaving room
        // for the title and button.
        var dialogo = Montar(titulo, new ScrollViewer { MaxHeight = 360, Content = texto },
            new Border { Margin = new Thickness(0, 16, 0, 0), Child = aceptar });
        aceptar.Click += (_, _) => dialogo.Close();
        await dialogo.ShowDialog(propietario);
    }

    /// <summary>Pregunta Aceptar/Cancelar: true si el usuario confirma.</summary>
    public static async Task<bool> PreguntarAsync(Window propietario, string titulo, string mensaje)
    {
        // Only the Accept handler sets this, so closing from the title bar or with Cancel returns
        // false.
        var confirmado = false;
        var aceptar = new Button { Content = LanguageService.T("Common.Accept"), Width = 100, Height = 32,
            Background = new SolidColorBrush(Color.Parse("#DC2626")), Foreground = Brushes.White };
        var cancelar = new Button { Content = LanguageService.T("Common.Cancel"), Width = 100, Height = 32 };
        // Cancel is added before Accept, so it sits on the left.
        var botones = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8, Margin = new Thickness(0, 16, 0, 0),
            Children = { cancelar, aceptar },
        };
        var dialogo = Montar(titulo, new ScrollViewer
        {
            MaxHeight = 360,
            Content = new TextBlock { Text = mensaje, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 },
        }, botones);
        aceptar.Click += (_, _) => { confirmado = true; dialogo.Close(); };
        cancelar.Click += (_, _) => dialogo.Close();
        await dialogo.ShowDialog(propietario);
        return confirmado;
    }

    /// <summary>Pregunta con varias respuestas (una por botón, en el orden
    /// dado): devuelve el índice del botón pulsado o -1 si se cerró sin
    /// elegir. Cancelar va primero y los botones dados le siguen de izquierda
    /// a derecha; los marcados como peligro salen en rojo.</summary>
    public static async Task<int> ElegirAsync(Window propietario, string titulo, string mensaje,
        IReadOnlyList<(string Etiqueta, bool Peligro)> botones)
    {
        // Stays -1 when the user presses Cancel or closes the window from its title bar. The
        // returned value is an index into botones, not into the row's children, where Cancel sits
        // at position 0.
        var elegida = -1;
        var filaBotones = new WrapPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        // Declared before the buttons so their handlers can refer to the window. It is assigned
        // before ShowDialog, so a click never finds it null.
        Window? dialogo = null;
        var cancelar = new Button { Content = LanguageService.T("Common.Cancel"), MinWidth = 100, Height = 32,
            Margin = new Thickness(8, 0, 0, 0) };
        cancelar.Click += (_, _) => dialogo?.Close();
        filaBotones.Children.Add(cancelar);
        // With an empty list only Cancel is shown and the result is always -1.
        for (var i = 0; i < botones.Count; i++)
        {
            // Copy the loop index into a fresh local so each handler keeps its own value. A C#
            // for-loop variable is shared across iterations, so capturing i directly would make
            // every button report botones.Count.
            var esta = i;
            var boton = new Button { Content = botones[i].Etiqueta, MinWidth = 100, Height = 32,
                Margin = new Thickness(8, 0, 0, 0),
                Background = new SolidColorBrush(Color.Parse(botones[i].Peligro ? "#DC2626" : "#2563EB")),
                Foreground = Brushes.White,
            };
            boton.Click += (_, _) => { elegida = esta; dialogo?.Close(); };
            filaBotones.Children.Add(boton);
        }
        dialogo = Montar(titulo, new ScrollViewer
        {
            MaxHeight = 360,
            Content = new TextBlock { Text = mensaje, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 },
        }, filaBotones);
        await dialogo.ShowDialog(propietario);
        return elegida;
    }

    // Marco común: título, cuerpo con scroll y acciones; tamaño según contenido.
    private static Window Montar(string titulo, Control cuerpo, Control pie)
    {
        var marco = new DockPanel { LastChildFill = true };
        var encabezado = new TextBlock { Text = titulo, FontSize = 16, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 16) };
        DockPanel.SetDock(encabezado, Dock.Top);
        DockPanel.SetDock(pie, Dock.Bottom);
        marco.Children.Add(encabezado);
        marco.Children.Add(pie);
        // The body must be added last: with LastChildFill it takes whatever space the header and
        // footer leave.
        marco.Children.Add(cuerpo);
        // The height follows the content but stays between 220 and 560; the width is fixed at 480.
        return new Window
        {
            Title = titulo, Width = 480, MinHeight = 220, MaxHeight = 560,
            SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false, Background = Brushes.White,
            Content = new Border { Padding = new Thickness(18), Child = marco },
        };
    }
}
