/*
 * Holds the toolbar icons as path-markup strings and builds Avalonia controls from them. The
 * strings are only turned into geometry when Dibujo or Boton runs Geometry.Parse, so nothing
 * checks them before that. Dibujo gives a bare sized icon. Boton puts an icon and an optional
 * label in a fixed-height button with a tooltip.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace SolvaDor.Shared.Controls
{
    /// <summary>
    /// Geometrías de los iconos de la barra de herramientas, compartidas por todas
    /// las pantallas, y los controles que las dibujan.
    /// </summary>
    public static class IconosDeCodigo
    {
        // --- Iconos de toolbar --------------------------------------------------

        public const string Buscar = "M9.5,3A6.5,6.5 0,0 1 16,9.5C16,11.11 15.41,12.59 14.44,13.73L14.71,14H15.5L20.5,19L19,20.5L14,15.5V14.71L13.73,14.44C12.59,15.41 11.11,16 9.5,16A6.5,6.5 0,0 1 3,9.5A6.5,6.5 0,0 1 9.5,3M9.5,5C7,5 5,7 5,9.5S7,14 9.5,14 14,12 14,9.5 12,5 9.5,5Z";
        /// <summary>
        /// Each constant is passed as the dibujo argument, and both builders parse it again on
        /// every call, so a bad string shows up only when a screen builds that icon.
        /// </summary>
        public const string NuevaIncidencia = "M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h6v-2H6V4h7v5h5v1.1l2-2V8l-6-6m6.1 8.9-1.2 1.2 2 2 1.2-1.2a.5.5 0 0 0 0-.7l-1.3-1.3a.5.5 0 0 0-.7 0M14 17.1V19h1.9l5.6-5.6-1.9-1.9L14 17.1Z";
        public const string Mantenimiento = "M3 5h12v2H3V5m0 4h12v2H3V9m0 4h7v2H3v-2m0 4h7v2H3v-2m16.4-2.1.9-.7a.3.3 0 0 0 .1-.4l-.9-1.5a.3.3 0 0 0-.4-.1l-1.1.4a3.3 3.3 0 0 0-.8-.5l-.2-1.1a.3.3 0 0 0-.3-.3h-1.7a.3.3 0 0 0-.3.3l-.2 1.1a3.3 3.3 0 0 0-.8.5l-1.1-.4a.3.3 0 0 0-.4.1l-.9 1.5a.3.3 0 0 0 .1.4l.9.7a3.4 3.4 0 0 0 0 1l-.9.7a.3.3 0 0 0-.1.4l.9 1.5a.3.3 0 0 0 .4.1l1.1-.4c.2.2.5.4.8.5l.2 1.1a.3.3 0 0 0 .3.3h1.7a.3.3 0 0 0 .3-.3l.2-1.1c.3-.1.6-.3.8-.5l1.1.4a.3.3 0 0 0 .4-.1l.9-1.5a.3.3 0 0 0-.1-.4l-.9-.7a3.4 3.4 0 0 0 0-1m-3.6 2.1a1.6 1.6 0 1 1 0-3.2 1.6 1.6 0 0 1 0 3.2Z";
        public const string Oportunidad = "M3 4h18l-7.5 8.6V21l-3-1.8v-6.6L3 4Z";

        public const string Abrir = "M14 3v2h3.6l-9.8 9.8 1.4 1.4L19 6.4V10h2V3h-7M5 5h5V3H5a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2v-5h-2v5H5V5Z";
        public const string Nuevo = "M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2Z";
        public const string Panel = "M4 20h16v2H2V2h2v18M6 16h3v-5H6v5m5 0h3V7h-3v9m5 0h3v-7h-3v7Z";
        public const string Casa = "M12 3 2 12h3v8h5v-6h4v6h5v-8h3L12 3Z";
        public const string Recibo = "M6 2h12a1 1 0 0 1 1 1v19l-3-2-2 2-2-2-2 2-2-2-3 2V3a1 1 0 0 1 1-1m2 5v2h8V7H8m0 4v2h8v-2H8Z";
        public const string Entrada = "M13 3v8h3l-4 5-4-5h3V3h2M4 18h16v2H4v-2Z";
        public const string Libro = "M6 2h13a1 1 0 0 1 1 1v18a1 1 0 0 1-1 1H6a3 3 0 0 1-3-3V5a3 3 0 0 1 3-3m0 2a1 1 0 0 0-1 1v12.2c.3-.1.6-.2 1-.2h12V4H6m0 14a1 1 0 0 0 0 2h12v-2H6Z";
        public const string Dinero = "M2 6h20v12H2V6m2 2v8h16V8H4m8 1a3 3 0 1 1 0 6 3 3 0 0 1 0-6Z";
        public const string Caja = "M12 2 3 6v12l9 4 9-4V6l-9-4m0 2.2 6.2 2.8L12 9.8 5.8 7 12 4.2M5 8.5l6 2.7v7.6l-6-2.7V8.5m8 10.3v-7.6l6-2.7v7.6l-6 2.7Z";
        public const string Aviso = "M12 2 1 21h22L12 2m0 4 7.5 13h-15L12 6m-1 4v5h2v-5h-2m0 6v2h2v-2h-2Z";

        public const string Refrescar = "M17.7 6.3A8 8 0 0 0 4.3 12H2l3.5 3.5L9 12H6.5a5.5 5.5 0 1 1 1.6 3.9l-1.4 1.4A8 8 0 1 0 17.7 6.3Z";
        public const string Subir = "M7.4 15.4 12 10.8l4.6 4.6L18 14l-6-6-6 6 1.4 1.4Z";
        public const string Bajar = "M7.4 8.6 12 13.2l4.6-4.6L18 10l-6 6-6-6 1.4-1.4Z";
        public const string Editar = "M20.7 7a1 1 0 0 0 0-1.4l-2.3-2.3a1 1 0 0 0-1.4 0l-1.8 1.8 3.7 3.7L20.7 7M3 17.2V21h3.8L17.8 9.9l-3.7-3.7L3 17.2Z";
        public const string Imprimir = "M18 3H6v4h12V3M19 9H5a3 3 0 0 0-3 3v5h4v4h12v-4h4v-5a3 3 0 0 0-3-3m-3 10H8v-5h8v5m3-6a1 1 0 1 1 0-2 1 1 0 0 1 0 2Z";
        public const string Carpeta = "M10 4H4a2 2 0 0 0-2 2v12a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2h-8l-2-2Z";
        public const string Microfono = "M12 2a3 3 0 0 1 3 3v6a3 3 0 0 1-6 0V5a3 3 0 0 1 3-3m7 9a7 7 0 0 1-6 6.9V21h-2v-3.1A7 7 0 0 1 5 11h2a5 5 0 0 0 10 0h2Z";
        public const string Borrar = "M9 3v1H4v2h1v13a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V6h1V4h-5V3H9m-2 3h10v13H7V6m2 2v9h2V8H9m4 0v9h2V8h-2Z";

        // --- Iconos monocolor (no emoji) ----------------------------------------

        /// <summary>
        /// Un icono de toolbar. Usa el Foreground del tema para seguir el modo
        /// claro/oscuro.
        /// </summary>
        public static PathIcon Dibujo(string dibujo, double tamano = 16)
        {
            // No Foreground is set here, so the icon takes its colour from the surrounding theme.
            // One tamano sets both sides: tamano 20 gives a 20×20 icon, and the default gives
            // 16×16.
            return new PathIcon
            {
                Data = Geometry.Parse(dibujo),
                Width = tamano,
                Height = tamano,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Un botón de la barra de herramientas: dibujo + texto.
        /// </summary>
        public static Button Boton(string dibujo, string rotulo, string tooltip)
        {
            // Laid out horizontally with 6 px between the icon and the label, both centred
            // vertically.
            var contenido = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // The icon is built inline at a fixed 16 px instead of through Dibujo, so changes to
            // Dibujo do not reach toolbar buttons.
            contenido.Children.Add(new PathIcon
            {
                Data = Geometry.Parse(dibujo),
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center
            });
            // An empty rotulo leaves an icon-only button. A null rotulo throws here, because
            // Length is read with no null check.
            if (rotulo.Length > 0)
                contenido.Children.Add(new TextBlock
                {
                    Text = rotulo,
                    VerticalAlignment = VerticalAlignment.Center
                });

            // The fixed height of 32 keeps buttons with and without text the same height. The 4 px
            // right margin spaces out buttons placed one after another.
            var boton = new Button
            {
                Content = contenido,
                Height = 32,
                Padding = new Avalonia.Thickness(10, 0),
                Margin = new Avalonia.Thickness(0, 0, 4, 0)
            };
            // An empty tooltip falls back to the label: Boton(Nuevo, "Nuevo", "") shows "Nuevo" on
            // hover. If both are empty the tip is an empty string, and a null tooltip throws like
            // a null rotulo.
            ToolTip.SetTip(boton, tooltip.Length > 0 ? tooltip : rotulo);
            return boton;
        }
    }
}
