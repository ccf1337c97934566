/*
 * Builds, entirely in code, a dialog for correcting the fiscal data of an invoice that has already
 * been issued, prefilled from the current data. Each edit rereads the controls through Leido,
 * compares them with the original snapshot via CorreccionDatosFiscalesFactura.Cambios, and redraws
 * the list of changes. The save button is enabled only while that list is non-empty. The caller
 * reads Resultado after the window closes: null means nothing is to be saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Modules.Tablas.Configuracion.Views;

/// <summary>
/// La ventanita en la que se corrigen los datos fiscales de una factura YA EMITIDA (§9bR).
/// AVISA de que no es una cosa corriente: va en la Vitácora, y Hacienda lo ve en el registro.
/// </summary>
public sealed partial class CorregirDatosFiscalesWindow : Window
{
    /// <summary>
    /// The text fields; Leido reads them back normalised, so what gets compared and returned is not
    /// exactly what was typed.
    /// </summary>
    private readonly TextBox _nif, _nombre, _pais;
    private readonly CheckBox _comunitario, _extracomunitario, _sujetoPasivo, _territorio;
    private readonly TextBlock _cambios;
    private readonly Button _aceptar;
    /// <summary>
    /// Snapshot of the invoice as it was on opening; every comparison in Repintar is made against
    /// it, never against the client record.
    /// </summary>
    private readonly DatosFiscalesDeLaFactura _antes;

    /// <summary>
    /// Only the save button assigns a value; cancelling or closing the window any other way leaves
    /// it null.
    /// </summary>
    public DatosFiscalesDeLaFactura? Resultado { get; private set; }

    public CorregirDatosFiscalesWindow(string numSerieFactura,
        DatosFiscalesDeLaFactura actuales, DatosFiscalesDeLaFactura? segunLaFicha,
        string advertencia)
    {
        // Fails before any control is built, because Repintar compares against this snapshot from
        // its first call onward.
        _antes = actuales ?? throw new ArgumentNullException(nameof(actuales));

        Title = $"Corregir los datos fiscales de la factura {numSerieFactura}";
        Width = 680;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        // ---- EL AVISO. No es un detalle de estética: hay que LEERLO. -----------------
        var aviso = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#FEF3C7")),
            BorderBrush = new SolidColorBrush(Color.Parse("#D97706")),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12),
            Child = new TextBlock
            {
                Text = advertencia ?? "",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.Parse("#78350F")),
            },
        };

        // ---- LOS DATOS, tal como están ahora, ya escritos -----------------------------
        _nif = Caja(actuales.Nif);
        _nombre = Caja(actuales.NombreFiscal);
        _pais = Caja(actuales.CodigoPais);
        // NormalizarPais is applied to this text in Leido, so a blank entry is not compared as
        // typed.
        ToolTip.SetTip(_pais, "Código de país de DOS letras (ES, FR, DE, MA…). En blanco se entiende España.");

        _comunitario = Casilla("Comunitario (entrega intracomunitaria)", actuales.Comunitario);
        _extracomunitario = Casilla("Extracomunitario (exportación)", actuales.Extracomunitario);
        _sujetoPasivo = Casilla("Inversión del sujeto pasivo", actuales.SujetoPasivo);
        _territorio = Casilla("Canarias, Ceuta y Melilla (fuera del IVA)", actuales.TerritorioSinIva);

        // Two columns: labels at a fixed 150 and the controls taking the rest; Fila adds one row
        // per call.
        var rejilla = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*"), Margin = new Thickness(0, 14, 0, 0) };
        int fila = 0;
        Fila(rejilla, ref fila, "NIF", _nif);
        Fila(rejilla, ref fila, "Nombre fiscal", _nombre);
        Fila(rejilla, ref fila, "País", _pais);

        var casillas = new StackPanel { Spacing = 4, Margin = new Thickness(0, 10, 0, 0) };
        casillas.Children.Add(_comunitario);
        casillas.Children.Add(_extracomunitario);
        casillas.Children.Add(_sujetoPasivo);
        casillas.Children.Add(_territorio);

        var noSeTocan = new TextBlock
        {
            // NO explicitamos palabra a palabra la regla: la da el Motor (una sola vez, en la verdad).
            Text = $"No se toca desde aquí: {string.Join(", ", CorreccionDatosFiscalesFactura.CamposQueNoSeTocanNunca)}. " +
                   "Para eso está la factura rectificativa.",
            TextWrapping = TextWrapping.Wrap,
            FontStyle = FontStyle.Italic,
            Foreground = new SolidColorBrush(Color.Parse("#64748B")),
            Margin = new Thickness(0, 12, 0, 0),
        };

        _cambios = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0),
            Foreground = new SolidColorBrush(Color.Parse("#166534")),
        };

        // ---- BOTONES ------------------------------------------------------------------
        var botones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 16, 0, 0),
        };

        // §9bS #2: «traerse de la ficha lo que dice hoy», ANTES de ponerse a corregir a mano.
        // NO se guarda nada: solo rellena las cajas, y el técnico sigue teniendo que aceptar.
        if (segunLaFicha != null && !CorreccionDatosFiscalesFactura.NoCambiaNada(actuales, segunLaFicha))
        {
            var deLaFicha = new Button { Content = "Traer lo que dice hoy la ficha del cliente" };
            ToolTip.SetTip(deLaFicha, "Rellena las cajas con lo que la ficha del cliente tiene AHORA. " +
                "No guarda nada: sigues teniendo que revisarlo y aceptar. Lo bueno puede ser lo de la ficha o lo de la " +
                "factura, y eso depende de lo que ponga en el papel que tiene el cliente.");
            // Only fills the controls; the changed fields fire their events, and the technician
            // still has to save.
            deLaFicha.Click += (_, _) => Volcar(segunLaFicha);
            botones.Children.Add(deLaFicha);
        }

        var cancelar = new Button { Content = "Cancelar" };
        // Sets null explicitly in case the value was assigned earlier.
        cancelar.Click += (_, _) => { Resultado = null; Close(); };

        _aceptar = new Button
        {
            Content = "Guardar la corrección",
            Background = new SolidColorBrush(Color.Parse("#047857")),
            Foreground = Brushes.White,
            IsEnabled = false,
        };
        // Returns the normalised reading, the same one Repintar just compared, not the raw text.
        _aceptar.Click += (_, _) => { Resultado = Leido(); Close(); };

        botones.Children.Add(cancelar);
        botones.Children.Add(_aceptar);

        var contenido = new StackPanel { Margin = new Thickness(16) };
        contenido.Children.Add(aviso);
        contenido.Children.Add(rejilla);
        contenido.Children.Add(casillas);
        contenido.Children.Add(noSeTocan);
        contenido.Children.Add(_cambios);
        contenido.Children.Add(botones);

        var scroll = new ScrollViewer { Content = contenido };
        Content = scroll;

        // Cualquier cosa que el técnico toque vuelve a pintar la lista de cambios.
        foreach (var caja in new[] { _nif, _nombre, _pais })
            caja.TextChanged += (_, _) => Repintar();
        foreach (var casilla in new[] { _comunitario, _extracomunitario, _sujetoPasivo, _territorio })
            casilla.IsCheckedChanged += (_, _) => Repintar();

        // First paint with the prefilled values, so the button state and the message are correct
        // before any event fires.
        Repintar();
    }

    /// <summary>
    /// NIF: trims, upper-cases and removes spaces and hyphens, for example " b-12 345 " becomes
    /// "B12345". The name is only trimmed. A checkbox counts as ticked only when IsChecked is true,
    /// so null (indeterminate) counts as unticked.
    /// </summary>
    private DatosFiscalesDeLaFactura Leido() => new()
    {
        Nif = (_nif.Text ?? "").Trim().ToUpperInvariant().Replace(" ", "").Replace("-", ""),
        NombreFiscal = (_nombre.Text ?? "").Trim(),
        CodigoPais = DestinatarioFactura.NormalizarPais(_pais.Text ?? ""),

        Comunitario = _comunitario.IsChecked == true,
        Extracomunitario = _extracomunitario.IsChecked == true,
        SujetoPasivo = _sujetoPasivo.IsChecked == true,
        TerritorioSinIva = _territorio.IsChecked == true,
    };

    /// <summary>
    /// Each assignment already triggers Repintar through the events; the final call repaints once
    /// more after all fields have been loaded.
    /// </summary>
    private void Volcar(DatosFiscalesDeLaFactura d)
    {
        _nif.Text = d.Nif;
        _nombre.Text = d.NombreFiscal;
        _pais.Text = d.CodigoPais;
        _comunitario.IsChecked = d.Comunitario;
        _extracomunitario.IsChecked = d.Extracomunitario;
        _sujetoPasivo.IsChecked = d.SujetoPasivo;
        _territorio.IsChecked = d.TerritorioSinIva;
        Repintar();
    }

    /// <summary>
    /// Shared source of truth for the save button and the text: with zero changes the button is
    /// disabled and the neutral message is shown. Otherwise each change from Cambios goes on its
    /// own line with a bullet.
    /// </summary>
    private void Repintar()
    {
        IReadOnlyList<string> cambios = CorreccionDatosFiscalesFactura.Cambios(_antes, Leido());
        _aceptar.IsEnabled = cambios.Count > 0;
        _cambios.Text = cambios.Count == 0
            ? "De momento no has cambiado nada."
            : "Va a quedar apuntado en la Vitácora:" + Environment.NewLine
              + string.Join(Environment.NewLine, cambios.Select(c => "   • " + c));
    }

    /// <summary>
    /// A null value becomes an empty box, which is what Leido will read back as an empty string.
    /// </summary>
    private static TextBox Caja(string? valor) => new()
    {
        Text = valor ?? "",
        Margin = new Thickness(0, 3, 0, 3),
    };

    private static CheckBox Casilla(string texto, bool marcada) =>
        new() { Content = texto, IsChecked = marcada };

    /// <summary>
    /// Adds an Auto-height row and places the label in column 0 and the control in column 1. The
    /// counter advances by reference, so three consecutive calls use rows 0, 1 and 2.
    /// </summary>
    private static void Fila(Grid rejilla, ref int fila, string etiqueta, Control control)
    {
        rejilla.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var texto = new TextBlock { Text = etiqueta, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(texto, fila); Grid.SetColumn(texto, 0);
        Grid.SetRow(control, fila); Grid.SetColumn(control, 1);
        rejilla.Children.Add(texto);
        rejilla.Children.Add(control);

        fila++;
    }
}
