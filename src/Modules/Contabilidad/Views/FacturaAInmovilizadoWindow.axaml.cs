/*
 * A dialog that turns one supplier invoice into a fixed asset. The constructor builds the form: a
 * lookup for the asset account, a lookup for the depreciation group, a description box, a
 * monospaced preview, a hidden warning line and three buttons. It then paints the preview once.
 * Repintar asks the repository how the invoice's journal entry looks now and how it would look
 * with the chosen account, and it enables the convert button only when that answer carries no
 * error. Pasar sends the invoice, account, group and description to the repository and closes the
 * window with the result. Cancelar closes it with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;
using System.Globalization;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>
/// Convierte una factura de proveedor en inmovilizado: pides la cuenta del bien y el grupo
/// de amortización, y se ve el asiento antes de tocar nada.
/// </summary>
public sealed class FacturaAInmovilizadoWindow : Window
{
    private readonly AccessInmovilizadoRepository _repo;
    /// <summary>
    /// The same invoice goes to both repository calls for the whole life of the window.
    /// </summary>
    private readonly AccessInmovilizadoRepository.FacturaDeProveedor _factura;

    private readonly LookupBox _cuentaDelBien;   // el 2… del grupo, p. ej. 2100
    private readonly LookupBox _grupo;           // el grupo de amortización
    private readonly TextBox _descripcion;
    private readonly TextBlock _comoQueda;
    private readonly TextBlock _aviso;
    private readonly Button _pasar;

    public FacturaAInmovilizadoWindow(AccessInmovilizadoRepository repo,
                                      AccessInmovilizadoRepository.FacturaDeProveedor factura)
    {
        _repo = repo;
        _factura = factura;

        Title = LanguageService.T("Inmovilizado.Factura.Titulo",
                                  "Pasar la factura a inmovilizado");
        Width = 640;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _cuentaDelBien = new LookupBox
        {
            TableName = "SubCuentas08", KeyField = "CodCuenta", DescriptionField = "Titulo",
            CodeWidth = 110, DescriptionWidth = 260, ForceEditable = true
        };
        _grupo = new LookupBox
        {
            TableName = "I_CuentasAmort", KeyField = "Grupo", DescriptionField = "Titulo",
            CodeWidth = 60, DescriptionWidth = 260, ForceEditable = true
        };
        // The 30-character limit only stops typing in this box. Pasar passes the text untrimmed,
        // and an empty string when it is null.
        _descripcion = new TextBox { Classes = { "erpInput" }, Width = 380, MaxLength = 30 };

        // The monospaced font and NoWrap keep the padded columns built by Linea lined up. Lines
        // that are too wide scroll sideways in the surrounding ScrollViewer instead of wrapping.
        _comoQueda = new TextBlock
        {
            FontFamily = new FontFamily("Consolas, Courier New, monospace"),
            FontSize = 12,
            TextWrapping = TextWrapping.NoWrap
        };
        _aviso = new TextBlock
        {
            Foreground = Brushes.DarkRed,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };

        // Only a change to the account code repaints the preview by itself. Changing the group or
        // the description does not, because the preview does not take them into account. The Ver
        // button repaints on demand.
        _cuentaDelBien.PropertyChanged += (_, e) =>
        {
            if (e.Property == LookupBox.CodeProperty) Repintar();
        };

        var verBtn = new Button { Content = LanguageService.T("Inmovilizado.Factura.Ver", "Ver cómo queda") };
        verBtn.Click += (_, _) => Repintar();

        // The button starts disabled, and only a successful Repintar turns it on. So Enter,
        // through IsDefault, cannot convert before a valid preview has been shown.
        _pasar = new Button
        {
            Content = LanguageService.T("Inmovilizado.Factura.Pasar", "Pasar a inmovilizado"),
            IsDefault = true, IsEnabled = false
        };
        _pasar.Click += (_, _) => Pasar();

        var cancelarBtn = new Button
        {
            Content = LanguageService.T("Inmovilizado.Pago.Cancelar", "Cancelar"),
            IsCancel = true
        };
        // Returning null lets the caller tell a cancel apart from the record that Pasar returns.
        cancelarBtn.Click += (_, _) => Close(null);

        var botones = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { verBtn, cancelarBtn, _pasar }
        };

        var cabecera = new TextBlock
        {
            Text = $"{factura.NombreProveedor}  —  Fra. {(factura.NumFactura.Length > 0 ? factura.NumFactura : factura.NOrden)}  " +
                   $"({factura.FechaFactura:d}), asiento nº {factura.Asiento}",
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };

        var cuerpo = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 10,
            Children =
            {
                cabecera,
                Fila(LanguageService.T("Inmovilizado.Factura.Cuenta", "Cuenta del bien (21…) :"), _cuentaDelBien),
                Fila(LanguageService.T("Inmovilizado.Factura.Grupo", "Grupo de amortización :"), _grupo),
                Fila(LanguageService.T("Inmovilizado.Factura.Descripcion", "Descripción del bien :"), _descripcion),

                new Border
                {
                    BorderBrush = Brushes.LightGray, BorderThickness = new Avalonia.Thickness(1),
                    Padding = new Avalonia.Thickness(8),
                    Child = new ScrollViewer { Content = _comoQueda, MaxHeight = 260,
                        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto }
                },
                _aviso,
                botones
            }
        };

        Content = cuerpo;
        // No account is chosen yet at this point, so the first paint shows only the current entry
        // and the prompt, and the button stays disabled.
        Repintar();
    }

    /// <summary>
    /// The 190-wide label keeps every input in the form starting at the same column.
    /// </summary>
    private static Avalonia.Controls.Control Fila(string etiqueta, Avalonia.Controls.Control control)
    {
        var f = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        f.Children.Add(new TextBlock { Text = etiqueta, Width = 190, VerticalAlignment = VerticalAlignment.Center });
        f.Children.Add(control);
        return f;
    }

    /// <summary>
    /// Muestra el asiento de ahora y cómo quedaría. Esto no calcula nada: lo calcula el repositorio.
    /// </summary>
    private void Repintar()
    {
        var cuentaDelBien = (_cuentaDelBien.Code ?? "").Trim();

        try
        {
            // With no account chosen, "2" is passed only so the repository still returns the
            // current entry. The other values it returns are not shown in that case.
            var (asiento, comoQuedaria, tipo, nuevoNombre, valor, error) = _repo.ComoQuedaria(
                _factura, cuentaDelBien.Length == 0 ? "2" : cuentaDelBien);

            var lineas = new List<string> { LanguageService.T("Inmovilizado.Factura.Ahora", "AHORA") };
            lineas.AddRange(asiento.Select(Linea));
            lineas.Add("");

            if (cuentaDelBien.Length == 0)
            {
                // Sin la cuenta del bien se ve el asiento de ahora, pero no ofrecemos pasarlo.
                lineas.Add(LanguageService.T("Inmovilizado.Factura.EligeCuenta",
                    "Elige la cuenta del bien para ver cómo queda."));
                _pasar.IsEnabled = false;
            }
            else if (error.Length > 0)
            {
                // La combinación no vale → lo que dice su mensaje, sin recortar.
                lineas.Add(error);
                _pasar.IsEnabled = false;
            }
            else
            {
                lineas.Add(LanguageService.T("Inmovilizado.Factura.Despues", "DESPUÉS") +
                           (nuevoNombre ? $"   (la {tipo} es NUEVA: se creará con el nombre del proveedor)" : ""));
                lineas.AddRange(comoQuedaria.Select(Linea));
                lineas.Add("");
                // The value is formatted with the current culture. For example, 1234.5 shows as
                // "1.234,50 €" under a Spanish culture.
                lineas.Add($"{LanguageService.T("Inmovilizado.Factura.Valor", "Valor del bien en la ficha")}: {valor.ToString("N2", CultureInfo.CurrentCulture)} €");
                _pasar.IsEnabled = true;
            }

            _comoQueda.Text = string.Join(Environment.NewLine, lineas);
        }
        catch (Exception ex)
        {
            _comoQueda.Text = ex.Message;
            _pasar.IsEnabled = false;
        }
    }

    /// <summary>
    /// The account is padded on the right to 11 characters, and debit and credit are right-aligned
    /// in 14-character columns. A zero amount is left blank. For example, account 2100 with a debit
    /// of 1500 gives "2100" followed by 7 spaces, a space, "      1.500,00" (under a Spanish
    /// culture), a space, 14 spaces, two spaces and then the description.
    /// </summary>
    private static string Linea(ApunteCalculado a)
        => $"{a.Cuenta,-11} {(a.Debe != 0 ? a.Debe.ToString("N2", CultureInfo.CurrentCulture) : ""),14} {(a.Haber != 0 ? a.Haber.ToString("N2", CultureInfo.CurrentCulture) : ""),14}  {a.Descripcion}";

    private void Pasar()
    {
        try
        {
            // The fields are read again here instead of reusing the preview's values. The group
            // code goes straight to the repository, and only the repository checks it.
            var ficha = _repo.PasarFacturaAInmovilizado(_factura,
                (_cuentaDelBien.Code ?? "").Trim(), (_grupo.Code ?? "").Trim(), _descripcion.Text ?? "");
            Close(ficha);
        }
        catch (Exception ex)
        {
            // If the conversion fails, the window stays open with the message shown, so the user
            // can change the inputs and try again.
            _aviso.Text = ex.Message;
            _aviso.IsVisible = true;
        }
    }
}
