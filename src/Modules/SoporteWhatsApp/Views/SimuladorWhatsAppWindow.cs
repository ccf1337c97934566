/*
 * A test chat window in which an operator types as if they were a customer and sees the reply that
 * MotorSoporteWhatsApp builds from this company's real repository. When the window opens, contacts
 * are read off the UI thread and sorted. The first contact who can get in is preselected, which
 * fills the phone box. Each message is trimmed and shown as a customer bubble, then answered on a
 * background thread. When the motor proposes forwarding a document, a note and two buttons appear,
 * and only those buttons generate the PDF or send the email. Errors the motor reports through its
 * callback are kept in a shared field, so they can be shown next to the reply.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.SoporteWhatsApp.Repositories;
using SolvaDor.Modules.SoporteWhatsApp.Services;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.SoporteWhatsApp;
using System.Diagnostics;
using System.Globalization;

namespace SolvaDor.Modules.SoporteWhatsApp.Views;

/// <summary>
/// Probar sin gastar nada: escribes como si fueras un cliente y ves lo que le
/// contestaría WELBEVIO, con los datos reales de esta empresa.
///
/// Además hay un botón para enviar de verdad por correo. Nada sale hasta que se
/// pulsa ese botón. El PDF para verlo se guarda en la carpeta temporal sin
/// preguntar dónde.
/// </summary>
public sealed partial class SimuladorWhatsAppWindow : Window
{
    /// <summary>
    /// The same repository instance feeds both the contact list and the motor.
    /// </summary>
    private readonly AccessSoporteWhatsAppRepository _datos = new();
    private readonly MotorSoporteWhatsApp _motor;
    /// <summary>
    /// This one instance serves both the PDF preview and the real email send.
    /// </summary>
    private readonly EnvioDocumentoWhatsApp _envio = new(null);
    private readonly ComboBox _contactos;
    private readonly TextBox _telefono;
    private readonly TextBox _mensaje;
    private readonly StackPanel _conversacion;
    private readonly ScrollViewer _desplazamiento;
    private readonly Button _enviar;
    /// <summary>
    /// The motor's error callback sets this field. EnviarAsync clears it before each call and reads
    /// it after the reply, so a reported failure appears next to the answer instead of being lost.
    /// </summary>
    private Exception? _ultimoFallo;

    public SimuladorWhatsAppWindow()
    {
        Title = LanguageService.T("SoporteWhatsApp.Simulador.Titulo", "Simulador de WhatsApp WELBEVIO");
        Width = 760;
        Height = 640;
        MinWidth = 560;
        MinHeight = 420;
        Background = Brushes.White;

        // Atender runs inside Task.Run, so this callback may write the field on a background
        // thread. The UI reads it only after the await.
        Action<Exception> anotar = ex => _ultimoFallo = ex;
        // The controls are created here, before Construir, because Construir wires their events
        // and places them in the layout.
        _motor = new MotorSoporteWhatsApp(_datos, LanguageService.T, CultureInfo.CurrentCulture, null, anotar, "Simulador");
        _contactos = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _telefono = new TextBox { Width = 170 };
        _mensaje = new TextBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _enviar = new Button();
        _conversacion = new StackPanel { Spacing = 8, Margin = new Avalonia.Thickness(12) };
        _desplazamiento = new ScrollViewer { Content = _conversacion };

        Content = Construir();
        // The contacts load only once the window has opened. Focus moves to the message box after
        // loading, so a slow read does not steal it back.
        Opened += async (_, _) =>
        {
            await CargarContactosAsync();
            _mensaje.Focus();
        };
    }

    private Control Construir()
    {
        var aviso = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#FEF3C7")),
            Padding = new Avalonia.Thickness(12, 8),
            Child = new TextBlock
            {
                Text = LanguageService.T("SoporteWhatsApp.Simulador.Aviso", "Es una prueba: no sale nada por WhatsApp, y por correo solo si pulsas «Enviar de verdad». Sí consulta los datos reales de esta empresa."),
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.Parse("#78350F"))
            }
        };

        // Filling the phone box also fires TextChanged below. The text then equals the option's
        // phone, so the selection is kept.
        _contactos.SelectionChanged += (_, _) =>
        {
            if (_contactos.SelectedItem is OpcionContacto opcion)
                _telefono.Text = opcion.Telefono;
        };
        // Si se cambia a mano el número, deja de ser el del contacto elegido.
        _telefono.TextChanged += (_, _) =>
        {
            // If contact 34600112233 is selected and a digit is typed, the text no longer matches
            // and the selection is cleared. The resulting SelectionChanged finds no OpcionContacto
            // and leaves the phone as typed.
            if (_contactos.SelectedItem is OpcionContacto opcion && opcion.Telefono != (_telefono.Text ?? string.Empty))
                _contactos.SelectedItem = null;
        };

        var cabecera = new Grid
        {
            Margin = new Avalonia.Thickness(12, 10),
            ColumnSpacing = 8,
            RowSpacing = 6,
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        // Colocar takes the row first, then the column: this label goes in row 0, column 0.
        Colocar(cabecera, Etiqueta(LanguageService.T("SoporteWhatsApp.Simulador.Contacto", "Contacto con acceso:")), 0, 0);
        Colocar(cabecera, _contactos, 0, 1);
        Colocar(cabecera, Etiqueta(LanguageService.T("SoporteWhatsApp.Simulador.Telefono", "Escribe desde:")), 1, 0);

        var lineaTelefono = new Grid { ColumnSpacing = 8, ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var pista = new TextBlock
        {
            Text = LanguageService.T("SoporteWhatsApp.Simulador.TelefonoAyuda", "Con prefijo y sin espacios, como llega de WhatsApp: 34600112233"),
            Foreground = new SolidColorBrush(Color.Parse("#6B7280")),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(pista, 1);
        lineaTelefono.Children.Add(_telefono);
        lineaTelefono.Children.Add(pista);
        Colocar(cabecera, lineaTelefono, 1, 1);

        _enviar.Content = LanguageService.T("SoporteWhatsApp.Simulador.Enviar", "Enviar");
        _enviar.MinWidth = 90;
        _enviar.Click += async (_, _) => await EnviarAsync();

        _mensaje.Watermark = LanguageService.T("SoporteWhatsApp.Simulador.Escribe", "Escribe un mensaje, por ejemplo: mis facturas");
        // Only Enter is intercepted. Marking it handled stops the text box from processing the key
        // further, and the message is sent as with the button.
        _mensaje.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            await EnviarAsync();
        };

        var escritura = new Grid
        {
            Margin = new Avalonia.Thickness(12, 10),
            ColumnSpacing = 8,
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        Grid.SetColumn(_mensaje, 0);
        Grid.SetColumn(_enviar, 1);
        escritura.Children.Add(_mensaje);
        escritura.Children.Add(_enviar);

        // The docked children are added before the last one, so the bordered conversation area
        // fills whatever space remains between the header and the input row.
        var raiz = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(aviso, Dock.Top);
        DockPanel.SetDock(cabecera, Dock.Top);
        DockPanel.SetDock(escritura, Dock.Bottom);
        raiz.Children.Add(aviso);
        raiz.Children.Add(cabecera);
        raiz.Children.Add(escritura);
        raiz.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#E5E7EB")),
            BorderThickness = new Avalonia.Thickness(0, 1),
            Background = new SolidColorBrush(Color.Parse("#F3F4F6")),
            Child = _desplazamiento
        });
        return raiz;
    }

    private static TextBlock Etiqueta(string texto)
        => new() { Text = texto, VerticalAlignment = VerticalAlignment.Center };

    private static void Colocar(Grid rejilla, Control control, int fila, int columna)
    {
        Grid.SetRow(control, fila);
        Grid.SetColumn(control, columna);
        rejilla.Children.Add(control);
    }

    private async Task CargarContactosAsync()
    {
        try
        {
            // The read runs off the UI thread. The results are ordered by client name, then
            // contact name, case-insensitively in the current culture.
            var opciones = (await Task.Run(() => _datos.LeerContactosConAcceso()))
                .OrderBy(c => c.NombreCliente, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(c => c.Nombre, StringComparer.CurrentCultureIgnoreCase)
                .Select(OpcionDe)
                .ToList();
            _contactos.ItemsSource = opciones;

            // With no contacts, the note suggests typing a phone by hand, which shows the reply an
            // unknown number gets.
            if (opciones.Count == 0)
                AnadirNota(LanguageService.T("SoporteWhatsApp.Simulador.SinContactos",
                    "Ningún contacto tiene marcado el acceso. Márcalo en la ficha del cliente, en Contactos, o escribe un teléfono para ver qué contesta a un desconocido."));
            else
            {
                // Uno que sí entre, para que salga una respuesta real.
                var listo = opciones.FirstOrDefault(o => o.PuedeEntrar);
                // If no option can get in, nothing is selected and the phone box stays empty.
                if (listo is not null)
                    _contactos.SelectedItem = listo;
            }
        }
        catch (Exception ex)
        {
            // A failed load still leaves the window usable; the reason appears as a failure note
            // in the conversation.
            AnadirNota(TextoDelFallo(ex), esFallo: true);
        }
    }

    private static OpcionContacto OpcionDe(ContactoWhatsApp contacto)
    {
        // Only the first phone that the access rules accept is used; with none, it is empty.
        var telefono = ReglasAccesoWhatsApp.TelefonosDeContacto(contacto).FirstOrDefault() ?? string.Empty;
        var titulo = contacto.Nombre.Trim() + " · " + contacto.NombreCliente.Trim();
        // Being deregistered is checked before the phone, so a contact with both problems shows
        // the deregistered text. Either case yields PuedeEntrar false.
        if (contacto.DadoDeBaja || contacto.ClienteDeBaja)
            return new OpcionContacto(titulo + " · " + LanguageService.T("SoporteWhatsApp.Simulador.DeBaja", "de baja, no podrá entrar"), telefono, false);
        if (telefono.Length == 0)
            return new OpcionContacto(titulo + " · " + LanguageService.T("SoporteWhatsApp.Simulador.SinTelefono", "sin teléfono válido, no podrá entrar"), telefono, false);
        // The displayed text takes the form "Name · Client · 34600112233".
        return new OpcionContacto(titulo + " · " + telefono, telefono, true);
    }

    /// <summary>
    /// The ComboBox shows items through ToString, which is why it returns Texto.
    /// </summary>
    private sealed record OpcionContacto(string Texto, string Telefono, bool PuedeEntrar)
    {
        public override string ToString() => Texto;
    }

    private async Task EnviarAsync()
    {
        // An empty phone is still passed to the motor, which covers the unknown-sender case.
        var texto = _mensaje.Text?.Trim() ?? string.Empty;
        var telefono = _telefono.Text?.Trim() ?? string.Empty;
        // A disabled button means a reply is still pending. An Enter pressed meanwhile returns
        // early and leaves the typed text in place.
        if (texto.Length == 0 || !_enviar.IsEnabled)
            return;

        // The button is disabled and the box cleared before the customer bubble is shown and the
        // await begins, so a second send cannot start during the wait.
        _enviar.IsEnabled = false;
        _mensaje.Text = string.Empty;
        AnadirBurbuja(texto, esDelCliente: true);
        try
        {
            // The field is reset so a failure from the previous message is not reported again.
            _ultimoFallo = null;
            var respuesta = await Task.Run(() => _motor.Atender(telefono, texto));
            AnadirBurbuja(respuesta.Texto, esDelCliente: false);

            // Con reenvío, además de la respuesta aparecen dos botones. Nada sale
            // hasta que se pulsa uno: ni el PDF se genera solo.
            if (respuesta.Reenvio is not null)
            {
                // The note names the document number and target email. The buttons added after it
                // are the only way anything is sent.
                AnadirNota(string.Format(CultureInfo.CurrentCulture,
                    LanguageService.T("SoporteWhatsApp.Simulador.SeEnviaria", "Iría {0} a {1}. Mientras no pulses el botón, no sale nada."),
                    respuesta.Reenvio.NumeroVisible, respuesta.Reenvio.Correo));
                AnadirAcciones(respuesta.Reenvio, telefono);
            }

            // The reply bubble stays visible; the failure note is added below it.
            if (_ultimoFallo is not null)
                AnadirNota(TextoDelFallo(_ultimoFallo), esFallo: true);
        }
        catch (Exception ex)
        {
            AnadirNota(TextoDelFallo(ex), esFallo: true);
        }
        finally
        {
            // The button is re-enabled even when Atender throws, so the chat never stays locked.
            _enviar.IsEnabled = true;
            _mensaje.Focus();
        }
    }

    /// <summary>
    /// Dos botones junto al aviso del reenvío: uno para ver el PDF sin enviar nada y otro
    /// que sí manda el correo. El de verlo primero es para poder comprobarlo antes.
    /// </summary>
    private void AnadirAcciones(ReenvioDocumento reenvio, string telefono)
    {
        var verPdf = new Button { Content = LanguageService.T("SoporteWhatsApp.Simulador.VerPdf", "Ver el PDF") };
        var enviar = new Button
        {
            Content = string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("SoporteWhatsApp.Simulador.EnviarDeVerdad", "Enviar de verdad a {0}"),
                reenvio.Correo)
        };
        // Each button disables itself while its own task runs.
        verPdf.Click += async (_, _) => await VerPdfAsync(reenvio, verPdf);
        enviar.Click += async (_, _) => await EnviarDeVerdadAsync(reenvio, telefono, enviar);

        var fila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        fila.Children.Add(verPdf);
        fila.Children.Add(enviar);
        _conversacion.Children.Add(fila);
        _desplazamiento.ScrollToEnd();
    }

    /// <summary>
    /// Crea el PDF y lo abre con el programa que tenga el sistema. No envía nada;
    /// sirve para comprobar cómo queda el documento antes de enviarlo.
    /// Cualquier fallo se anota en la conversación.
    /// </summary>
    private async Task VerPdfAsync(ReenvioDocumento reenvio, Button boton)
    {
        boton.IsEnabled = false;
        try
        {
            var pdf = await _envio.GenerarPdfAsync(reenvio);
            // A null Bytes means the PDF could not be built. Problema explains why, falling back
            // to an empty note.
            if (pdf.Bytes is null)
            {
                AnadirNota(pdf.Problema ?? string.Empty, esFallo: true);
                return;
            }

            // Con el nombre del documento, para reconocerlo en el programa donde se abra.
            var ruta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_" + ReglasAccesoWhatsApp.NombreFicheroPdf(reenvio.NumeroVisible));
            await File.WriteAllBytesAsync(ruta, pdf.Bytes);
            // UseShellExecute opens the file with whatever program the system associates with
            // PDFs.
            Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The raw message is shown here, because TextoDelFallo's wording is about query
            // failures.
            AnadirNota(ex.Message, esFallo: true);
        }
        finally
        {
            boton.IsEnabled = true;
        }
    }

    private async Task EnviarDeVerdadAsync(ReenvioDocumento reenvio, string telefono, Button boton)
    {
        // Con el PDF de por medio tarda, así que el botón queda apagado mientras.
        boton.IsEnabled = false;
        var resultado = await _envio.EnviarAsync(reenvio);
        // The motor learns whether the email went out, so its confirmation reply matches the
        // result; it runs off the UI thread.
        var respuesta = await Task.Run(() => _motor.ConfirmarReenvio(telefono, reenvio, resultado.Enviado));
        AnadirBurbuja(respuesta.Texto, esDelCliente: false);

        // After a successful send the button stays disabled, so the same document cannot be
        // emailed twice from it.
        if (resultado.Enviado)
            return;

        // After a failed send the button is re-enabled so it can be retried, and the reason is
        // shown below the reply.
        boton.IsEnabled = true;
        AnadirNota(string.Format(CultureInfo.CurrentCulture,
            LanguageService.T("SoporteWhatsApp.Simulador.FalloEnvio", "No se ha enviado. Motivo: {0}"),
            resultado.Motivo), esFallo: true);
    }

    /// <summary>
    /// A veces el fallo es en la consulta (que falte una columna o una tabla) y en
    /// lugar del dato sale «no disponible» sin más. Se cuenta para no adivinarlo.
    /// </summary>
    private static string TextoDelFallo(Exception ex)
        => string.Format(CultureInfo.CurrentCulture,
            LanguageService.T("SoporteWhatsApp.Simulador.Fallo", "El cliente solo vería «no disponible». Motivo: {0}\nSi falta una columna o una tabla, pulsa «Actualizar» en esta empresa."),
            ex.Message);

    /// <summary>
    /// Customer bubbles align right and replies left. MaxWidth makes long text wrap, and
    /// SelectableTextBlock lets the text be copied.
    /// </summary>
    private void AnadirBurbuja(string texto, bool esDelCliente)
    {
        var burbuja = new Border
        {
            Background = new SolidColorBrush(Color.Parse(esDelCliente ? "#DCFCE7" : "#FFFFFF")),
            BorderBrush = new SolidColorBrush(Color.Parse("#D1D5DB")),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(10, 7),
            MaxWidth = 520,
            HorizontalAlignment = esDelCliente ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child = new SelectableTextBlock
            {
                Text = texto,
                TextWrapping = TextWrapping.Wrap
            }
        };
        _conversacion.Children.Add(burbuja);
        // Scrolling after each addition keeps the newest entry visible.
        _desplazamiento.ScrollToEnd();
    }

    /// <summary>
    /// Notes are smaller plain lines between bubbles; esFallo changes only their colour.
    /// </summary>
    private void AnadirNota(string texto, bool esFallo = false)
    {
        _conversacion.Children.Add(new SelectableTextBlock
        {
            Text = texto,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse(esFallo ? "#B91C1C" : "#4B5563"))
        });
        _desplazamiento.ScrollToEnd();
    }
}
