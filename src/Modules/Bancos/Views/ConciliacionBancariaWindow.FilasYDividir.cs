using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Bancos.Repositories;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Views;
using SolvaDor.Shared;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Bancos.Views;

// =====================================================================
// ConciliacionBancariaWindow.cs -- filas de la rejilla de movimientos,
// constructor, panel "Dividir en varios pagos", asignación rápida de
// centro de coste y aviso del asiento generado.
// =====================================================================
public sealed partial class ConciliacionBancariaWindow : Window
{
    private sealed class MovimientoFila
    {
        public MovimientoBancario Mov { get; }

        public MovimientoFila(MovimientoBancario mov)
        {
            Mov = mov;
        }

        public DateTime Fecha => Mov.FechaMov;
        /// <summary>
        /// A null concept is stored as an empty string, so Concepto.Length in the tooltip does not
        /// fail on this path.
        /// </summary>
        public string Concepto { get => Mov.Concepto; set => Mov.Concepto = value ?? string.Empty; }
        /// La referencia tal cual, en su propia columna (a menudo vacía).
        public string Referencia => Mov.Referencia;
        /// El concepto y la referencia completos, con sus longitudes, para
        /// el tooltip de cada celda. Si el movimiento es uno de los pagos de
        /// un reparto, indica el movimiento que lo originó, y añade la nota
        /// si la tiene.
        public string TooltipCompleto
        {
            get
            {
                string tooltip = $"Concepto ({Concepto.Length}): \"{Concepto}\"\n" +
                                 $"Referencia ({Referencia.Length}): \"{Referencia}\"";
                // MovimientoOrigen is 0 when the movement does not come from a split; any other
                // value is the code of the movement it was split from.
                if (Mov.MovimientoOrigen != 0)
                    tooltip += $"\n(Pago del reparto del movimiento #{Mov.MovimientoOrigen})";
                if (!string.IsNullOrWhiteSpace(Mov.Nota))
                    tooltip += $"\nNota: {Mov.Nota}";
                return tooltip;
            }
        }
        public decimal Importe => Mov.Importe;
        public decimal? Saldo => Mov.Saldo;
        /// <summary>
        /// Tipo de movimiento que traen algunos extractos; vacío si el
        /// extracto no lo incluye.
        /// </summary>
        public string? TipoMovimiento => Mov.TipoMovimiento;
        public string? NombreTercero => Mov.NombreTercero;
        public string? CodCentroCoste => Mov.CodCentroCoste;

        private static readonly IBrush ColorConfianzaBaja = new SolidColorBrush(Color.Parse("#FFFDE7"), 1);
        private static readonly IBrush ColorConfianzaMedia = new SolidColorBrush(Color.Parse("#FFF9C4"), 1);
        private static readonly IBrush ColorConfianzaAlta = new SolidColorBrush(Color.Parse("#FFF59D"), 1);

        /// <summary>
        /// A reconciled movement flagged as duplicate shows as "Duplicado" in text, icon and
        /// colour; any state not listed shows its enum name.
        /// </summary>
        public string EstadoTexto => Mov.Estado switch
        {
            EstadoConciliacion.Conciliado => Mov.Duplicado ? "Duplicado" : "Conciliado",
            EstadoConciliacion.PendienteFactura => "Pendiente de factura",
            EstadoConciliacion.PendienteIdentificar => "Pendiente de identificar",
            EstadoConciliacion.CobroPendienteAsignar => "Cobro pendiente de asignar",
            EstadoConciliacion.Clasificado => "Clasificado",
            EstadoConciliacion.Revisar => "Revisar",
            EstadoConciliacion.Dividido => "Dividido",
            _ => Mov.Estado.ToString()
        };

        public string EstadoIcono => Mov.Estado switch
        {
            EstadoConciliacion.Conciliado => Mov.Duplicado ? "×" : "✓",
            EstadoConciliacion.PendienteFactura => "●",
            EstadoConciliacion.PendienteIdentificar => "●",
            EstadoConciliacion.CobroPendienteAsignar => "●",
            EstadoConciliacion.Clasificado => "◆",
            EstadoConciliacion.Revisar => "×",
            EstadoConciliacion.Dividido => "»",
            _ => "●"
        };

        public IBrush EstadoColor => Mov.Estado switch
        {
            EstadoConciliacion.Conciliado => Mov.Duplicado ? ColorGris : ColorVerde,
            EstadoConciliacion.PendienteFactura => ColorNaranja,
            EstadoConciliacion.PendienteIdentificar => ColorAmbar,
            EstadoConciliacion.CobroPendienteAsignar => ColorAzul,
            EstadoConciliacion.Clasificado => ColorMorado,
            EstadoConciliacion.Revisar => ColorRojo,
            EstadoConciliacion.Dividido => ColorIndigo,
            _ => ColorGris
        };

        /// <summary>
        /// Nº de
        /// asiento + fecha del asiento para la columna "Asiento"; vacío
        /// si no tiene asiento todavía.
        /// </summary>
        public string AsientoTexto =>
            Mov.Asiento is not null
                ? $"Asiento {Mov.Asiento} ({Mov.FechaAsiento:dd/MM/yyyy})"
                : string.Empty;

        public int? ConfianzaPropuesta { get; set; }
        /// <summary>
        /// Confidence bands: null or 0 and below is transparent, 1-33 low, 34-66 medium, 67 and
        /// above high; values over 100 fall into the high band.
        /// </summary>
        public IBrush ColorFondoPropuesta => ConfianzaPropuesta switch
        {
            null or <= 0 => Avalonia.Media.Brushes.Transparent,
            <= 33 => ColorConfianzaBaja,
            <= 66 => ColorConfianzaMedia,
            _ => ColorConfianzaAlta
        };
    }

    private sealed class ReciboFilaCandidata
    {
        public ReciboDocumento Recibo { get; }
        public decimal DiferenciaImporte { get; }

        public ReciboFilaCandidata(ReciboDocumento recibo, decimal importeMovimiento)
        {
            Recibo = recibo;
            // Compares signed amounts, so a receipt of 50 against a movement of -50 gives a
            // difference of 100 and is not marked as a match.
            DiferenciaImporte = Math.Abs(recibo.Importe - importeMovimiento);
        }

        /// <summary>
        /// Amounts within less than one cent of the movement count as a match, e.g. 100.004 against
        /// 100.00.
        /// </summary>
        public bool CoincideImporte => DiferenciaImporte < 0.01m;

        public IBrush ColorFondo => CoincideImporte ? ColorCoincideImporte : Avalonia.Media.Brushes.Transparent;

        private static readonly IBrush ColorCoincideImporte = new SolidColorBrush(Color.Parse("#DCFCE7"), 1);
    }

    private static readonly string[] OpcionesAccion =
    [
        "Conciliar con la propuesta",
        "Buscar factura existente",
        "Marcar pago pendiente de factura",
        "Crear/registrar factura",
        "Crear asiento manual (Clasificar)",
        "Llevar a pendiente de identificar",
        "↔ Traspaso entre cuentas propias",
        "Marcar como duplicado",
        "↩ Deshacer conciliación",
        "Dividir en varios pagos"
    ];

    // Brushes compartidos: uno por color para todas las filas, celdas y botones.
    private static readonly IBrush ColorVerde = new SolidColorBrush(Color.Parse("#16A34A"), 1);
    private static readonly IBrush ColorNaranja = new SolidColorBrush(Color.Parse("#EA580C"), 1);
    private static readonly IBrush ColorAmbar = new SolidColorBrush(Color.Parse("#CA8A04"), 1);
    private static readonly IBrush ColorAzul = new SolidColorBrush(Color.Parse("#2563EB"), 1);
    private static readonly IBrush ColorMorado = new SolidColorBrush(Color.Parse("#7C3AED"), 1);
    private static readonly IBrush ColorRojo = new SolidColorBrush(Color.Parse("#DC2626"), 1);
    private static readonly IBrush ColorGris = new SolidColorBrush(Color.Parse("#64748B"), 1);
    private static readonly IBrush ColorCian = new SolidColorBrush(Color.Parse("#0891B2"), 1);
    private static readonly IBrush ColorFucsia = new SolidColorBrush(Color.Parse("#DB2777"), 1);
    private static readonly IBrush ColorTeal = new SolidColorBrush(Color.Parse("#0D9488"), 1);
    private static readonly IBrush ColorIndigo = new SolidColorBrush(Color.Parse("#4F46E5"), 1);

    /// <summary>
    /// "Dividir en varios pagos": para un cargo o abono que en realidad
    /// agrupa VARIOS pagos pequeños (típico de tarjeta de crédito a fin de
    /// mes). Se indica en cuántos pagos se reparte y el importe (y, si se
    /// quiere, el asunto) de cada uno. Con "Asociar cada pago con una
    /// subcuenta" marcado, cada parte lleva además su subcuenta y se
    /// contabiliza al momento; las partes sin subcuenta quedan como
    /// movimientos pendientes de identificar.
    /// </summary>
    private void ConstruirPanelDividir(MovimientoFila fila)
    {
        // Un pago que ya sale de otro reparto no se vuelve a dividir.
        if (fila.Mov.MovimientoOrigen != 0)
        {
            _panelAccion.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Bancos.Conciliacion.DividirYaEsReparto",
                    "Este movimiento ya es, a su vez, uno de los pagos de otro reparto -- no se puede volver a dividir."),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.Gray
            });
            return;
        }

        // Un movimiento ya dividido tampoco.
        if (fila.Mov.Estado == EstadoConciliacion.Dividido)
        {
            _panelAccion.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Bancos.Conciliacion.DividirYaDividido",
                    "Este movimiento ya está dividido -- sus pagos aparecen como movimientos normales, en la fecha de este mismo movimiento, pendientes de identificar."),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.Gray
            });
            return;
        }

        _panelAccion.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Bancos.Conciliacion.AyudaDividir",
                "Para un cargo/abono que junta varios pagos pequeños (típico de tarjeta a fin de mes): indica en cuántos pagos se reparte y pon el importe (y, si quieres, un asunto) de cada uno. Cada pago quedará como un movimiento normal, pendiente de identificar, que resolverás por separado -- ahí es donde le pondrás el cliente o el proveedor. El movimiento original quedará marcado \"Dividido\"."),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray
        });

        // The parts are entered and checked as positive amounts whatever the sign of the movement;
        // a charge of -120.50 expects parts adding up to 120.50.
        var importeTotal = Math.Abs(fila.Mov.Importe);
        // Abono (positivo): las subcuentas de las partes se buscan por
        // defecto entre las de cliente; cargo (negativo): entre las de
        // proveedor.
        bool esClientePorDefecto = fila.Mov.Importe >= 0;

        var filaSplit = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6
        };
        filaSplit.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Bancos.Conciliacion.CuantosPagos", "¿En cuántos pagos?"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        });
        var comboCantidad = new ComboBox
        {
            ItemsSource = Enumerable.Range(2, 29).Select(n => n.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList(),
            SelectedIndex = 0,
            Width = 90
        };
        filaSplit.Children.Add(comboCantidad);
        _panelAccion.Children.Add(filaSplit);

        // Se declara antes de crear el botón (al final) y se comprueba
        // null con ?. abajo, para poder usarlo al construir las partes.
        var botonDividirRef = default(Button?);

        // Declared before the checkbox so the local functions below can capture it; it is assigned
        // right after, before ConstruirPartes first runs, so it is never read while null.
        StackPanel panelPartes = null!;
        var chkSubcuentas = new CheckBox
        {
            Content = LanguageService.T("Bancos.Conciliacion.DividirConSubcuenta",
                "Asociar cada pago con una subcuenta"),
            IsChecked = false
        };
        _panelAccion.Children.Add(chkSubcuentas);
        _panelAccion.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Bancos.Conciliacion.AyudaDividirSubcuenta",
                "Los pagos a los que les pongas subcuenta se contabilizan ya, todos juntos en un mismo asiento, y no generan línea en la rejilla. Los que dejes sin subcuenta salen como movimientos pendientes de identificar, para resolverlos uno a uno. Puedes mezclar los dos."),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            FontSize = 11
        });
        panelPartes = new StackPanel { Spacing = 4 };
        _panelAccion.Children.Add(panelPartes);

        var partes = new List<(TextBox Importe, TextBox Asunto, LookupBox SubCuenta)>();

        // El botón dice "Contabilizar ahora" con subcuentas y "Dividir el
        // importe" sin ellas.
        void ActualizarEtiqueta()
        {
            // ConstruirPartes runs before the button exists, so the first calls find no button and
            // return; the label is set again once the button is created.
            if (botonDividirRef is null)
                return;
            botonDividirRef.Content = chkSubcuentas.IsChecked == true
                ? LanguageService.T("Bancos.Conciliacion.ContabilizarAhora", "Contabilizar ahora")
                : LanguageService.T("Bancos.Conciliacion.DividirImporte", "Dividir el importe");
        }

        void ConstruirPartes()
        {
            // Rebuilding discards every amount, subject and subcount already typed, both when the
            // count changes and when the checkbox is toggled.
            panelPartes.Children.Clear();
            partes.Clear();

            // SelectedIndex 0 is "2", so the count is index + 2 (2..30 from Enumerable.Range(2,
            // 29)); with no selection it falls back to 2 parts.
            var cantidad = comboCantidad.SelectedIndex < 0 ? 2 : comboCantidad.SelectedIndex + 2;
            var conSubcuenta = chkSubcuentas.IsChecked == true;

            for (var i = 0; i < cantidad; i++)
            {
                var part = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };

                var numero = new TextBlock
                {
                    Text = string.Format(LanguageService.T("Bancos.Conciliacion.ParteN", "Parte {0}"), i + 1),
                    Width = 56,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                part.Children.Add(numero);

                var txtImporte = new TextBox
                {
                    Width = 110,
                    Watermark = LanguageService.T("Bancos.Conciliacion.Importe", "Importe")
                };
                part.Children.Add(txtImporte);

                var txtAsunto = new TextBox
                {
                    Width = conSubcuenta ? 220 : 300,
                    Watermark = LanguageService.T("Bancos.Conciliacion.AsuntoOpcional",
                        "Asunto (opcional) -- ej. tarjeta -17/03 Gimnasio")
                };
                part.Children.Add(txtAsunto);

                // Subcuenta de este pago: un LookupBox por parte, sólo si
                // está marcado "Asociar cada pago con una subcuenta". Sin
                // código, la parte sigue la ruta de pendiente de identificar.
                LookupBox txtSubCuenta = null!;
                if (conSubcuenta)
                {
                    var panelSub = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
                    var lbl = new TextBlock
                    {
                        Text = LanguageService.T("Bancos.Conciliacion.CodSubCuenta", "Subcuenta:"),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                    };
                    panelSub.Children.Add(lbl);

                    // Cliente o proveedor según el signo del movimiento original.
                    txtSubCuenta = new LookupBox { TableName = "SubCuentas08", KeyField = "CodCuenta", DescriptionField = "Titulo", KeyPrefix = esClientePorDefecto ? "43" : "40,41", CodeWidth = 80, DescriptionWidth = 160, ForceEditable = true };
                    panelSub.Children.Add(txtSubCuenta);

                    var btnSugerir = new Button
                    {
                        Content = "Sugerir",
                        Width = 70
                    };
                    ToolTip.SetTip(btnSugerir, LanguageService.T("Bancos.Conciliacion.SugerirSubCuentaToolTip",
                        "Pre-rellena la subcuenta más casada con el asunto de esta parte (recomendada del aprendizaje del formulario, con las palabras de su asunto). Sólo si el campo está vacío."));
                    // Sólo rellena la subcuenta si aún está vacía; no pisa
                    // la que haya puesto el usuario.
                    btnSugerir.Click += (_, _) =>
                    {
                        var textoAsunto = txtAsunto.Text;
                        var subCuenta = esClientePorDefecto
                            ? ConciliacionBancariaHelper.BuscarSubCuentaAsociadaYMasCasadaCliente(textoAsunto)
                            : ConciliacionBancariaHelper.BuscarSubCuentaAsociadaYMasCasadaProveedor(textoAsunto);
                        // Only fills the field while it is blank, so a code the user already chose
                        // is never overwritten; a null suggestion leaves it as is.
                        if (string.IsNullOrWhiteSpace(txtSubCuenta.Code) && subCuenta is not null)
                            txtSubCuenta.Code = subCuenta;
                    };
                    panelSub.Children.Add(btnSugerir);
                    part.Children.Add(panelSub);
                }
                else
                {
                    // Sin subcuenta, la parte queda pendiente de identificar.
                    var btnSugerirSimple = new Button
                    {
                        Content = "Sugerir",
                        Width = 70
                    };
                    ToolTip.SetTip(btnSugerirSimple, LanguageService.T("Bancos.Conciliacion.SugerirSubCuentaToolTip",
                        "Pre-rellena la subcuenta más casada con el asunto de esta parte (recomendada del aprendizaje del formulario, con las palabras de su asunto). Si el asunto sólo es compatible con una subcuenta de cliente y otra de proveedor con el mismo nombre en sus dos primeras palabras, se muestran ambas."));
                    btnSugerirSimple.Click += (_, _) =>
                    {
                        // Does nothing on a null or empty subject. The compatible subcounts are
                        // written into the subject itself, joined with " / ", replacing what the
                        // user typed.
                        if (txtAsunto.Text is not { Length: not 0 } texto) return;
                        var clientes = ConciliacionBancariaHelper.BuscarSubCuentasCompatiblesCliente(texto);
                        var proveedores = ConciliacionBancariaHelper.BuscarSubCuentasCompatiblesProveedor(texto);
                        // A subcount found both as client and as supplier is listed once.
                        var compatibles = clientes.Concat(proveedores).Distinct().ToList();
                        if (compatibles.Count > 0)
                            txtAsunto.Text = string.Join(" / ", compatibles);
                    };
                    part.Children.Add(btnSugerirSimple);
                    // Without subcounts the tuple carries a null LookupBox; code that reads partes
                    // must check the checkbox state (as the click handler does) before touching
                    // SubCuenta.
                    txtSubCuenta = null!;
                }

                partes.Add((txtImporte, txtAsunto, txtSubCuenta));
                panelPartes.Children.Add(part);
            }

            ActualizarEtiqueta();
        }

        comboCantidad.SelectionChanged += (_, _) => ConstruirPartes();
        // Al marcar o desmarcar el checkbox de subcuentas se reconstruyen
        // las partes (se ve o no el LookupBox, y cambia el texto del botón).
        chkSubcuentas.IsChecked = false;
        chkSubcuentas.IsCheckedChanged += (_, _) => ConstruirPartes();
        ConstruirPartes();

        _panelAccion.Children.Add(new TextBlock
        {
            Text = string.Format(
                LanguageService.T("Bancos.Conciliacion.DividirImporteAyuda",
                    "El importe total del movimiento es {0:N2} -- la suma de los pagos tiene que coincidir con este importe (en positivo, sea cargo o abono). Puedes escribir el importe de cada pago con coma o con punto."),
                importeTotal),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray
        });

        // La referencia al botón se guarda al crearlo.
        var botonDividirInterno = new Button();
        botonDividirRef = botonDividirInterno;
        ActualizarEtiqueta();
        Colorear(botonDividirInterno, ColorIndigo);
        botonDividirInterno.Click += (_, _) =>
        {
            // The checkbox state at click time picks the path: with subcounts the parts are posted
            // at once, otherwise they become separate movements.
            if (chkSubcuentas.IsChecked == true)
                ContabilizarPorSubcuentas(fila, partes, importeTotal);
            else
                DividirEnPartes(fila, partes, importeTotal);
        };
        _panelAccion.Children.Add(botonDividirInterno);
    }

    // "Contabilizar ahora" (con subcuentas) y "Dividir el importe" (sin ellas) acaban en el mismo
    // reparto: las partes con subcuenta se contabilizan juntas y las demás quedan como movimientos
    // pendientes de identificar. El botón que se desactiva mientras tanto es el último del panel.
    private void ContabilizarPorSubcuentas(MovimientoFila fila, List<(TextBox Importe, TextBox Asunto, LookupBox SubCuenta)> partes, decimal importeTotal)
        => DividirEnPartes(fila, partes, importeTotal);

    private void DividirEnPartes(MovimientoFila fila, List<(TextBox Importe, TextBox Asunto, LookupBox SubCuenta)> partes, decimal importeTotal)
    {
        var reparto = new DividirContexto
        {
            partes = partes,
            boton = _panelAccion.Children.OfType<Button>().Last(),
            importeTotal = importeTotal,
            ventana = this,
            esClientePorDefecto = fila.Mov.Importe >= 0,
            fila = fila
        };
        reparto.DividirClick(this, new RoutedEventArgs());
    }

    private static decimal ParsearImporteDividir(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return 0m;
        var limpio = texto.Trim();
        // Prueba primero la convención de la cultura actual y, si no,
        // la invariante -- así funciona con "." y con "," dentro de este
        // mismo diálogo.
        if (decimal.TryParse(limpio, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
                                       System.Globalization.CultureInfo.CurrentCulture, out var actual))
            return actual;
        if (decimal.TryParse(limpio, System.Globalization.NumberStyles.Any,
                                       System.Globalization.CultureInfo.InvariantCulture, out var invariante))
            return invariante;
        if (decimal.TryParse(limpio, System.Globalization.NumberStyles.Any,
                                       System.Globalization.CultureInfo.CurrentCulture, out var conMiles))
            return conMiles;
        // Último intento: la coma se cambia por punto y se reintenta con la
        // cultura invariante.
        return decimal.TryParse(limpio.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                                      System.Globalization.CultureInfo.InvariantCulture, out var sustituido)
            ? sustituido
            : 0m;
    }

    private void AsignarCentroCosteRapido()
    {
        if (_seleccionada is null)
        {
            Status(LanguageService.T("Bancos.Conciliacion.SeleccionaMovimientoCentro",
                "Selecciona primero un movimiento."), isError: true);
            return;
        }
        if (string.IsNullOrWhiteSpace(_lookupCentroCosteRapido.Code))
        {
            Status(LanguageService.T("Bancos.Conciliacion.FaltaCentroCoste",
                "Indica el centro de coste."), isError: true);
            return;
        }

        // The grid selection and _seleccionada are logged side by side because they can differ;
        // the cost centre always goes to _seleccionada.
        var filaDataGrid = _grid.SelectedItem as MovimientoFila;
        TrazaConciliacion($"AsignarCentroCosteRapido: _seleccionada=\"{_seleccionada.Concepto}\" " +
                  $"(Cod={_seleccionada.Mov.CodMovimiento}) _grid.SelectedItem=\"{filaDataGrid?.Concepto ?? "(null)"}\" " +
                  $"(Cod={(filaDataGrid is null ? "-" : filaDataGrid.Mov.CodMovimiento.ToString())}) " +
                  $"centroCoste={_lookupCentroCosteRapido.Code}");

        try
        {
            // Se guarda en el movimiento y se aplica a los apuntes de
            // cuenta de gasto/ingreso (6/7) de su asiento, si los tiene.
            var asignado = _repository.AsignarCentroCoste(_seleccionada.Mov, _lookupCentroCosteRapido.Code);

            // Movements are reloaded after the assignment so the grid shows the cost centre and
            // any change to the journal entry.
            CargarMovimientos();
            // A false result means the cost centre was saved on the movement only, with no expense
            // or income line to apply it to.
            Status(asignado
                ? LanguageService.T("Bancos.Conciliacion.CentroCosteAsignado", "Centro de coste asignado.")
                : LanguageService.T("Bancos.Conciliacion.CentroCosteSinCuentaAplicable", "Este movimiento no tiene ningún apunte de cuenta de gasto/ingreso (6/7) -- el Centro de coste queda guardado en el movimiento, pero no se ha aplicado a ningún apunte contable."));
        }
        catch (Exception ex)
        {
            Status(ex.Message, isError: true);
        }
    }

    private void AbrirImportar()
    {
        var ventana = new ImportarExtractoWindow();
        ventana.Closed += (_, _) => CargarMovimientos();
        ventana.Show();
    }

    private void Status(string message, bool isError = false)
    {
        _status.Text = message;
        _status.Foreground = isError ? Brushes.DarkRed : Brushes.DarkBlue;
        // Any new status message hides the journal-entry button; AvisarAsientoGenerado shows it
        // again after its own call to Status.
        _botonVerUltimoAsiento.IsVisible = false;
    }

    private void AvisarAsientoGenerado(int codMovimiento, string mensajeBase)
    {
        // The movement is looked up in _todas, so this must run after the reload that brings in
        // the new journal entry; otherwise only the plain message is shown.
        var fila = _todas.FirstOrDefault(f => f.Mov.CodMovimiento == codMovimiento);
        if (fila?.Mov.Asiento is int numeroAsiento && fila.Mov.FechaAsiento is DateTime fechaAsiento)
        {
            // A blank section is shown and passed on as "0".
            var seccion = string.IsNullOrWhiteSpace(fila.Mov.SeccionAsiento) ? "0" : fila.Mov.SeccionAsiento;
            Status(mensajeBase + " " + string.Format(
                LanguageService.T("Bancos.Conciliacion.AsientoGeneradoDetalle", "Asiento nº {0} (sección {1}, fecha {2:dd/MM/yyyy})."),
                numeroAsiento, seccion, fechaAsiento));
            MostrarBotonVerAsiento(numeroAsiento, fechaAsiento, seccion);
            return;
        }
        Status(mensajeBase);
    }

    private void MostrarBotonVerAsiento(int numeroAsiento, DateTime fechaAsiento, string seccion)
    {
        _botonVerUltimoAsiento.IsVisible = true;
        // Se desengancha el manejador anterior para no acumularlos.
        _botonVerUltimoAsiento.Click -= _handlerVerUltimoAsiento;
        // The handler captures this entry's number, date and section, so each call replaces the
        // target of the button.
        _handlerVerUltimoAsiento = (_, _) => new AsientosWindow(fechaAsiento, numeroAsiento, seccion).Show();
        _botonVerUltimoAsiento.Click += _handlerVerUltimoAsiento;
    }

    private void ActualizarBotonVerAsientoParaFilaSeleccionada(MovimientoFila fila)
    {
        if (fila.Mov.Asiento is int numeroAsiento && fila.Mov.FechaAsiento is DateTime fechaAsiento)
        {
            var seccion = string.IsNullOrWhiteSpace(fila.Mov.SeccionAsiento) ? "0" : fila.Mov.SeccionAsiento;
            MostrarBotonVerAsiento(numeroAsiento, fechaAsiento, seccion);
            return;
        }
        // A movement without an entry number or date hides the button, so it never points at the
        // entry of a row selected earlier.
        _botonVerUltimoAsiento.IsVisible = false;
    }
}
