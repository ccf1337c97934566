/*
 * Shows a modal dialog, built entirely in code, that gathers the data for duplicating a document:
 * third party, section, number, date and optional delivery date. On acceptance it closes with a
 * DuplicarDocumentoRequest; on cancel it closes with null. The caller passes in three delegates.
 * One gives the next number for a section, one says whether a chosen number is free, and one
 * builds the notice for a third party and date. Third parties are looked up through a repository
 * the window creates itself. Focus-loss handlers keep the resolved third party and the cached next
 * number current, and Aceptar recomputes both before validating.
 */
using System;
using System.Globalization;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.I18n;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace SolvaDor.Modules.Documentos.Views;

public sealed class DuplicarDocumentoWindow : Window
{
    private readonly DocumentoConfig _config;
    /// <summary>
    /// Created with the window. It serves both the full third-party list for the lookup dialog and
    /// single-code lookups, always with _config.
    /// </summary>
    private readonly AccessDocumentoRepository _repository = new();

    /// <summary>
    /// Takes a section and returns its next number. TextoNumeroQueToca treats any result of 0 or
    /// less as "could not be calculated".
    /// </summary>
    private readonly Func<string, int> _elNumeroQueToca;
    /// <summary>
    /// Takes a section and a number. Aceptar calls it only for numbers typed by hand.
    /// </summary>
    private readonly Func<string, int, bool> _estaLibreElNumero;
    /// <summary>
    /// Takes a third-party code and a date. Its result is turned into text by
    /// ReglasDuplicarDocumento.ComoSeDiceLoQueHayQueSaber.
    /// </summary>
    private readonly Func<string, DateTime, LoQueHayQueSaberAlDuplicar> _loQueHayQueSaber;

    private readonly TextBox _codigoTextBox;
    private readonly TextBox _nombreTextBox;
    private readonly TextBox _seccionTextBox;
    private readonly TextBox _numeroTextBox;
    private readonly TextBlock _numeroSugeridoTextBlock;
    private readonly TextBox _fechaTextBox;
    private readonly TextBox _fechaEntregaTextBox;
    /// <summary>
    /// Red warning line. Besides showing errors, Aceptar reads its non-empty text as a sign that
    /// resolving the third party failed.
    /// </summary>
    private readonly TextBlock _avisoTextBlock;
    private readonly TextBlock _loQueHayQueSaberTextBlock;

    /// <summary>
    /// Code of the confirmed third party. An empty value means none is chosen, and Aceptar refuses
    /// to close in that case.
    /// </summary>
    private string _codTercero;
    private string _nombreTercero;
    /// <summary>
    /// Cached next number for the section as last computed. Used for the hint text and passed to
    /// the number rules.
    /// </summary>
    private int _numeroQueToca;

    public DuplicarDocumentoWindow(
        DocumentoConfig config,
        QueSeDuplica que,
        int numeroDelOriginal,
        int cuantasLineas,
        string codTerceroDelOriginal,
        string nombreTerceroDelOriginal,
        string seccionDelOriginal,
        DateTime fechaSugerida,
        Func<string, int> elNumeroQueToca,
        Func<string, int, bool> estaLibreElNumero,
        Func<string, DateTime, LoQueHayQueSaberAlDuplicar> loQueHayQueSaber)
    {
        _config = config;
        _elNumeroQueToca = elNumeroQueToca;
        _estaLibreElNumero = estaLibreElNumero;
        _loQueHayQueSaber = loQueHayQueSaber;

        // Null arguments become empty strings, so the later .Length checks on these fields never
        // meet null.
        _codTercero = (codTerceroDelOriginal ?? "").Trim();
        _nombreTercero = (nombreTerceroDelOriginal ?? "").Trim();
        // A blank section defaults to "0", which is the same rule LaSeccionEscrita applies to the
        // section box later.
        string seccionInicial = string.IsNullOrWhiteSpace(seccionDelOriginal) ? "0" : seccionDelOriginal.Trim();

        Title = LanguageService.T("Documento.Duplicar.Titulo", "Duplicar documento") + " — "
            + ReglasDuplicarDocumento.ComoSeLlama(que) + " " + numeroDelOriginal.ToString(CultureInfo.CurrentCulture);
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#F3F4F6"));

        // Calls the delegate directly rather than through SeguroElNumeroQueToca. An exception here
        // therefore leaves the constructor, while later recalculations fall back to 0.
        _numeroQueToca = _elNumeroQueToca(seccionInicial);

        _codigoTextBox = CrearCampo(_codTercero, 130);
        // Leaving the code box resolves the typed code against the repository, so the name shown
        // always matches the code.
        _codigoTextBox.LostFocus += (_, _) => ResolverTerceroPorCodigo();
        _codigoTextBox.KeyDown += CampoTexto_KeyDown;

        _nombreTextBox = CrearCampo(_nombreTercero, 300);
        _nombreTextBox.IsReadOnly = true;
        _nombreTextBox.Background = new SolidColorBrush(Color.Parse("#F3F4F6"));
        _nombreTextBox.Foreground = new SolidColorBrush(Color.Parse("#6B7280"));

        var buscarTercero = new Button { Content = "↗", Width = 30, Height = 32, Padding = new Thickness(0) };
        buscarTercero.Click += async (_, _) => await AbrirLookupTercerosAsync();

        _seccionTextBox = CrearCampo(seccionInicial, 70);
        // Leaving the section box recomputes the next number, because the number depends on the
        // section.
        _seccionTextBox.LostFocus += (_, _) => RecalcularNumeroQueToca();
        _seccionTextBox.KeyDown += CampoTexto_KeyDown;

        // The number box starts with "*". How that text is read is left to
        // ReglasDuplicarDocumento.QueNumeroSeQuiere, whose EsElAutomatico result Aceptar checks.
        _numeroTextBox = CrearCampo("*", 130);
        _numeroTextBox.KeyDown += CampoTexto_KeyDown;
        _numeroSugeridoTextBlock = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.Parse("#6B7280")),
            FontSize = 12,
            Margin = new Thickness(8, 0, 0, 0),
            Text = TextoNumeroQueToca()
        };

        // The suggested date is written as day/month/four-digit year with slashes and invariant
        // culture, so the format does not follow the UI culture.
        _fechaTextBox = CrearCampo(fechaSugerida.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), 130);
        // The notice depends on the date, so leaving the date box refreshes it.
        _fechaTextBox.LostFocus += (_, _) => RefrescarLoQueHayQueSaber();
        _fechaTextBox.KeyDown += CampoTexto_KeyDown;

        // The delivery date starts empty. Aceptar accepts a blank delivery date and rejects only
        // text that is filled in but invalid.
        _fechaEntregaTextBox = CrearCampo("", 130);
        _fechaEntregaTextBox.KeyDown += CampoTexto_KeyDown;

        _avisoTextBlock = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#DC2626")),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0)
        };
        _loQueHayQueSaberTextBlock = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#92400E")),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 6, 0, 0)
        };

        var explicacion = new TextBlock
        {
            Text = LanguageService.T("Documento.Duplicar.Explicacion",
                "Se copian las líneas con sus artículos, cantidades, precios, descuentos y centros de coste. El duplicado nace sin servir, sin emitir, sin pedir, sin nada a cuenta y sin facturar. Los adjuntos no se duplican."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#6B7280")),
            Margin = new Thickness(0, 0, 0, 14)
        };

        var formulario = new StackPanel { Spacing = 10 };
        formulario.Children.Add(Fila(LanguageService.T("Documento.Duplicar.Tercero", "Cliente/Proveedor:"), EnLinea(_codigoTextBox, buscarTercero)));
        formulario.Children.Add(Fila("", _nombreTextBox));
        formulario.Children.Add(Fila(LanguageService.T("Documento.Duplicar.Seccion", "Sección:"), _seccionTextBox));
        formulario.Children.Add(Fila(LanguageService.T("Documento.Duplicar.Numero", "Nº documento:"), EnLinea(_numeroTextBox, _numeroSugeridoTextBlock)));
        formulario.Children.Add(Fila(LanguageService.T("Documento.Duplicar.Fecha", "Fecha:"), _fechaTextBox));
        formulario.Children.Add(Fila(
            LanguageService.T("Documento.Duplicar.FechaEntrega", "Fecha de entrega:"),
            EnLinea(_fechaEntregaTextBox, new TextBlock
            {
                Text = LanguageService.T("Documento.Duplicar.FechaEntregaEnBlanco", "(vacía = sin fecha de entrega)"),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.Parse("#6B7280")),
                FontSize = 12,
                Margin = new Thickness(8, 0, 0, 0)
            })));

        var aceptar = new Button
        {
            Content = LanguageService.T("Documento.Duplicar.Aceptar", "Duplicar"),
            Background = new SolidColorBrush(Color.Parse("#2563EB")),
            Foreground = Brushes.White,
            Padding = new Thickness(18, 8),
            CornerRadius = new CornerRadius(6),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        aceptar.Click += (_, _) => Aceptar();

        var cancelar = new Button
        {
            Content = LanguageService.T("Documento.Duplicar.Cancelar", "Cancelar"),
            Background = new SolidColorBrush(Color.Parse("#E5E7EB")),
            Foreground = new SolidColorBrush(Color.Parse("#374151")),
            Padding = new Thickness(18, 8),
            CornerRadius = new CornerRadius(6),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // A null dialog result tells the caller that nothing is to be duplicated.
        cancelar.Click += (_, _) => Close(null);

        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        botones.Children.Add(cancelar);
        botones.Children.Add(aceptar);

        var cabecera = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 12) };
        cabecera.Children.Add(new TextBlock { Text = LanguageService.T("Documento.Duplicar.Titulo", "Duplicar documento"), FontSize = 17, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Color.Parse("#111827")) });
        cabecera.Children.Add(new TextBlock
        {
            Text = ReglasDuplicarDocumento.ComoSeLlama(que) + " " + numeroDelOriginal.ToString(CultureInfo.CurrentCulture)
                + " — " + cuantasLineas.ToString(CultureInfo.CurrentCulture) + " " + LanguageService.T("Documento.Duplicar.Lineas", "línea(s)"),
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#6B7280"))
        });

        var panel = new StackPanel();
        panel.Children.Add(cabecera);
        panel.Children.Add(explicacion);
        panel.Children.Add(formulario);
        panel.Children.Add(_loQueHayQueSaberTextBlock);
        panel.Children.Add(_avisoTextBlock);
        panel.Children.Add(botones);

        Content = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(10),
            BorderBrush = new SolidColorBrush(Color.Parse("#D1D5DB")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18),
            Margin = new Thickness(14),
            Child = panel
        };

        // The notice is first computed once the window is open. The number box gets focus with all
        // of its text selected, so typing replaces the "*".
        Opened += (_, _) =>
        {
            RefrescarLoQueHayQueSaber();
            _numeroTextBox.Focus();
            _numeroTextBox.SelectAll();
        };
    }

    /// <summary>
    /// Loads the full third-party list each time the button is pressed, then shows it modally over
    /// this window. A null result leaves the current third party unchanged. Any exception,
    /// including one from the repository, is shown in the warning line.
    /// </summary>
    private async System.Threading.Tasks.Task AbrirLookupTercerosAsync()
    {
        try
        {
            var lookup = new ClienteDocumentoLookupWindow(
                _repository.ObtenerTercerosDocumento(_config),
                LanguageService.T("Documento.Duplicar.ElegirTercero", "Seleccionar cliente/proveedor"));
            DocumentoTerceroInfo? elegido = await lookup.ShowDialog<DocumentoTerceroInfo?>(this);
            if (elegido is not null)
            {
                AplicarTercero(elegido.Codigo, elegido.Nombre);
            }
        }
        catch (Exception ex)
        {
            _avisoTextBlock.Text = LanguageService.T("Documento.Duplicar.NoSePuedeBuscar", "No se ha podido abrir la lista de clientes/proveedores: ") + ex.Message;
        }
    }

    /// <summary>
    /// Cuando se teclea el código del otro, se busca su nombre. Así se evita mostrar otro
    /// tercero que no es el que se ha puesto en el campo.
    /// </summary>
    private void ResolverTerceroPorCodigo()
    {
        string codigo = (_codigoTextBox.Text ?? "").Trim();
        if (codigo.Length == 0)
        {
            _codTercero = "";
            _nombreTercero = "";
            _nombreTextBox.Text = "";
            return;
        }

        // Skips the repository when the code matches the resolved one, ignoring case, and a name
        // is already known. For example, typing "abc" after "ABC" was resolved changes nothing,
        // and _codTercero stays "ABC".
        if (string.Equals(codigo, _codTercero, StringComparison.OrdinalIgnoreCase) && _nombreTercero.Length > 0)
        {
            return;
        }

        DocumentoTerceroInfo? tercero;
        try
        {
            tercero = _repository.ObtenerTerceroDocumento(_config, codigo);
        }
        catch (Exception ex)
        {
            _avisoTextBlock.Text = LanguageService.T("Documento.Duplicar.NoSePuedeLeerTercero", "No se ha podido comprobar el cliente/proveedor: ") + ex.Message;
            return;
        }

        // An unknown code clears the resolved third party, so Aceptar reports the warning instead
        // of duplicating against a stale code.
        if (tercero is null)
        {
            _codTercero = "";
            _nombreTercero = "";
            _nombreTextBox.Text = "";
            _avisoTextBlock.Text = LanguageService.T("Documento.Duplicar.TerceroNoExiste", "No existe ningún cliente/proveedor con ese código.");
            return;
        }

        AplicarTercero(tercero.Codigo, tercero.Nombre);
    }

    /// <summary>
    /// Writes the normalised code and name back into both boxes, so the code box shows the
    /// repository's spelling. It also clears any warning and refreshes the notice, which depends on
    /// the third party.
    /// </summary>
    private void AplicarTercero(string codigo, string nombre)
    {
        _codTercero = (codigo ?? "").Trim();
        _nombreTercero = (nombre ?? "").Trim();
        _codigoTextBox.Text = _codTercero;
        _nombreTextBox.Text = _nombreTercero;
        _avisoTextBlock.Text = "";
        RefrescarLoQueHayQueSaber();
    }

    /// <summary>
    /// Swallows any exception from the delegate and returns 0. TextoNumeroQueToca shows that as the
    /// error hint, and the number rules receive 0 as the next number.
    /// </summary>
    private int SeguroElNumeroQueToca(string seccion)
    {
        try
        {
            return _elNumeroQueToca(seccion);
        }
        catch
        {
            return 0;
        }
    }

    private string LaSeccionEscrita()
    {
        // A blank or whitespace section means "0", matching the constructor's default.
        return string.IsNullOrWhiteSpace(_seccionTextBox.Text) ? "0" : _seccionTextBox.Text.Trim();
    }

    private string TextoNumeroQueToca()
    {
        if (_numeroQueToca <= 0)
        {
            return LanguageService.T("Documento.Duplicar.SugeridoError", "no se ha podido calcular el número que toca");
        }

        return LanguageService.T("Documento.Duplicar.Sugerido", "el que toca es el ") + _numeroQueToca.ToString(CultureInfo.CurrentCulture);
    }

    private void RecalcularNumeroQueToca()
    {
        _numeroQueToca = SeguroElNumeroQueToca(LaSeccionEscrita());
        _numeroSugeridoTextBlock.Text = TextoNumeroQueToca();
    }

    private void RefrescarLoQueHayQueSaber()
    {
        try
        {
            // Parses the date box with the delivery-date rules. When they yield no date, today's
            // date is used instead. Any exception clears the notice rather than raising a warning.
            DateTime que = ReglasDuplicarDocumento.QueFechaDeEntregaSeQuiere(_fechaTextBox.Text).Fecha ?? DateTime.Today;
            _loQueHayQueSaberTextBlock.Text = ReglasDuplicarDocumento.ComoSeDiceLoQueHayQueSaber(_loQueHayQueSaber(_codTercero, que));
        }
        catch (Exception)
        {
            _loQueHayQueSaberTextBlock.Text = "";
        }
    }

    /// <summary>
    /// Runs on the button and on Enter in any field. The checks run in a fixed order: third party,
    /// number, date, delivery date. The first failure writes its reason to the warning line and
    /// returns with the window still open.
    /// </summary>
    private void Aceptar()
    {
        // Clears any stale warning first. Otherwise an old message would be read as a failed
        // resolution just below.
        _avisoTextBlock.Text = "";

        // Pressing Enter in the code box calls Aceptar without a LostFocus, so the code is
        // resolved again here.
        ResolverTerceroPorCodigo();
        if (_codTercero.Length == 0 || _avisoTextBlock.Text.Length > 0)
        {
            // Keeps a more specific message from the resolution step, such as "no such code",
            // instead of overwriting it with the generic one.
            if (_avisoTextBlock.Text.Length == 0)
            {
                _avisoTextBlock.Text = LanguageService.T("Documento.Duplicar.FaltaTercero", "Hay que decir contra qué cliente o proveedor nace el duplicado.");
            }
            return;
        }

        string seccion = LaSeccionEscrita();
        // The section may have changed without losing focus, so the next number is recomputed
        // before the number rules use it.
        RecalcularNumeroQueToca();

        ElNumeroQueSeQuiere que = ReglasDuplicarDocumento.QueNumeroSeQuiere(_numeroTextBox.Text, _numeroQueToca);
        if (!que.Vale)
        {
            _avisoTextBlock.Text = que.PorQueNo!;
            return;
        }

        // When the program assigns the number, the free check is skipped.
        if (!que.EsElAutomatico)
        {
            bool libre;
            try
            {
                libre = _estaLibreElNumero(seccion, que.Numero);
            }
            catch (Exception ex)
            {
                _avisoTextBlock.Text = LanguageService.T("Documento.Duplicar.NoSePuedeMirarNumero", "No se ha podido comprobar si ese número está libre: ") + ex.Message;
                return;
            }

            // An empty string means the number can be used. Otherwise it holds the reason shown to
            // the user.
            string porQueNo = ReglasDuplicarDocumento.PorQueNoSePuedeUsarEseNumero(que.Numero, libre, _numeroQueToca);
            if (porQueNo.Length > 0)
            {
                _avisoTextBlock.Text = porQueNo;
                return;
            }
        }

        // The main date uses the same parser as the delivery date, which accepts blank. A blank
        // date therefore has to be rejected explicitly here.
        LaFechaQueSeQuiere fecha = ReglasDuplicarDocumento.QueFechaDeEntregaSeQuiere(_fechaTextBox.Text);
        if (!fecha.Vale || fecha.EstaEnBlanco)
        {
            _avisoTextBlock.Text = fecha.EstaEnBlanco
                ? LanguageService.T("Documento.Duplicar.FaltaFecha", "El duplicado necesita una fecha. La de entrega es la que puede quedar vacía.")
                : fecha.PorQueNo!;
            return;
        }

        // A blank delivery date passes. Its Fecha is then null, and the request's FechaEntrega is
        // null too.
        LaFechaQueSeQuiere fechaEntrega = ReglasDuplicarDocumento.QueFechaDeEntregaSeQuiere(_fechaEntregaTextBox.Text);
        if (!fechaEntrega.Vale)
        {
            _avisoTextBlock.Text = fechaEntrega.PorQueNo;
            return;
        }

        // This is reached only after the date check rejected both invalid and blank input.
        // ElNumeroLoPoneElPrograma tells the caller whether Numero came from the rules rather than
        // from the user.
        Close(new DuplicarDocumentoRequest
        {
            CodTercero = _codTercero,
            NombreTercero = _nombreTercero,
            Seccion = seccion,
            Numero = que.Numero,
            ElNumeroLoPoneElPrograma = que.EsElAutomatico,
            Fecha = fecha.Fecha!.Value,
            FechaEntrega = fechaEntrega.Fecha
        });
    }

    /// <summary>
    /// Attached to every editable field, but not to the read-only name box. Setting Handled stops
    /// the key from also reaching other handlers.
    /// </summary>
    private void CampoTexto_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Aceptar();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close(null);
        }
    }

    /// <summary>
    /// Builds the shared text-box style. Only the initial text and width vary between fields.
    /// </summary>
    private static TextBox CrearCampo(string texto, double ancho)
    {
        return new TextBox
        {
            Text = texto,
            Width = ancho,
            Height = 32,
            Background = new SolidColorBrush(Color.Parse("#F9FAFB")),
            BorderBrush = new SolidColorBrush(Color.Parse("#D1D5DB")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(8, 4)
        };
    }

    /// <summary>
    /// Places two controls side by side, for example a box and its hint, so they fit in one form
    /// row.
    /// </summary>
    private static Control EnLinea(Control uno, Control otro)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        panel.Children.Add(uno);
        panel.Children.Add(otro);
        return panel;
    }

    /// <summary>
    /// Puts a label in a 130-wide first column and the control in the second. An empty label lines
    /// up the name box under the code box. The control passed in is changed to align left.
    /// </summary>
    private static Control Fila(string etiqueta, Control control)
    {
        control.HorizontalAlignment = HorizontalAlignment.Left;

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("130,*") };
        grid.Children.Add(new TextBlock
        {
            Text = etiqueta,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#374151")),
            Margin = new Thickness(0, 0, 8, 0)
        });
        grid.Children.Add(control);
        Grid.SetColumn(control, 1);
        return grid;
    }
}
