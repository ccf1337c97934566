/*
 * Holds small context objects for the bank reconciliation window; each one captures the controls,
 * the window and the row that one event handler or predicate needs. The split context checks the
 * entered parts and asks the repository to split a bank movement. The apply-to-all context
 * confirms, then runs one action on every marked row and collects the errors. The invoice-search
 * context switches the third-party lookup between clients and suppliers, suggests third parties
 * whose pending receipts match the amount, and fills the receipts grid. Handlers report through
 * the window's Status and refresh through CargarMovimientos, so their fields must be set before
 * they run.
 */
using Avalonia.Controls;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Contabilidad.Views;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Modules.Bancos.Views;

public sealed partial class ConciliacionBancariaWindow : Window
{
    private sealed partial class DividirContexto
    {
        /// <summary>
        /// One entry per part row, read in list order; the SubCuenta lookup is read
        /// null-tolerantly, so a part without it simply gets no subaccount.
        /// </summary>
        public List<(TextBox Importe, TextBox Asunto, LookupBox SubCuenta)> partes = null!;
        public Button boton = null!;
        public decimal importeTotal;
        public ConciliacionBancariaWindow ventana = null!;
        public bool esClientePorDefecto;
        public MovimientoFila fila = null!;
        /// <summary>
        /// Nothing is saved until every part has a positive amount and the parts add up to the
        /// movement. Only then is the repository asked to split it and the movement list reloaded.
        /// </summary>
        internal void DividirClick(object a, global::Avalonia.Interactivity.RoutedEventArgs b)
        {
            TrazaConciliacion($"Dividir: INICIO clic. partes.Count={partes.Count}, IsEnabled(boton)={boton.IsEnabled}, importeTotal={importeTotal:N2}.");
            List<ParteDivisionMovimiento> partesDialogo = [];
            foreach ((var importeBox, var asuntoBox, var subcuentaBox) in partes)
            {
                TrazaConciliacion($"Dividir: leyendo parte -> Importe.Text='{importeBox.Text}', Asunto.Text='{asuntoBox.Text}'.");
                var importeParte = ParsearImporteDividir(importeBox.Text);
                // A zero or negative amount in any row stops the whole split before anything is
                // written, and it shows a status error.
                if (importeParte <= 0m)
                {
                    TrazaConciliacion($"Dividir: SALE -- importe parseado no es válido (texto='{importeBox.Text}' -> importe={importeParte}).");
                    ventana.Status(LanguageService.T("Bancos.Conciliacion.DividirImporteInvalido", "Cada pago necesita un importe mayor que cero."), true);
                    return;
                }
                // The third party is left empty. A blank subject falls back to the movement's
                // concept, and a missing or blank subaccount becomes an empty code.
                partesDialogo.Add(new ParteDivisionMovimiento
                {
                    Importe = importeParte, EsCliente = esClientePorDefecto, CodTercero = "", NombreTercero = "",
                    Asunto = string.IsNullOrWhiteSpace(asuntoBox.Text) ? fila.Mov.Concepto : asuntoBox.Text.Trim(),
                    CodSubcuenta = subcuentaBox?.Code?.Trim() ?? string.Empty
                });
            }
            var sumaPartes = partesDialogo.Sum(x => x.Importe);
            TrazaConciliacion($"Dividir: listaPartes.Count={partesDialogo.Count}, sumaFinal={sumaPartes:N2}, importeTotal={importeTotal:N2}, diferencia={Math.Abs(sumaPartes - importeTotal):N4}.");
            // The tolerance is one cent: with a total of 100.00, parts of 60.00 and 39.995
            // (difference 0.005) pass, but 60.00 and 39.98 (difference 0.02) are rejected.
            if (Math.Abs(sumaPartes - importeTotal) > 0.01m)
            {
                TrazaConciliacion($"Dividir: SALE -- la suma de las partes no coincide con el importe total.");
                ventana.Status(string.Format(LanguageService.T("Bancos.Conciliacion.DividirNoCuadra", "La suma de los pagos ({0:N2}) no coincide con el importe del movimiento ({1:N2}) -- ajusta los importes antes de dividir."), sumaPartes, importeTotal), true);
                return;
            }
            // The button stays disabled while the repository works, to block a second split of the
            // same movement. Every early exit and the catch turn it back on; after success it
            // stays off, since the list is reloaded.
            boton.IsEnabled = false;
            try
            {
                // Si hay algún pago con cuenta contable identificada, la cuenta bancaria es
                // obligatoria -- sin ella no se sabe a qué cuenta corresponde la línea del banco.
                var pagosConCuenta = partesDialogo.Count(x => x.TieneSubcuenta);
                TrazaConciliacion($"Dividir: llamando a DividirMovimiento. CodMovimiento={fila.Mov.CodMovimiento}, Estado actual={fila.Mov.Estado}, MovimientoOrigen={fila.Mov.MovimientoOrigen}, pagosConSubcuenta={pagosConCuenta}.");
                var cuentaBancoDividir = ventana.ObtenerCuentaTrabajo();
                // With zero parts carrying a subaccount, a missing bank account is accepted and
                // null is passed on.
                if (pagosConCuenta > 0 && cuentaBancoDividir is null)
                {
                    TrazaConciliacion("Dividir: SALE -- hay pagos con subcuenta pero no hay cuenta bancaria seleccionada.");
                    boton.IsEnabled = true;
                    ventana.Status(LanguageService.T("Bancos.Conciliacion.SeleccionaCuentaBanco", "Selecciona primero la cuenta bancaria, arriba."), true);
                    return;
                }
                // A blank quick cost-centre lookup is sent as null rather than an empty code; the
                // returned entry code is only used in the success message.
                var codAsiento = ventana._repository.DividirMovimiento(fila.Mov, partesDialogo, cuentaBancoDividir?.CodCuentaBanco,
                    string.IsNullOrWhiteSpace(ventana._lookupCentroCosteRapido.Code) ? null : ventana._lookupCentroCosteRapido.Code);
                TrazaConciliacion($"Dividir: DividirMovimiento OK (asiento={codAsiento}). Llamando a CargarMovimientos().");
                ventana.CargarMovimientos();
                TrazaConciliacion("Dividir: CargarMovimientos() OK. FIN sin errores.");
                // Parts without a subaccount are the ones still to identify: with 3 parts and 2
                // subaccounts the message reports 2 posted in the entry and 1 pending.
                var pagosPendientesIdentificar = partesDialogo.Count - pagosConCuenta;
                ventana.Status(pagosConCuenta == 0
                    ? string.Format(LanguageService.T("Bancos.Conciliacion.DividirOk", "Movimiento dividido en {0} pagos."), partesDialogo.Count)
                    : string.Format(LanguageService.T("Bancos.Conciliacion.DividirOkConSubcuenta", "{0} pagos contabilizados en el asiento {1}; {2} quedan pendientes de identificar."), pagosConCuenta, codAsiento, pagosPendientesIdentificar), false);
            }
            catch (Exception exDividir)
            {
                // Any failure from the split or the reload re-enables the button and shows the
                // exception message as an error.
                TrazaConciliacion($"Dividir: EXCEPCIÓN al dividir: {exDividir.GetType().Name}: {exDividir.Message}"); boton.IsEnabled = true;
                ventana.Status(exDividir.Message, true);
            }
        }
    }
    /// <summary>
    /// Captures what one automatic reconciliation run needs; antesPendientes holds the codes of the
    /// movements that were pending before the run.
    /// </summary>
    private sealed class ConciliarAutomaticoContexto
    {
        public ConciliacionBancariaWindow ventana;
        public CuentaBancoPropia cuenta;
        public DateTime? desde;
        public DateTime? hasta;
        public HashSet<int> antesPendientes;
        /// <summary>
        /// The account's bank code is passed as both the first and the fourth argument; the result
        /// is the count the repository returns.
        /// </summary>
        internal int Conciliar() => ventana._repository.ConciliarAutomatico(cuenta.CodCuentaBanco, desde, hasta, cuenta.CodCuentaBanco);
        /// <summary>
        /// Tests a row by its movement code, so it still matches rows rebuilt by a reload.
        /// </summary>
        internal bool EstabaPendiente(MovimientoFila f) => antesPendientes.Contains(f.Mov.CodMovimiento);
    }
    /// <summary>
    /// Each click opens a new, non-modal entry window on the entry given by date, number and
    /// section.
    /// </summary>
    private sealed class AbrirAsientoContexto
    {
        public DateTime fechaAsiento;
        public int numeroAsiento;
        public string seccion;
        internal void AbrirAsiento(object a, global::Avalonia.Interactivity.RoutedEventArgs b)
        {
            new AsientosWindow(fechaAsiento, numeroAsiento, seccion).Show();
        }
    }
    /// <summary>
    /// Matches by reference, so an equal account loaded as a different object does not match.
    /// </summary>
    private sealed class MismaCuentaContexto
    {
        public CuentaBancoPropia cuenta;
        internal bool EsMismaCuenta(CuentaBancoPropia c) => ReferenceEquals(c, cuenta);
    }
    private sealed class CodigoPrevioContexto
    {
        public string codigoPrevio;
        /// <summary>
        /// Compares codes with ordinal string equality; a null code matches only a null previous
        /// code.
        /// </summary>
        internal bool TieneCodigoPrevio(CuentaBancoPropia c) => c.CodCuentaBanco == codigoPrevio;
    }
    private sealed class AplicarATodosContexto
    {
        public Func<bool> validar;
        public List<MovimientoFila> marcados;
        public ConciliacionBancariaWindow ventana;
        public string tituloConfirmacion;
        public string mensajeConfirmacionPlantilla;
        public Action<MovimientoFila> ejecutarSobre;
        public string mensajeOkPlantilla;
        /// <summary>
        /// Runs only if validar passes and the user confirms with the marked count. It then applies
        /// the action to each marked row, reloads, and reports how many succeeded.
        /// </summary>
        internal async void AplicarClick(object a, global::Avalonia.Interactivity.RoutedEventArgs b)
        {
            if (!validar()) return;
            TrazaConciliacion($"AgregarBotonAplicarATodos.Click: marcados=[{string.Join(", ", marcados.Select(m => $"\"{m.Concepto}\"(Cod={m.Mov.CodMovimiento})"))}]");
            if (!await DialogService.PreguntarSiNoAsync(ventana, tituloConfirmacion,
                string.Format(mensajeConfirmacionPlantilla, marcados.Count),
                LanguageService.T("Bancos.Conciliacion.AplicarATodosConfirmar", "Aplicar a todos"),
                LanguageService.T("Common.Cancel", "Cancelar")))
                return;
            var aplicados = 0;
            var errores = new List<string>();
            foreach (var m in marcados)
            {
                // A failing row is recorded with its date and concept and does not stop the rest;
                // aplicados counts only the rows that succeeded.
                try { ejecutarSobre(m); aplicados++; }
                catch (Exception ex) { errores.Add($"{m.Fecha:dd/MM/yyyy} \"{m.Concepto}\": {ex.Message}"); }
            }
            // The reload happens even when some rows failed, so rows already applied show their
            // new state.
            ventana.CargarMovimientos();
            // The template gets successes then total: with 5 marked and 1 failure it reports 4 of
            // 5, appends the error list and flags the status as an error.
            var msg = string.Format(mensajeOkPlantilla, aplicados, marcados.Count);
            if (errores.Count > 0)
                msg += $" {LanguageService.T("Bancos.Conciliacion.AplicarATodosErrores", "Errores")}: {string.Join(" | ", errores)}";
            ventana.Status(msg, errores.Count > 0);
        }
    }
    private sealed class ConciliarPropuestaContexto
    {
        public ConciliacionBancariaWindow ventana;
        public MovimientoFila fila;
        internal void ConciliarClick(object a, global::Avalonia.Interactivity.RoutedEventArgs b)
        {
            ventana.EjecutarConciliarConPropuesta(fila);
        }
    }
    private sealed partial class BuscarFacturaContexto
    {
        public RadioButton radioCliente;
        public LookupBox lookupTercero;
        public WrapPanel sugerenciasPanel;
        public TextBlock sugerenciasTexto;
        public ConciliacionBancariaWindow ventana;
        public decimal importeMovimiento;
        public DataGrid gridRecibos;
        public MovimientoFila fila;
        internal void ConfigurarLookupTercero()
        {
            // Points the same lookup at either the client table or the supplier table, each with
            // its own key and name fields.
            if (radioCliente.IsChecked == true) { lookupTercero.TableName = "Clientes"; lookupTercero.KeyField = "CodCliente"; lookupTercero.DescriptionField = "Nombre"; }
            else { lookupTercero.TableName = "Proveedores"; lookupTercero.KeyField = "CodProveedor"; lookupTercero.DescriptionField = "NombreFiscal"; }
        }
        internal void ActualizarSugerenciasTercero()
        {
            sugerenciasPanel.Children.Clear();
            sugerenciasTexto.IsVisible = false;
            // A matching reconciliation rule already proposes a result, so the panel stays cleared
            // and hidden.
            if (ventana._propuestaActual?.Tipo == SolvaDor.Modules.Bancos.Models.TipoPropuesta.ReglaCoincidente)
            {
                TrazaConciliacion($"ConstruirPanelBuscarFactura.ActualizarSugerenciasTercero: se omiten sugerencias por importe -- ya hay una regla de conciliación coincidente (CodRegla={ventana._propuestaActual.CodRegla}) para este movimiento.");
                return;
            }
            try
            {
                var esClienteBusqueda = radioCliente.IsChecked == true;
                // Pending receipts of the chosen side are kept only if their amount is within one
                // cent of the movement's.
                var candidatos = ventana._reciboRepository.Buscar(esClienteBusqueda,
                        new SolvaDor.Modules.Cartera.Models.EfectosFiltro { EstadoCobroPago = 0, EstadoImpresion = 2 })
                    .Where(r => Math.Abs(r.Importe - importeMovimiento) < 0.01m)
                    .ToList();
                // One suggestion per third party, named after its first matching receipt and
                // sorted by name in the current culture, ignoring case.
                var terceros = candidatos
                    .GroupBy(r => r.CodTercero)
                    .Select(g => (Codigo: g.Key, Nombre: g.First().NombreF))
                    .OrderBy(t => t.Nombre, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                // Suggestions appear only for 1 to 4 third parties; none, or 5 or more, leave the
                // text hidden and the panel empty.
                if (terceros.Count == 0 || terceros.Count >= 5) return;
                sugerenciasTexto.IsVisible = true;
                sugerenciasTexto.Text = string.Format(LanguageService.T("Bancos.Conciliacion.SugerenciasImporteAyuda", "Este importe ({0:N2}) coincide con recibos pendientes de {1} tercero(s) -- elige uno para buscar sus recibos directamente:"), importeMovimiento, terceros.Count);
                foreach (var (codigo, nombre) in terceros)
                {
                    var boton = new Button { Content = nombre };
                    Colorear(boton, ColorTeal);
                    // Picking a suggestion fills the lookup with that third party and runs the
                    // receipt search right away.
                    boton.Click += (_, _) =>
                    {
                        lookupTercero.Code = codigo;
                        BuscarRecibos();
                    };
                    sugerenciasPanel.Children.Add(boton);
                }
            }
            catch (Exception ex)
            {
                // A failure here is only traced; the suggestion area stays as cleared above.
                TrazaConciliacion($"ConstruirPanelBuscarFactura.ActualizarSugerenciasTercero: error calculando sugerencias -- {ex.Message}");
            }
        }
        /// <summary>
        /// Uses the same one-cent tolerance as the suggestion filter.
        /// </summary>
        internal bool CoincideImporte(SolvaDor.Modules.Cartera.Models.ReciboDocumento r) => Math.Abs(r.Importe - importeMovimiento) < 0.01m;
        /// <summary>
        /// Both radio handlers do the same thing: reconfigure the lookup for the selected side,
        /// then recompute the suggestions.
        /// </summary>
        internal void RadioClienteClick(object a, global::Avalonia.Interactivity.RoutedEventArgs b)
        {
            ConfigurarLookupTercero();
            ActualizarSugerenciasTercero();
        }
        internal void RadioProveedorClick(object a, global::Avalonia.Interactivity.RoutedEventArgs b)
        {
            ConfigurarLookupTercero();
            ActualizarSugerenciasTercero();
        }
        /// <summary>
        /// Lists the chosen third party's receipts with the same pending filter. The closest
        /// amounts come first, and ties are ordered by the receipt's own amount.
        /// </summary>
        internal void BuscarRecibos()
        {
            try
            {
                var esCliente = radioCliente.IsChecked == true;
                var filtro = new SolvaDor.Modules.Cartera.Models.EfectosFiltro
                {
                    CodTercero = lookupTercero.Code,
                    EstadoCobroPago = 0,
                    EstadoImpresion = 2
                };
                var recibos = ventana._reciboRepository.Buscar(esCliente, filtro)
                    .Select(r => new ReciboFilaCandidata(r, importeMovimiento))
                    .OrderBy(c => c.DiferenciaImporte).ThenBy(c => c.Recibo.Importe).ToList();
                gridRecibos.ItemsSource = recibos;
            }
            catch (Exception ex) { ventana.Status(ex.Message, true); }
        }
        internal ReciboFilaCandidata CrearCandidata(SolvaDor.Modules.Cartera.Models.ReciboDocumento r) => new ReciboFilaCandidata(r, importeMovimiento);
        internal void BuscarClick(object a, global::Avalonia.Interactivity.RoutedEventArgs b)
        {
            BuscarRecibos();
        }
    }
}
