/*
 * A modal dialog, built in code, that asks for a from/to pair of codes and hands it back as its
 * close result. The mode given to the constructor picks the title, the label and the table, key
 * column and description column used by both lookup buttons. Each lookup button opens a child
 * lookup dialog and writes the chosen row's key into its own text box. Accept trims both boxes and
 * closes with a RangoCodigos; Cancel closes with null, so a caller can tell a cancel apart from an
 * accepted range whose ends are both empty.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Compras.Services;
using SolvaDor.Shared.Views;

namespace SolvaDor.Modules.Compras.Views;

/// <summary>
/// Ventana emergente que pregunta las condiciones para imprimir pedidos bajo mínimos.
/// Recoge el rango de códigos (Proveedor o Artículo) antes de lanzar el informe.
/// </summary>
public sealed class PedidosBajoMinimosCondicionesWindow : Window
{
    private readonly ModoPedidosBajoMinimos _modo;
    /// <summary>
    /// Both range boxes are read by Aceptar when the dialog closes and are written by the lookup
    /// callbacks, so the user can type a code or pick one.
    /// </summary>
    private readonly TextBox _desdeBox;
    private readonly TextBox _hastaBox;

    public PedidosBajoMinimosCondicionesWindow(ModoPedidosBajoMinimos modo)
    {
        _modo = modo;

        // Any mode other than PorProveedor falls to the article branch of every conditional below.
        bool porProveedor = modo == ModoPedidosBajoMinimos.PorProveedor;
        Title = porProveedor
            ? SolvaDor.Shared.I18n.LanguageService.T("PedidosMinimos.Condiciones.TituloProveedor", "Pedidos bajo mínimos por proveedor")
            : SolvaDor.Shared.I18n.LanguageService.T("PedidosMinimos.Condiciones.TituloArticulo", "Pedidos bajo mínimos por artículo");

        Width = 460;
        Height = 300;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#F3F4F6"));

        // Cabecera
        Border contenedor = new()
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(10),
            BorderBrush = new SolidColorBrush(Color.Parse("#D1D5DB")),
            BorderThickness = new Avalonia.Thickness(1),
            Padding = new Avalonia.Thickness(18),
            Margin = new Avalonia.Thickness(14)
        };

        StackPanel cabecera = new() { Spacing = 2, Margin = new Avalonia.Thickness(0, 0, 0, 14) };
        // Reuses Title, so Title must be assigned above; the header repeats the same localized
        // text as the window caption.
        cabecera.Children.Add(new TextBlock
        {
            Text = Title,
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#111827"))
        });
        cabecera.Children.Add(new TextBlock
        {
            Text = SolvaDor.Shared.I18n.LanguageService.T("PedidosMinimos.Condiciones.Subtitulo", "Introduzca datos para realizar pedidos"),
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#6B7280")),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        // Panel de condiciones
        Border panelCond = new()
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#D1D5DB")),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Avalonia.Thickness(14, 16, 14, 14),
            Margin = new Avalonia.Thickness(0, 0, 0, 16)
        };

        StackPanel cuerpo = new() { Spacing = 10 };
        cuerpo.Children.Add(new TextBlock
        {
            Text = SolvaDor.Shared.I18n.LanguageService.T("PedidosMinimos.Condiciones.GrupoCondiciones", "Condiciones"),
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#374151"))
        });

        string etiquetaCodigo = porProveedor
            ? SolvaDor.Shared.I18n.LanguageService.T("PedidosMinimos.Condiciones.CodProveedor", "Cód. Proveedor")
            : SolvaDor.Shared.I18n.LanguageService.T("PedidosMinimos.Condiciones.CodArticulo", "Cód. Artículo");
        // These three names go to the lookup window as the table to search, the column copied into
        // the box and the column shown beside it; in supplier mode that is Proveedores,
        // CodProveedor and Nombre.
        string tabla = porProveedor ? "Proveedores" : "Articulos";
        string campoClave = porProveedor ? "CodProveedor" : "CodArticulo";
        string campoDescripcion = porProveedor ? "Nombre" : "Descripcion";

        // The boxes are created before the rows because each row's lookup button captures its box,
        // and the constructor must assign readonly fields.
        _desdeBox = CrearCampo();
        _hastaBox = CrearCampo();

        StackPanel cond1 = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        cond1.Children.Add(new TextBlock
        {
            Text = SolvaDor.Shared.I18n.LanguageService.T("Common.From", "desde:"),
            Width = 60,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12
        });
        cond1.Children.Add(_desdeBox);
        // Each button is bound to its own target box, so picking a record for "desde" never
        // touches "hasta".
        cond1.Children.Add(CrearBotonLookup(_desdeBox, tabla, campoClave, campoDescripcion));

        StackPanel cond2 = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        cond2.Children.Add(new TextBlock
        {
            Text = SolvaDor.Shared.I18n.LanguageService.T("Common.To", "hasta:"),
            Width = 60,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12
        });
        cond2.Children.Add(_hastaBox);
        cond2.Children.Add(CrearBotonLookup(_hastaBox, tabla, campoClave, campoDescripcion));

        cuerpo.Children.Add(new TextBlock
        {
            Text = etiquetaCodigo,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#374151"))
        });
        cuerpo.Children.Add(cond1);
        cuerpo.Children.Add(cond2);

        panelCond.Child = cuerpo;

        // Botones
        Button btnAceptar = new()
        {
            Content = SolvaDor.Shared.I18n.LanguageService.T("Common.Accept", "Aceptar"),
            Background = new SolidColorBrush(Color.Parse("#16A34A")),
            Foreground = Brushes.White,
            Padding = new Avalonia.Thickness(18, 8),
            CornerRadius = new CornerRadius(6),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // Accept goes through Aceptar so that the range is read and trimmed at the moment of
        // closing, not when the dialog was built.
        btnAceptar.Click += (_, _) => Aceptar();

        Button btnCancelar = new()
        {
            Content = SolvaDor.Shared.I18n.LanguageService.T("Common.Cancel", "Cancelar"),
            Background = new SolidColorBrush(Color.Parse("#E5E7EB")),
            Foreground = new SolidColorBrush(Color.Parse("#374151")),
            Padding = new Avalonia.Thickness(18, 8),
            CornerRadius = new CornerRadius(6),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // Closing with null is the cancel signal; the caller gets no RangoCodigos.
        btnCancelar.Click += (_, _) => Close(null);

        StackPanel panelBotones = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        panelBotones.Children.Add(btnCancelar);
        panelBotones.Children.Add(btnAceptar);

        // Stacking order fixes the layout top to bottom: header, conditions, then the
        // right-aligned buttons.
        StackPanel raiz = new();
        raiz.Children.Add(cabecera);
        raiz.Children.Add(panelCond);
        raiz.Children.Add(panelBotones);

        contenedor.Child = raiz;
        Content = contenedor;

        // Focus is set on Opened because the box is not yet in a shown window while the
        // constructor runs.
        Opened += (_, _) => _desdeBox.Focus();
    }

    /// <summary>
    /// Called once per box, so the two boxes are independent controls that share only their styling
    /// values.
    /// </summary>
    private static TextBox CrearCampo() => new()
    {
        Width = 180,
        Height = 32,
        Background = new SolidColorBrush(Color.Parse("#F9FAFB")),
        BorderBrush = new SolidColorBrush(Color.Parse("#D1D5DB")),
        BorderThickness = new Avalonia.Thickness(1),
        CornerRadius = new CornerRadius(5),
        Padding = new Avalonia.Thickness(8, 4)
    };

    /// <summary>
    /// Crea el botón de lupa que abre el lookup genérico sobre la
    /// tabla indicada y, al elegir un registro, vuelca la clave en el campo de rango destino.
    /// Cada botón mantiene su propio campo de texto (desde o hasta), así que se elige por separado.
    /// </summary>
    private Button CrearBotonLookup(TextBox destino, string tabla, string campoClave, string campoDescripcion)
    {
        Button boton = new()
        {
            Content = "…",
            Width = 32,
            Height = 32,
            Padding = new Avalonia.Thickness(0)
        };
        // The handler is async so that the lookup can be awaited without blocking the UI thread.
        boton.Click += async (_, _) =>
        {
            // The callback copies the selected row's key column into the box bound to this button;
            // the box's current text, with null turned into an empty string, is passed on as the
            // starting value.
            GenericLookupWindow ventana = new(
                tabla,
                campoClave,
                campoDescripcion,
                null,
                true,
                row => destino.Text = row.GetString(campoClave),
                destino.Text ?? "");
            // Passing this as owner makes the lookup modal over this dialog.
            await ventana.ShowDialog(this);
        };
        return boton;
    }

    private void Aceptar()
    {
        // Null text becomes an empty string and surrounding spaces are dropped, so " 0012 " is
        // returned as "0012".
        string desde = (_desdeBox.Text ?? "").Trim();
        string hasta = (_hastaBox.Text ?? "").Trim();
        // Both values are passed as entered; either one may be empty.
        Close(new RangoCodigos { Desde = desde, Hasta = hasta });
    }

    /// <summary>Rango de códigos recogido: vacío = sin límite por ese extremo.</summary>
    public sealed class RangoCodigos
    {
        /// <summary>
        /// The empty default means a RangoCodigos built without this value still carries a non-null
        /// string.
        /// </summary>
        public string Desde { get; init; } = "";
        public string Hasta { get; init; } = "";
    }
}
