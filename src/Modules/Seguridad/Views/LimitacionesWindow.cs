using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SolvaDor.Shared.Fiscal.Oficial;

namespace SolvaDor.Modules.Seguridad.Views;

/// <summary>
/// Lo que este programa no hace todavía, contado a la persona que usa el programa.
///
/// En el acceso obliga a aceptarlo antes de entrar: hay que marcar la casilla y pulsar
/// el botón. Desde Ayuda solo se consulta.
///
/// Lo que pinta sale de `SolvaDor.Shared.Fiscal.Oficial.LimitacionesDelPrograma`, la misma
/// lista que se puede guardar en un fichero.
/// </summary>
public sealed class LimitacionesWindow : Window
{
    private readonly bool _hayQueAceptar;
    public bool Aceptada { get; private set; }   // solo se puede poner a true si de verdad hay que aceptar

    /// <param name="hayQueAceptar">true en el acceso — la consulta de Ayuda pasa false.</param>
    /// <param name="acuseGuardado">El acuse guardado, para mostrarlo al volver a la ventana a propósito.</param>
    public LimitacionesWindow(bool hayQueAceptar, string? acuseGuardado = null)
    {
        _hayQueAceptar = hayQueAceptar;
        Title         = "Lo que solvaDor todavía no hace";
        Width         = 900;
        Height        = 720;
        MinWidth      = 700;
        MinHeight     = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (hayQueAceptar)
            WindowDecorations = WindowDecorations.BorderOnly;   // sin botón para cerrar: tiene que decidir

        var raiz = new DockPanel { LastChildFill = true, Margin = new Avalonia.Thickness(16) };

        var titulo = new TextBlock
        {
            Text = "Lo que solvaDor todavía no hace",
            FontSize = 19, FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#B45309")),
            Margin = new Avalonia.Thickness(0, 0, 0, 6),
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(titulo, Dock.Top);
        raiz.Children.Add(titulo);

        var entradilla = new TextBlock
        {
            Text = hayQueAceptar
                ? "Antes de facturar con este programa conviene que alguien de esta empresa sepa qué NO " +
                  $"cubre todavía. Son {LimitacionesDelPrograma.Todas.Count} cosas, y {LimitacionesDelPrograma.Bloqueantes.Count} de ellas " +
                  "pueden impedirte emitir algo que tengas que emitir. Lo que no está en esta lista, está hecho y probado."
                : "Lo que no está en esta lista, está hecho y probado. Cuando algo de aquí se termina, " +
                  "desaparece de esta pantalla y se cuenta en el fichero de cambios de esa entrega.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(entradilla, Dock.Top);
        raiz.Children.Add(entradilla);

        // ── El pie se apila a propósito: a 700 px de ancho los botones no caben en una
        //    sola fila junto al acuse.
        var pie = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8, Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(pie, Dock.Bottom);

        var aviso = new TextBlock
        {
            Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#B91C1C")),
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };

        // ── Guardarlo: para poder llevar la lista fuera del programa sin copiarla a mano.
        var fila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };

        var guardar = new Button { Content = "Guardar en un fichero…", Height = 34 };
        guardar.Click += async (_, _) => await GuardarEnFicheroAsync(aviso);
        fila.Children.Add(guardar);

        if (hayQueAceptar)
        {
            // Aceptarlo exige marcar la casilla, no solo pulsar el botón.
            var casilla = new CheckBox
            {
                Content = "He leído lo anterior y lo he entendido",
                VerticalAlignment = VerticalAlignment.Center
            };

            var aceptar = new Button
            {
                Content = "Entendido, entrar",
                Width = 170, Height = 34,
                IsEnabled = false,   // pulsable solo con la casilla marcada
                Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#2563EB")),
                Foreground = Brushes.White
            };
            // The accept button follows the checkbox both ways: unticking it disables the button
            // again, so Aceptada can only become true while the box is ticked.
            casilla.IsCheckedChanged += (_, _) => aceptar.IsEnabled = casilla.IsChecked == true;
            // Aceptada is set only here, so closing the window any other way leaves it false; in
            // the access mode the window has no close button, so this is the usual way out.
            aceptar.Click += (_, _) => { Aceptada = true; Close(); };

            pie.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { casilla } });
            fila.Children.Add(aceptar);
        }
        else
        {
            // In consultation mode an earlier acknowledgement is shown; if DescribirAcuse returns
            // an empty string, nothing is added to the footer.
            var acuse = LimitacionesDelPrograma.DescribirAcuse(acuseGuardado);
            if (acuse.Length > 0)
                pie.Children.Add(new TextBlock { Text = acuse, TextWrapping = TextWrapping.Wrap, Opacity = 0.75 });

            var cerrar = new Button { Content = "Cerrar", Width = 120, Height = 34 };
            cerrar.Click += (_, _) => Close();
            fila.Children.Add(cerrar);
        }

        // The notice goes above the button row so that save messages appear next to the buttons
        // that caused them.
        pie.Children.Add(aviso);
        pie.Children.Add(fila);
        raiz.Children.Add(pie);

        // NoWrap keeps the columns of the monospaced list aligned; the ScrollViewer below gives
        // horizontal scrolling for long lines.
        var lista = new TextBox
        {
            Text = LimitacionesDelPrograma.Texto("1.1.000", DateTime.Today), IsReadOnly = true,
            FontFamily = new FontFamily("Consolas, Menlo, monospace"), FontSize = 12,
            AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap
        };
        // It is added last because LastChildFill gives the remaining space to the last child;
        // adding it before the footer would let the footer take that space.
        raiz.Children.Add(new ScrollViewer
        {
            Content = lista,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility   = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        });

        // The 2 px border marks the mode where acceptance is required; in consultation mode its
        // thickness is 0.
        Content = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#FDE68A")),
            BorderThickness = new Avalonia.Thickness(hayQueAceptar ? 2 : 0),
            Child = raiz
        };
    }

    private async System.Threading.Tasks.Task GuardarEnFicheroAsync(TextBlock aviso)
    {
        try
        {
            IStorageProvider proveedor = StorageProvider;
            IStorageFile? fichero = await proveedor.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title             = "Guardar la lista",
                SuggestedFileName = "LEEME - lo que solvaDor todavia no hace.txt",
                DefaultExtension  = "txt"
            });
            // A null file means the dialog was cancelled; nothing is written and the notice is
            // left as it was.
            if (fichero is null) return;   // canceló

            // Disposal runs in reverse order, so the writer is flushed before the stream closes;
            // without the await using the text could stay in the buffer.
            await using Stream flujo = await fichero.OpenWriteAsync();
            await using StreamWriter escritor = new(flujo);
            // The same call and arguments as the on-screen list, so the file matches what the
            // window shows, with today's date.
            await escritor.WriteAsync(LimitacionesDelPrograma.Texto("1.1.000", DateTime.Today));

            // The notice shares one TextBlock for success and failure, so each path sets its own
            // colour; otherwise a success after an error would keep the red.
            aviso.Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#15803D"));
            aviso.Text = "Guardado.";
            aviso.IsVisible = true;
        }
        catch (Exception ex)
        {
            aviso.Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#B91C1C"));
            aviso.Text = "No se ha podido guardar: " + ex.Message;
            aviso.IsVisible = true;
        }
    }
}
