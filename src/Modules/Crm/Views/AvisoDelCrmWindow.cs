/*
 * Builds a fixed-width startup dialog that lists pending CRM work. It shows a headline assembled
 * from the notice's pieces, an optional scrollable list of rows, a note, and a button row. The
 * constructor adds these parts from top to bottom. The checkbox saves the startup preference as
 * soon as it changes, whatever way the window is later closed. After the window closes, the caller
 * reads AbrirLasOlvidadas, which is true only if the forgotten-opportunities button was used; that
 * button exists only when Olvidadas is above zero.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using SolvaDor.Shared.Crm;
using SolvaDor.Shared.Localization;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Crm.Views
{
    public class AvisoDelCrmWindow : Window
    {
        // Si quien lo cierra pulsa «ver las olvidadas», lo dice en esta propiedad.
        public bool AbrirLasOlvidadas { get; private set; }

        public AvisoDelCrmWindow(AvisoDelCrm aviso)
        {
            // A null notice is replaced by AvisoDelCrm.Callado(), so none of the helpers below
            // need a null check.
            AvisoDelCrm a = aviso ?? AvisoDelCrm.Callado();

            Title = T("Crm.AvisoArranque.Titulo", "Lo que tienes pendiente");
            Width = 760;
            MinWidth = 560;
            // The height follows the content up to MaxHeight 560, while the width stays at 760
            // because resizing is off.
            SizeToContent = SizeToContent.Height;
            MaxHeight = 560;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.Parse("#D4D0C8"));
            FontSize = 12;

            var panel = new StackPanel { Margin = new Thickness(16) };
            // The headline turns red when the notice is urgent and is dark grey otherwise.
            panel.Children.Add(new TextBlock
            {
                Text = Titular(a),
                FontSize = 15,
                FontWeight = FontWeight.Bold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.Parse(a.EsUrgente ? "#B91C1C" : "#1F2937")),
                Margin = new Thickness(0, 0, 0, 12)
            });

            // When there are no lines, the list box is skipped entirely, but the headline, the
            // note and the buttons still appear.
            if (a.Lineas.Count > 0)
                panel.Children.Add(Lista(a));

            panel.Children.Add(new TextBlock
            {
                Text = T("Crm.AvisoArranque.UnaVez",
                    "Este aviso sale una sola vez cada vez que se abre el programa, y solo cuando hay algo que mirar. El CRM está en Ventas, CRM, Oportunidades."),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.Parse("#4B5563")),
                Margin = new Thickness(0, 12, 0, 0)
            });

            // Botones is an instance method because its click handlers set AbrirLasOlvidadas and
            // call Close on this window.
            panel.Children.Add(Botones(a));
            Content = panel;
        }

        // «Tienes 2 actividad(es) vencida(s) y 1 para hoy.», en orden.
        static string Titular(AvisoDelCrm a)
        {
            var trozos = new List<string>();
            foreach (TrozoDelAviso trozo in a.Trozos)
            {
                string plantilla;
                // Any key other than "Vencidas" or "Hoy" falls through to the template for
                // opportunities without a next action.
                switch (trozo.Clave)
                {
                    case "Vencidas":
                        plantilla = T("Crm.AvisoArranque.Trozo.Vencidas", "{0} actividad(es) vencida(s)");
                        break;
                    case "Hoy":
                        plantilla = T("Crm.AvisoArranque.Trozo.Hoy", "{0} para hoy");
                        break;
                    default:
                        plantilla = T("Crm.AvisoArranque.Trozo.Olvidadas", "{0} oportunidad(es) sin próxima acción");
                        break;
                }
                trozos.Add(string.Format(CultureInfo.CurrentCulture, plantilla, Numero(trozo.Cuantas)));
            }

            var frase = new StringBuilder();
            for (int i = 0; i < trozos.Count; i++)
            {
                // Pieces are joined with ", " except before the last one, which gets " y ". Three
                // pieces A, B and C become "A, B y C", two become "A y B", and one stays "A".
                if (i > 0)
                    frase.Append(i == trozos.Count - 1 ? " " + T("Crm.AvisoArranque.Y", "y") + " " : ", ");
                frase.Append(trozos[i]);
            }
            // With no pieces, frase is empty and the default template yields "Tienes .".
            return string.Format(CultureInfo.CurrentCulture,
                T("Crm.AvisoArranque.Tienes", "Tienes {0}."), frase.ToString());
        }

        static Control Lista(AvisoDelCrm a)
        {
            var filas = new StackPanel();
            foreach (LineaDelAviso l in a.Lineas)
                filas.Children.Add(Fila(l));

            // CuantasMas counts items not included in Lineas, so a value of 4 adds a final italic
            // row "y 4 más.".
            if (a.CuantasMas > 0)
            {
                filas.Children.Add(new TextBlock
                {
                    Text = string.Format(CultureInfo.CurrentCulture,
                        T("Crm.AvisoArranque.YMas", "y {0} más."), Numero(a.CuantasMas)),
                    FontStyle = FontStyle.Italic,
                    Foreground = new SolidColorBrush(Color.Parse("#4B5563")),
                    Margin = new Thickness(6, 6, 6, 2)
                });
            }

            var borde = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.Parse("#9CA3AF")),
                BorderThickness = new Thickness(1)
            };
            // Capping the height at 300 makes a long list scroll inside the box instead of pushing
            // the window toward its MaxHeight. Turning off horizontal scrolling lets the subject
            // column wrap.
            var scroll = new ScrollViewer
            {
                MaxHeight = 300,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = filas
            };
            borde.Child = scroll;
            return borde;
        }

        static Control Fila(LineaDelAviso l)
        {
            // Only the exact key "Vencida" is treated as overdue, shown in bold red with its day
            // count. Every other key shows "HOY" in amber.
            bool vencida = l.Clave == "Vencida";
            string cuando = vencida
                ? string.Format(CultureInfo.CurrentCulture,
                    T("Crm.Actividad.Cuando.Vencida", "vencida hace {0} día(s)"), Numero(l.Dias))
                : T("Crm.Actividad.Cuando.Hoy", "HOY");

            var grid = new Grid { Margin = new Thickness(6, 3) };
            // The fixed columns of 160 and 260 leave the rest of the width to the subject, which
            // wraps. The client name is trimmed with an ellipsis instead.
            grid.ColumnDefinitions = new ColumnDefinitions("160,*,260");

            var etiqueta = new TextBlock
            {
                Text = cuando,
                FontWeight = vencida ? FontWeight.Bold : FontWeight.Normal,
                Foreground = new SolidColorBrush(Color.Parse(vencida ? "#B91C1C" : "#92400E")),
                VerticalAlignment = VerticalAlignment.Center
            };
            int colEtiqueta = 0;
            Grid.SetColumn(etiqueta, colEtiqueta);

            var asunto = new TextBlock
            {
                Text = l.Asunto,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            int colAsunto = 1;
            Grid.SetColumn(asunto, colAsunto);

            // An empty result from ComoSeLlamaElCliente shows the "(sin cliente)" placeholder
            // instead of a blank cell.
            string cliente = ReglasAvisoDelCrm.ComoSeLlamaElCliente(l.NombreCliente, l.CodCliente);
            var cliente_tb = new TextBlock
            {
                Text = cliente.Length > 0 ? cliente : T("Crm.AvisoArranque.SinCliente", "(sin cliente)"),
                Foreground = new SolidColorBrush(Color.Parse("#4B5563")),
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            int colCliente = 2;
            Grid.SetColumn(cliente_tb, colCliente);

            // The tooltip carries the full client name, since the cell may be trimmed. It is empty
            // when there is no client.
            ToolTip.SetTip(cliente_tb, cliente.Length > 0 ? cliente : "");

            grid.Children.Add(etiqueta);
            grid.Children.Add(asunto);
            grid.Children.Add(cliente_tb);
            return grid;
        }

        Control Botones(AvisoDelCrm a)
        {
            // La casilla va a la izquierda.
            var noVolver = new CheckBox
            {
                Content = T("Crm.AvisoArranque.NoVolver", "No volver a enseñarme esto al arrancar"),
                IsChecked = !PreferenciasDelCrmAlmacen.SaleElAvisoAlArrancar(),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            ToolTip.SetTip(noVolver, T("Crm.AvisoArranque.NoVolver.Tip",
                "Se puede volver a encender en Ventas → CRM → Configuración."));
            // The checkbox is the inverse of the stored preference: checked means do not show. It
            // starts from the negated stored value, and each toggle writes the new value right
            // away.
            noVolver.IsCheckedChanged += (_, _) =>
                PreferenciasDelCrmAlmacen.GuardarSiSaleElAviso(noVolver.IsChecked != true);

            // Van juntos a la derecha, en su orden: «Ver las olvidadas» y, después, «Cerrar».
            var derecha = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0),
                Spacing = 8
            };

            // The extra button is only offered when there are forgotten opportunities to open.
            if (a.Olvidadas > 0)
            {
                var olvidadas = new Button
                {
                    Content = T("Crm.AvisoArranque.VerOlvidadas", "Ver las oportunidades sin próxima acción"),
                    Height = 30,
                    Padding = new Thickness(12, 0)
                };
                olvidadas.Click += (_, _) =>
                {
                    // The flag is set before Close so the caller sees it once the window has
                    // closed.
                    AbrirLasOlvidadas = true;
                    Close();
                };
                derecha.Children.Add(olvidadas);
            }

            // With IsDefault and IsCancel, both Enter and Escape close the window, leaving
            // AbrirLasOlvidadas false.
            var cerrar = new Button
            {
                Content = T("Crm.AvisoArranque.Cerrar", "Cerrar"),
                Width = 110,
                Height = 30,
                IsDefault = true,
                IsCancel = true
            };
            cerrar.Click += (_, _) => Close();
            derecha.Children.Add(cerrar);

            var fila = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
            // The DockPanel row already carries the top spacing of 14, so the inner panel's own
            // margin is cleared to avoid doubling it.
            derecha.Margin = new Thickness(0);
            // The checkbox docks left. The button panel is added last, fills the remaining space
            // and right-aligns its buttons.
            DockPanel.SetDock(noVolver, Dock.Left);
            fila.Children.Add(noVolver);
            fila.Children.Add(derecha);
            return fila;
        }

        /// <summary>
        /// Counts are formatted with the current culture, matching the string.Format calls that
        /// insert them.
        /// </summary>
        static string Numero(int valor) => valor.ToString(CultureInfo.CurrentCulture);

        /// <summary>
        /// Looks up the localized text for the key, passing the Spanish text as the default.
        /// </summary>
        static string T(string clave, string porDefecto) => RuntimeI18n.T(clave, porDefecto);
    }
}
