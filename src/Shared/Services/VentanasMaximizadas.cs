using Avalonia.Controls;

namespace SolvaDor.Shared.Services;

/// <summary>
/// Las fichas grandes se abren maximizadas cuando no caben en la pantalla; las que además tienen
/// un tamaño mínimo para verse bien van dentro de un desplazamiento.
/// </summary>
public static class VentanasMaximizadas
{
    /// <summary>Al abrirse, si la ventana es más grande que la zona de trabajo de su pantalla, se maximiza.</summary>
    public static void AplicarSiProcede(Window ventana)
    {
        ventana.Opened += (_, _) =>
        {
            var pantalla = ventana.Screens.ScreenFromWindow(ventana) ?? ventana.Screens.Primary;
            if (pantalla is null) return;
            var zona = pantalla.WorkingArea.Size.ToSize(pantalla.Scaling);
            if (ventana.Bounds.Width >= zona.Width || ventana.Bounds.Height >= zona.Height)
                ventana.WindowState = WindowState.Maximized;
        };
    }

    /// <summary>
    /// El contenido dentro de un desplazamiento con su tamaño mínimo, y la ventana maximizada: en
    /// una pantalla pequeña se desplaza en vez de cortarse.
    /// </summary>
    public static Control MaximizadaConDesplazamiento(Window ventana, Control contenido, int anchoMinimo, int altoMinimo)
    {
        contenido.MinWidth = anchoMinimo;
        contenido.MinHeight = altoMinimo;
        ventana.WindowState = WindowState.Maximized;
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = contenido,
        };
    }
}
