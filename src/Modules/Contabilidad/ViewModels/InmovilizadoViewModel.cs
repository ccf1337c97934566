/*
 * Manages the fixed-asset record screen on top of RegistroViewModelBase. It copies a selected
 * ActivoInmovilizado into bindable fields and rebuilds a record from them on save. Saving takes
 * two steps. First, ConfirmarAntesDeGuardarAsync compares the snapshot in _antes with the edited
 * fields, decides whether the purchase entry must be generated or redone, asks the user, and
 * stores the answer in _queHacerConElAsiento. Then AceptarEdicion saves and calls
 * HacerElAsientoDeCompraSiToca, which consumes that answer. The payment, disposal and delete
 * commands act on the saved snapshot or on a fresh read from the repository. Failures reach the
 * user through a blocking notice window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Contabilidad.Views;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Contabilidad.ViewModels
{
    public partial class InmovilizadoViewModel : RegistroViewModelBase<ActivoInmovilizado>
    {
        /// <summary>
        /// A single repository instance, created here, serves every read and write in this class.
        /// </summary>
        private readonly AccessInmovilizadoRepository _repository = new AccessInmovilizadoRepository();
        /// <summary>
        /// Set to true by NuevoRegistro and to false by MostrarRegistro; LimpiarPantalla leaves it
        /// unchanged. It decides whether saving inserts, whether a purchase entry is generated
        /// rather than redone, and whether payment is refused.
        /// </summary>
        private bool _esNuevo;
        /// <summary>
        /// Holds the inventory code of the record as it was loaded. It is passed on save so a
        /// stored record can be found even if its code was edited. When it is empty, no stored
        /// record is shown, so disposal, undo disposal and delete do nothing or warn.
        /// </summary>
        private string _codigoOriginal = "";

        /// <summary>
        /// Clone taken in MostrarRegistro and set to null by LimpiarPantalla. It is the "before"
        /// side of the redo check and the source of the disposal data, entry numbers and payment
        /// state that the screen fields do not carry.
        /// </summary>
        private ActivoInmovilizado? _antes;
        /// <summary>
        /// Written only by ConfirmarAntesDeGuardarAsync and read once by
        /// HacerElAsientoDeCompraSiToca. Both methods reset it to Nada, so an answer never carries
        /// over to a later save.
        /// </summary>
        private QueHacerConElAsiento _queHacerConElAsiento = QueHacerConElAsiento.Nada;

        public InmovilizadoViewModel()
        {
            // The list is loaded here so the grid has records before any user action.
            RefrescarRegistros();
        }

        /// <summary>
        /// This value has no field of its own; OnAvisoDelPlazoChanged raises its change
        /// notification whenever the warning text changes.
        /// </summary>
        public bool MostrarAvisoDelPlazo => !string.IsNullOrWhiteSpace(AvisoDelPlazo);

        /// <summary>
        /// Each [ObservableProperty] field produces a public property with a capitalised name that
        /// raises change notifications. Some of them trigger the On...Changed partial methods
        /// further down.
        /// </summary>
        [ObservableProperty] private string codInventario = "";
        /// <summary>
        /// "0" is also the value LaFichaDeLaPantalla uses when the section is left blank.
        /// </summary>
        [ObservableProperty] private string seccion = "0";
        [ObservableProperty] private string documento = "";
        [ObservableProperty] private string proveedor = "";
        [ObservableProperty] private string nombreProveedor = "";
        [ObservableProperty] private string numFactura = "";
        [ObservableProperty] private DateTime? fechaCompra = DateTime.Today;
        [ObservableProperty] private decimal impCompra;
        [ObservableProperty] private string concepto = "";
        [ObservableProperty] private DateTime? fechaInicio = DateTime.Today;
        [ObservableProperty] private string codGrupo = "";
        [ObservableProperty] private string tituloGrupo = "";
        [ObservableProperty] private int meses;
        /// <summary>
        /// LaFichaDeLaPantalla overwrites this from FechaInicio plus Meses whenever both are set,
        /// so a value typed here does not survive a save.
        /// </summary>
        [ObservableProperty] private DateTime? fechaFin;
        [ObservableProperty] private DateTime? fechaUltima;
        [ObservableProperty] private decimal impAmortizado;
        [ObservableProperty] private string subInmovilizado = "";
        [ObservableProperty] private string tituloSubInmovilizado = "";
        [ObservableProperty] private string subDotacion = "";
        [ObservableProperty] private string tituloSubDotacion = "";
        [ObservableProperty] private string subAmortizacion = "";
        [ObservableProperty] private string tituloSubAmortizacion = "";
        /// <summary>
        /// These disposal fields are only displayed. LaFichaDeLaPantalla takes the disposal data
        /// from _antes, so editing them here does not change what gets saved.
        /// </summary>
        [ObservableProperty] private DateTime? fechaBaja;
        [ObservableProperty] private string causaBaja = "";
        [ObservableProperty] private decimal impBaja;
        [ObservableProperty] private string codAlmacen = "";
        [ObservableProperty] private string ubicacion = "";
        [ObservableProperty] private string direccionUbicacion = "";
        [ObservableProperty] private bool estaDeBaja;
        /// <summary>
        /// Status line showing the latest purchase entry, payment, undone payment, deletion or
        /// disposal result. HacerLaBaja sets it to empty when the disposal entry fails.
        /// </summary>
        [ObservableProperty] private string ultimoAsientoGenerado = "";

        /// <summary>
        /// Aviso cuando los meses puestos no cuadran con el porcentaje de amortización del grupo.
        /// </summary>
        [ObservableProperty] private string avisoDelPlazo = "";

        /// <summary>
        /// Nombre del proveedor con el que se hará el asiento de compra después de guardar la ficha.
        /// </summary>
        private string _nombreDelProveedorParaElAsiento = "";

        /// <summary>El asiento de compra del activo, tal como se apunta al lado del proveedor en la ficha.</summary>
        [ObservableProperty] private string asientoDeCompra = "";

        /// <summary>En qué estado está el pago del activo (se apunta al lado del proveedor en la ficha).</summary>
        [ObservableProperty] private string estadoDelPago = "";

        /// <summary>Texto del botón de registrar pago: si ya está pagado, el de <em>deshacer</em> el pago.</summary>
        [ObservableProperty] private string textoDelBotonDelPago = BotonRegistrar;

        /// <summary>
        /// LanguageService is called each time the property is read, so the label reflects the
        /// language active at that moment.
        /// </summary>
        private static string BotonRegistrar => LanguageService.T("Inmovilizado.Pago.Boton", "Registrar pago");
        private static string BotonDeshacer => LanguageService.T("Inmovilizado.Pago.BotonDeshacer", "Deshacer el pago");

        /// <summary>
        /// Grid selection. Setting it calls SeleccionarRegistro through
        /// OnRegistroSeleccionadoEnGridChanged.
        /// </summary>
        [ObservableProperty] private ActivoInmovilizado? registroSeleccionadoEnGrid;

        /// <summary>
        /// Always returns true, so it never blocks the save. It only decides what should happen to
        /// the purchase entry, warns when that cannot be done, and asks for confirmation.
        /// </summary>
        protected override async Task<bool> ConfirmarAntesDeGuardarAsync()
        {
            // Reset first, so an early return or an exception below leaves no pending entry action
            // behind.
            _queHacerConElAsiento = QueHacerConElAsiento.Nada;

            try
            {
                var ficha = LaFichaDeLaPantalla();
                // When the snapshot says the asset comes from a supplier invoice, the choice is
                // always Nada, whatever was edited.
                bool vieneDeUnaFactura = _antes?.VieneDeUnaFactura == true;
                // How the choice is made. A new record with ImpCompra 1500 gives Generarlo; a new
                // record with 0 gives Nada. An existing record with a purchase entry gives
                // Rehacerlo only if HayQueRehacerlo finds the old and new purchases differ; one
                // without an entry gives Nada. Both sides get the same "523" account, so only the
                // record fields are compared.
                QueHacerConElAsiento que = vieneDeUnaFactura
                    ? QueHacerConElAsiento.Nada
                    : _esNuevo
                        ? (ficha.ImpCompra > 0m ? QueHacerConElAsiento.Generarlo : QueHacerConElAsiento.Nada)
                        : (_antes?.TieneAsientoDeCompra == true && ReglasCompraDeInmovilizado.HayQueRehacerlo(LaCompra(_antes, "523"), LaCompra(ficha, "523"))
                            ? QueHacerConElAsiento.Rehacerlo
                            : QueHacerConElAsiento.Nada);

                // With nothing to do, there is no provider lookup and no question to the user.
                if (que == QueHacerConElAsiento.Nada)
                {
                    return true;
                }

                // The name on screen takes priority; the repository is asked for the name of the
                // provider code only when the screen field is blank.
                string proveedorContable = (NombreProveedor ?? "").Trim();
                if (proveedorContable.Length == 0)
                {
                    proveedorContable = _repository.NombreDelProveedor(ficha.Proveedor);
                }
                // Kept in a field because AceptarEdicion uses it after this method has returned,
                // when it actually builds the entry.
                _nombreDelProveedorParaElAsiento = proveedorContable;

                // Missing data is reported, but the save still goes ahead without the entry.
                var falta = ReglasCompraDeInmovilizado.LoQueFalta(LaCompra(ficha, "523"));
                // A provider code with no name found adds one more missing item. A blank provider
                // code does not add this item here.
                if (proveedorContable.Length == 0 && ficha.Proveedor.Trim().Length > 0)
                    falta = falta.Append("el nombre del proveedor").ToList();

                if (falta.Count > 0)
                {
                    // The redo message uses _antes!, which holds because Rehacerlo is only chosen
                    // when _antes exists and has a purchase entry.
                    Avisar(que == QueHacerConElAsiento.Generarlo
                        ? $"La ficha se guarda, pero NO se puede hacer su asiento de compra: falta {string.Join(", ", falta)}."
                        : $"La ficha se guarda, pero su asiento de compra (nº {_antes!.AsientoCompra}) NO se puede rehacer: falta {string.Join(", ", falta)}. Se queda como estaba: repásalo.");
                    return true;
                }

                // The company may not yet have the storage needed for the entry. The record is
                // still saved, and the user is told to update and save again.
                if (!_repository.TieneSitioParaElAsientoDeCompra())
                {
                    Avisar("La ficha se guarda, pero esta empresa todavía no tiene dónde apuntar el asiento de compra: pasa «Actualizar» (Permisos > Empresas) y vuelve a guardarla para generarlo.");
                    return true;
                }

                // Returns the provider account for the credit line and whether a new subaccount
                // will be created for it. The confirmation text mentions that flag.
                var (proveedores, creaSubcuenta) = _repository.La523QueToca(proveedorContable);
                // Two decimals in the current culture; for example, 1234.5 shows as "1.234,50 €"
                // under a Spanish culture.
                string importe = ficha.ImpCompra.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " €";
                string mensaje =
                    $"Fecha: {ficha.FechaCompra:d}\n" +
                    $"Debe:  {ficha.SubInmovilizado}   {importe}\n" +
                    $"Haber: {proveedores} {proveedorContable}{(creaSubcuenta ? "  (subcuenta NUEVA: se creará)" : "")}   {importe}\n" +
                    "Concepto: " + ReglasCompraDeInmovilizado.ElConcepto(ficha.NumFactura, proveedorContable, ficha.Concepto) +
                    (que == QueHacerConElAsiento.Generarlo
                        ? "\n\nSi ya lo habías hecho a mano, contesta que no."
                        : $"\n\nSe rehará el asiento nº {_antes!.AsientoCompra} con estos datos (mismo número).");

                // Without an active window there is no one to ask, so the save goes on with no
                // entry.
                var ventana = SolvaDor.Shared.Services.DialogService.VentanaActiva();
                if (ventana is null)
                {
                    return true;
                }

                // Only a Yes stores the choice. No, or closing the dialog, leaves Nada, so saving
                // writes the record alone.
                if (await SolvaDor.Shared.Services.DialogService.PreguntarSiNoAsync(
                        ventana,
                        que == QueHacerConElAsiento.Generarlo ? "¿Generar asiento de compra?" : "¿Rehacer el asiento de compra?",
                        mensaje,
                        que == QueHacerConElAsiento.Generarlo ? "Sí, generarlo" : "Sí, rehacerlo",
                        "No"))
                {
                    _queHacerConElAsiento = que;
                }
            }
            catch (Exception ex)
            {
                // Any failure while preparing, including repository lookups, becomes a notice. The
                // method still returns true, so the record is saved without the entry.
                Avisar("La ficha se guarda, pero no se ha podido preparar el asiento de compra: " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Runs after the record is written. It reads and clears the pending choice before acting,
        /// so each confirmation produces at most one attempt, even if that attempt throws.
        /// </summary>
        private void HacerElAsientoDeCompraSiToca(ActivoInmovilizado guardada)
        {
            var que = _queHacerConElAsiento;
            _queHacerConElAsiento = QueHacerConElAsiento.Nada;

            if (que == QueHacerConElAsiento.Nada) return;

            try
            {
                // Generarlo creates a new entry. Rehacerlo rebuilds the one referenced by _antes,
                // which the confirmation text says keeps the same number. Both return the number
                // shown in the status line.
                int n = que == QueHacerConElAsiento.Generarlo
                    ? _repository.GenerarAsientoDeCompra(guardada, _nombreDelProveedorParaElAsiento)
                    : _repository.RehacerAsientoDeCompra(_antes!, guardada, _nombreDelProveedorParaElAsiento);

                UltimoAsientoGenerado = $"Asiento de compra nº {n} {(que == QueHacerConElAsiento.Generarlo ? "generado" : "rehecho")}.";
            }
            catch (Exception ex)
            {
                // A failed entry is only reported; the record already saved stays as it is.
                Avisar(ex.Message);
            }
        }

        /// <summary>La compra del activo en la forma que entiende <see cref="ReglasCompraDeInmovilizado"/>.</summary>
        private static CompraDeInmovilizado LaCompra(ActivoInmovilizado a, string cuenta523) => new()
        {
            CuentaDelBien = a.SubInmovilizado,
            CuentaDelProveedor = cuenta523,
            CodProveedor = a.Proveedor,
            NumFactura = a.NumFactura,
            Descripcion = a.Concepto,
            FechaCompra = a.FechaCompra,
            Importe = a.ImpCompra,
            Seccion = a.Seccion,
        };

        /// <summary>Cómo se le cuenta el asiento de compra a quien mira la ficha.</summary>
        private static string ComoSeDiceElAsiento(ActivoInmovilizado a)
        {
            // Checked in order: supplier-invoice origin first, then the record's own purchase
            // entry, then "none". A record linked to an invoice is therefore described by the
            // invoice even if it also holds an entry number.
            return a.VieneDeUnaFactura
                ? "Asiento de compra: el de la factura de proveedor " + a.NOrdenFactura
                : a.TieneAsientoDeCompra
                    ? $"Asiento de compra: nº {a.AsientoCompra} del {a.FechaAsientoCompra:d}"
                    : "Sin asiento de compra";
        }

        /// <summary>Y el estado del pago.</summary>
        private static string ComoSeDiceElPago(ActivoInmovilizado a)
        {
            // Same order as the purchase text. An invoice-linked record is described as paid
            // through its invoice receipts, regardless of TienePago.
            return a.VieneDeUnaFactura
                ? "Viene de la factura de proveedor " + a.NOrdenFactura + ": se paga por cartera (contra su 523)"
                : a.TienePago
                    ? $"Pagada: asiento nº {a.AsientoPago} del {a.FechaAsientoPago:d}"
                    : "Sin pagar desde la ficha";
        }

        /// <summary>
        /// Paga el activo si no lo está, o pregunta si se quiere deshacer el pago si ya lo está. El asiento
        /// es la 572 (o la que elija el contable) contra la misma 523 del asiento de compra.
        /// </summary>
        [RelayCommand]
        private async Task RegistrarPago()
        {
            try
            {
                // Payment acts on the stored snapshot, so it refuses while editing, on a new
                // record, or when no record is loaded.
                if (IsEnEdicion || _esNuevo || _antes is null)
                {
                    Avisar("Guarda primero la ficha: el pago se apunta en ella.");
                    return;
                }

                // The snapshot is used rather than the screen fields; outside edit mode, the two
                // show the same loaded record.
                var ficha = _antes;

                // Un activo que viene de una factura de proveedor se paga junto con la factura y sus recibos,
                // no por separado: pagarlo aquí además daría el mismo pago dos veces.
                if (ficha.VieneDeUnaFactura && !ficha.TienePago)
                {
                    // The command stops here; only the invoice's own payment flow handles such
                    // assets. A record already paid still reaches the undo branch below.
                    Avisar($"Esta ficha viene de la factura de proveedor {ficha.NOrdenFactura}, que tiene sus recibos en cartera: págala desde ahí (Proveedores > Documentos > Facturas > «Contabilizar pago»). Se pagará contra la 523.");
                    return;
                }

                var ventana = SolvaDor.Shared.Services.DialogService.VentanaActiva();
                // With no active window, the command quietly does nothing.
                if (ventana is null) return;

                // The same command toggles: a paid record is offered an undo instead, and
                // TextoDelBotonDelPago shows which action the button will take.
                if (ficha.TienePago)
                {
                    var deshacer = await SolvaDor.Shared.Services.DialogService.PreguntarSiNoAsync(
                        ventana,
                        "¿Deshacer el pago?",
                        $"Esta ficha ya está pagada con el asiento nº {ficha.AsientoPago} del {ficha.FechaAsientoPago:d}.\n\nDeshacerlo borra ese asiento.",
                        "Sí, deshacerlo", "No");
                    if (!deshacer) return;

                    // After the undo, ficha still holds the old AsientoPago, which is why the
                    // status line can still name the deleted entry number.
                    _repository.DeshacerPago(ficha);
                    UltimoAsientoGenerado = $"Pago deshecho: borrado el asiento nº {ficha.AsientoPago}.";
                    RefrescarRegistros();
                    return;
                }

                // Checks whether the company has storage for the payment in the record; if not,
                // nothing is written.
                if (!_repository.TieneSitioParaElPago())
                {
                    Avisar("Esta empresa todavía no tiene dónde apuntar el pago en la ficha: pasa «Actualizar» (Permisos > Empresas).");
                    return;
                }

                // The name is resolved the same way as in ConfirmarAntesDeGuardarAsync: screen
                // text first, repository lookup when it is blank.
                string proveedorContable = (NombreProveedor ?? "").Trim();
                if (proveedorContable.Length == 0)
                {
                    proveedorContable = _repository.NombreDelProveedor(ficha.Proveedor);
                }

                // With a purchase entry, the account comes from that entry through La523DelPago,
                // so payment hits the same provider account. Otherwise it is the one La523QueToca
                // would choose for the name; its new-subaccount flag is ignored here.
                string cuenta523 = ficha.TieneAsientoDeCompra
                    ? _repository.La523DelPago(ficha, proveedorContable)
                    : _repository.La523QueToca(proveedorContable).Item1;

                // Lists subaccounts whose code starts with "572". Only when exactly one matches is
                // it pre-filled; with two or with none, the window starts with a blank bank
                // account.
                var subcuentas = new AccessAsientoRepository().ObtenerSubCuentas()
                    .Where(s => s.CodCuenta.StartsWith("572", StringComparison.Ordinal))
                    .ToList();
                string banco = subcuentas.Count == 1 ? subcuentas[0].CodCuenta : "";

                // The window is pre-filled with the description, provider account and name, the
                // session working date and the purchase amount. The user can change these before
                // confirming.
                var pagina = new PagoInmovilizadoWindow(
                    $"{ficha.CodInventario} — {ficha.Concepto}  (Fra. {ficha.NumFactura})",
                    cuenta523, proveedorContable, SolvaDor.Shared.Services.AppSession.FechaTrabajo,
                    ficha.ImpCompra, banco);
                var pedido = await pagina.ShowDialog<PagoDeInmovilizadoPedido?>(ventana);
                // A cancelled window returns null, and nothing is written.
                if (pedido is null) return;

                // Bank account, date and amount come from the window, so they may differ from the
                // purchase amount and the working date.
                int n = _repository.RegistrarPago(ficha, pedido.CuentaDelBanco, pedido.Fecha, pedido.Importe, proveedorContable);
                UltimoAsientoGenerado = $"Pago registrado: asiento nº {n}.";
                RefrescarRegistros();
            }
            catch (Exception ex)
            {
                Avisar(ex.Message);
            }
        }

        /// <summary>
        /// The notice is opened with Show and not awaited, so the calling code carries on
        /// immediately after it appears.
        /// </summary>
        private static void Avisar(string mensaje) =>
            new SolvaDor.Shared.Views.AvisoBloqueanteWindow(LanguageService.T("Inmovilizado.Titulo.Inmovilizado", "Inmovilizado"), mensaje).Show();

        /// <summary>
        /// Saves first, then runs the purchase-entry step chosen by ConfirmarAntesDeGuardarAsync,
        /// then reloads the list.
        /// </summary>
        protected override void AceptarEdicion()
        {
            var ficha = LaFichaDeLaPantalla();
            // For a stored record the original code is passed along with the new data, so the
            // inventory code itself can be changed.
            _repository.GuardarActivo(ficha, _esNuevo, _esNuevo ? null : _codigoOriginal);

            IsEnEdicion = false;
            // The record built from the screen carries no purchase entry data. The stored number
            // and date are copied back from _antes so the object passed to the entry step matches
            // what is stored.
            ficha.AsientoCompra = _antes?.AsientoCompra;
            ficha.FechaAsientoCompra = _antes?.FechaAsientoCompra;
            HacerElAsientoDeCompraSiToca(ficha);
            RefrescarRegistros();
        }

        private ActivoInmovilizado LaFichaDeLaPantalla()
        {
            // Side effect on the screen: FechaFin becomes the start date plus Meses, so 60 months
            // gives the same day five years later. With no start date or Meses 0, FechaFin keeps
            // its current value.
            if (FechaInicio.HasValue && Meses > 0)
            {
                FechaFin = FechaInicio.Value.AddMonths(Meses);
            }

            // Strings are trimmed and null becomes empty; a blank section becomes "0". Disposal
            // data comes from _antes and is empty or zero when there is no snapshot. Entry and
            // payment fields are not set here.
            return new ActivoInmovilizado
            {
                CodInventario = CodInventario.Trim(),
                Seccion = string.IsNullOrWhiteSpace(Seccion) ? "0" : Seccion.Trim(),
                Documento = Documento?.Trim() ?? "",
                Proveedor = Proveedor?.Trim() ?? "",
                NumFactura = NumFactura?.Trim() ?? "",
                FechaCompra = FechaCompra,
                ImpCompra = ImpCompra,
                Concepto = Concepto?.Trim() ?? "",
                CodGrupo = CodGrupo?.Trim() ?? "",
                FechaInicio = FechaInicio,
                Meses = Meses,
                FechaFin = FechaFin,
                FechaUltima = FechaUltima,
                ImpAmortizado = ImpAmortizado,
                SubInmovilizado = SubInmovilizado?.Trim() ?? "",
                SubDotacion = SubDotacion?.Trim() ?? "",
                SubAmortizacion = SubAmortizacion?.Trim() ?? "",
                CodAlmacen = CodAlmacen?.Trim() ?? "",
                Ubicacion = Ubicacion?.Trim() ?? "",
                FechaBaja = _antes?.FechaBaja,
                CausaBaja = _antes?.CausaBaja ?? "",
                ImpBaja = _antes?.ImpBaja ?? 0m,
            };
        }

        /// <summary>
        /// Se apunta aquí para que, en cuanto el grupo dé el porcentaje y el usuario cambie los meses,
        /// la ficha se avise si la duración que ha puesto ya no corresponde al porcentaje del grupo.
        /// </summary>
        partial void OnCodGrupoChanged(string value)
        {
            // A blank group changes nothing, not even the group title or the warning.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // The group list is read from the repository on every change, and the code is matched
            // ignoring case.
            var grupo = _repository.ObtenerGrupos().FirstOrDefault(
                g => string.Equals(g.Grupo, value, StringComparison.OrdinalIgnoreCase));
            if (grupo is null)
            {
                return;
            }

            TituloGrupo = grupo.Titulo;

            // The group's own month count takes priority. Only when it is 0 or less are months
            // derived from the depreciation percentage.
            int mesesDelGrupo = grupo.Meses > 0
                ? grupo.Meses
                : ReglasAmortizacion.MesesDesdePorcentaje((decimal)grupo.PorcentajeAmortizacion);

            // No machacamos lo que el usuario ya puso para este activo: da igual en qué orden escriba.
            if (Meses <= 0 && mesesDelGrupo > 0)
            {
                // Only fills an empty month count; a count the user already typed is kept and is
                // then checked against the group in the warning below.
                Meses = mesesDelGrupo;
            }

            // Y rellenamos las subcuentas sugeridas del grupo si el origen no trae las suyas, para no dejar
            // huecos que luego el asiento mensual de amortización rechace sin decir por qué.
            if (string.IsNullOrWhiteSpace(SubAmortizacion))
            {
                // Only blank subaccounts are filled from the group; values already present are
                // never replaced.
                SubAmortizacion = grupo.SubCuentaAmortizacion;
            }
            if (string.IsNullOrWhiteSpace(SubDotacion))
            {
                SubDotacion = grupo.SubCuentaDotacion;
            }

            // The check uses Meses after any fill-in above, so a value just taken from the group
            // is the one compared with the percentage.
            AvisoDelPlazo = ReglasAmortizacion.PorcentajeYMesesSeContradicen(
                (decimal)grupo.PorcentajeAmortizacion, Meses, out string porQue)
                ? porQue
                : "";
        }

        /// <summary>
        /// Runs on every change to Meses, including the ones made by OnCodGrupoChanged,
        /// MostrarRegistro and LimpiarPantalla, and recomputes the warning each time.
        /// </summary>
        partial void OnMesesChanged(int value)
        {
            // Sin grupo no hay con qué contrastar los meses todavía.
            if (string.IsNullOrWhiteSpace(CodGrupo))
            {
                // With no group, the warning is cleared rather than left over from an earlier
                // group.
                AvisoDelPlazo = "";
                return;
            }

            var grupo = _repository.ObtenerGrupos().FirstOrDefault(
                g => string.Equals(g.Grupo, CodGrupo, StringComparison.OrdinalIgnoreCase));
            if (grupo is null)
            {
                // An unknown group code also clears the warning.
                AvisoDelPlazo = "";
                return;
            }

            // The same check as in OnCodGrupoChanged, but using the new month value passed to the
            // handler.
            AvisoDelPlazo = ReglasAmortizacion.PorcentajeYMesesSeContradicen(
                (decimal)grupo.PorcentajeAmortizacion, value, out string porQue)
                ? porQue
                : "";
        }

        /// <summary>
        /// Keeps MostrarAvisoDelPlazo in sync, since it is derived from this text.
        /// </summary>
        partial void OnAvisoDelPlazoChanged(string value) =>
            OnPropertyChanged(nameof(MostrarAvisoDelPlazo));

        partial void OnRegistroSeleccionadoEnGridChanged(ActivoInmovilizado? value)
        {
            // Selecting in the grid goes through the base class's selection logic, which may call
            // MostrarRegistro.
            SeleccionarRegistro(value);
        }

        /// <summary>
        /// Order matters here. Setting CodGrupo may fill Meses and the subaccounts from the group,
        /// but the record's own values assigned right after replace them. TituloGrupo keeps the
        /// group title, and if CodGrupo is unchanged no handler runs.
        /// </summary>
        protected override void MostrarRegistro(ActivoInmovilizado registro)
        {
            // Marks the record as stored and remembers its code for later saves, disposals and
            // deletes.
            _codigoOriginal = registro.CodInventario;
            _esNuevo = false;
            CodInventario = registro.CodInventario;
            Seccion = registro.Seccion;
            Documento = registro.Documento;
            Proveedor = registro.Proveedor;
            NumFactura = registro.NumFactura;
            FechaCompra = registro.FechaCompra;
            ImpCompra = registro.ImpCompra;
            Concepto = registro.Concepto;
            FechaInicio = registro.FechaInicio;
            CodGrupo = registro.CodGrupo;
            Meses = registro.Meses;
            FechaFin = registro.FechaFin;
            FechaUltima = registro.FechaUltima;
            ImpAmortizado = registro.ImpAmortizado;
            SubInmovilizado = registro.SubInmovilizado;
            SubDotacion = registro.SubDotacion;
            SubAmortizacion = registro.SubAmortizacion;
            FechaBaja = registro.FechaBaja;
            CausaBaja = registro.CausaBaja;
            ImpBaja = registro.ImpBaja;
            CodAlmacen = registro.CodAlmacen;
            Ubicacion = registro.Ubicacion;
            EstaDeBaja = registro.EstaDeBaja;

            // Copia de lo que hay ahora mismo en la base, para saber después si lo que se ha editado pide
            // generar el asiento de compra o rehacer el que ya había.
            _antes = registro.Clone();

            // The status texts and the payment button label are built from the stored record, not
            // from the editable fields.
            AsientoDeCompra = ComoSeDiceElAsiento(registro);
            EstadoDelPago = ComoSeDiceElPago(registro);
            TextoDelBotonDelPago = registro.TienePago ? BotonDeshacer : BotonRegistrar;
        }

        /// <summary>
        /// Does not reset _esNuevo, UltimoAsientoGenerado or AvisoDelPlazo directly.
        /// </summary>
        protected override void LimpiarPantalla()
        {
            _codigoOriginal = "";
            CodInventario = "";
            Seccion = "0";
            Documento = "";
            Proveedor = "";
            NumFactura = "";
            FechaCompra = DateTime.Today;
            ImpCompra = 0m;
            Concepto = "";
            FechaInicio = DateTime.Today;
            // Clearing CodGrupo before Meses matters: when Meses changes to 0, OnMesesChanged
            // finds no group and clears the warning.
            CodGrupo = "";
            TituloGrupo = "";
            Meses = 0;
            FechaFin = null;
            FechaUltima = null;
            ImpAmortizado = 0m;
            SubInmovilizado = "";
            SubDotacion = "";
            SubAmortizacion = "";
            FechaBaja = null;
            CausaBaja = "";
            ImpBaja = 0m;
            CodAlmacen = "";
            Ubicacion = "";
            EstaDeBaja = false;
            // Without a snapshot, payment and disposal refuse to run until a stored record is
            // loaded.
            _antes = null;
            AsientoDeCompra = "";
            EstadoDelPago = "";
            TextoDelBotonDelPago = BotonRegistrar;
        }

        protected override void NuevoRegistro()
        {
            LimpiarPantalla();
            // The next free code is fetched after clearing, so LimpiarPantalla does not wipe it.
            CodInventario = _repository.ObtenerSiguienteCodInventario();
            _esNuevo = true;
            // Edit mode is turned on last, after all the fields have been reset.
            IsEnEdicion = true;
        }

        /// <summary>
        /// Para darlo de baja se pregunta por los datos de la baja, y con eso también se genera su
        /// asiento: cobro del bien, amortización acumulada y la diferencia en pérdidas o beneficios.
        /// </summary>
        [RelayCommand]
        private async Task DarDeBaja()
        {
            try
            {
                // Disposal needs a stored, unedited record, the same requirement as payment.
                if (IsEnEdicion || string.IsNullOrWhiteSpace(_codigoOriginal) || _antes is null)
                {
                    Avisar(LanguageService.T("Inmovilizado.Baja.GuardaPrimero", "Guarda primero la ficha: la baja se hace sobre el activo guardado."));
                    return;
                }

                var ventana = SolvaDor.Shared.Services.DialogService.VentanaActiva();
                if (ventana is null) return;

                // The window receives the asset data taken from the snapshot, with the session
                // working date as the default date.
                var pagina = new BajaInmovilizadoWindow(
                    $"{_antes.CodInventario} — {_antes.Concepto}", AccessInmovilizadoRepository.DatosDe(_antes), SolvaDor.Shared.Services.AppSession.FechaTrabajo);
                var pedida = await pagina.ShowDialog<BajaDeInmovilizadoPedida?>(ventana);
                if (pedida is null) return;

                // The window only gathers the request; every check and write happens in
                // HacerLaBaja.
                HacerLaBaja(pedida);
            }
            catch (Exception ex)
            {
                Avisar(ex.Message);
            }
        }

        /// <summary>
        /// La parte de <see cref="DarDeBaja"/> que hace las cuentas: ficha, asiento y deshacer la baja si el
        /// asiento no sale.
        ///
        /// Devuelve si se ha generado el asiento (el resultado queda en <see cref="UltimoAsientoGenerado"/>).
        /// </summary>
        public bool HacerLaBaja(BajaDeInmovilizadoPedida pedida)
        {
            // Public and taking the request directly, so it does not depend on the dialog. It
            // works on the stored code, not on the edited screen fields.
            string codigo = _codigoOriginal;

            // Se leen otra vez de la base: la ficha puede haberse amortizado (o no) desde que se abrió.
            var ficha = _repository.ObtenerActivos().FirstOrDefault(a => a.CodInventario == codigo);
            if (ficha is null)
            {
                Avisar($"No se encuentra el activo {codigo}.");
                return false;
            }

            // Como la ficha se ha releído, se comprueba aquí con ella si se puede asentar la baja.
            var parecido = ficha.Clone();
            parecido.ImpBaja = pedida.Importe;

            var falta = ReglasAmortizacion.LoQueFaltaParaAsentarLaBaja(
                AccessInmovilizadoRepository.DatosDe(parecido), pedida.CuentaDelCobro, pedida.CuentaDePerdidasOBeneficios);
            // Missing data stops the process before anything is written, so the record is not
            // disposed.
            if (falta.Count > 0)
            {
                Avisar(ResultadoAsientoBaja.No(falta).Texto(Seccion, pedida.Fecha));
                return false;
            }

            // The disposal is written first, then read back, so GenerarAsientoBaja works with the
            // stored values.
            _repository.DarDeBajaActivo(codigo, pedida.Fecha, pedida.Causa, pedida.Importe);

            bool asientoOk = false;
            string resultado = "";
            var guardado = _repository.ObtenerActivos().FirstOrDefault(a => a.CodInventario == codigo);
            // If the read-back finds nothing, no entry is attempted; asientoOk stays false and the
            // disposal is not undone.
            if (guardado is not null)
            {
                var asiento = _repository.GenerarAsientoBaja(
                    guardado, pedida.CuentaDelCobro, pedida.CuentaDePerdidasOBeneficios, pedida.Fecha, Seccion);
                asientoOk = asiento.SeHaGenerado;
                resultado = asiento.Texto(Seccion, pedida.Fecha);

                // Si no ha salido, no se deja la baja a medias: una ficha dada de baja sin su asiento
                // haría que ni el inventario ni la contabilidad contaran la misma historia.
                if (!asientoOk)
                {
                    // Undone when the entry fails, so the record is not left disposed without its
                    // entry.
                    _repository.AnularBajaActivo(codigo);
                    Avisar(resultado + Environment.NewLine + Environment.NewLine +
                           "Se ha deshecho la baja del activo para que el inventario y la contabilidad sigan diciendo lo mismo.");
                    resultado = ""; // su aviso ya va por el diálogo de arriba
                }
            }

            // The list is reloaded and the same code reselected. The status line is set afterwards
            // and is empty when the failure notice has already been shown.
            RefrescarYQuedarseEn(codigo);
            UltimoAsientoGenerado = resultado;
            return asientoOk;
        }

        /// <summary>
        /// Para las bajas hechas por error: deshace la baja del activo.
        /// </summary>
        [RelayCommand]
        private void AnularBaja()
        {
            // Needs a stored code. Unlike disposal, it does not check edit mode or the snapshot.
            if (string.IsNullOrWhiteSpace(_codigoOriginal)) return;

            string codigo = _codigoOriginal;
            _repository.AnularBajaActivo(codigo);
            RefrescarYQuedarseEn(codigo);
        }

        /// <summary>
        /// Reloads and reselects by code; if the code is gone, SeleccionarRegistro receives null.
        /// </summary>
        private void RefrescarYQuedarseEn(string codigo)
        {
            RefrescarRegistros();
            SeleccionarRegistro(Registros.FirstOrDefault(a => a.CodInventario == codigo));
        }

        /// <summary>
        /// A record with a purchase or payment entry goes through a confirmation path; any other
        /// record is deleted straight away.
        /// </summary>
        protected override void EliminarRegistro()
        {
            if (string.IsNullOrWhiteSpace(_codigoOriginal))
            {
                return;
            }

            // El asiento de la compra y el del pago guardan la ficha por su código: borrar la ficha sin tocarlos
            // deja los asientos apuntando a un activo que ya no existe.
            var ficha = _antes;
            if (ficha is not null && (ficha.TieneAsientoDeCompra || ficha.TienePago))
            {
                // The task is discarded rather than awaited; EliminarConSuAsientoAsync catches its
                // own exceptions.
                _ = EliminarConSuAsientoAsync(ficha);
                return;
            }

            _repository.EliminarActivo(_codigoOriginal);
            RefrescarRegistros();
        }

        private async Task EliminarConSuAsientoAsync(ActivoInmovilizado ficha)
        {
            try
            {
                // With no active window, borrar ends up false: the record is deleted and its
                // entries are kept.
                var ventana = SolvaDor.Shared.Services.DialogService.VentanaActiva();
                var cuales = new List<string>();
                // The list has one or two items, which sets the singular or plural wording and is
                // joined with " y ".
                if (ficha.TieneAsientoDeCompra) cuales.Add($"el de compra (nº {ficha.AsientoCompra} del {ficha.FechaAsientoCompra:d})");
                if (ficha.TienePago) cuales.Add($"el del pago (nº {ficha.AsientoPago} del {ficha.FechaAsientoPago:d})");

                bool borrar = ventana is not null && await SolvaDor.Shared.Services.DialogService.PreguntarSiNoAsync(
                    ventana,
                    cuales.Count == 1 ? "¿Borrar también su asiento?" : "¿Borrar también sus asientos?",
                    $"Esta ficha tiene {string.Join(" y ", cuales)}.\n\nSi borras la ficha y los dejas, seguirán en la contabilidad.",
                    cuales.Count == 1 ? "Borrar también el asiento" : "Borrar también los asientos", "Dejarlos");

                if (borrar)
                {
                    // When confirmed, both calls run in this order for whichever entries exist,
                    // before the record is deleted.
                    _repository.DeshacerPago(ficha);
                    _repository.BorrarAsientoDeCompra(ficha);
                }

                _repository.EliminarActivo(ficha.CodInventario);
                // The record is deleted whatever the answer; the status line reports whether the
                // entries were removed or kept.
                UltimoAsientoGenerado = borrar ? $"Ficha borrada, con {string.Join(" y ", cuales)}." : $"Ficha borrada. Se han dejado {string.Join(" y ", cuales)}.";
                RefrescarRegistros();
            }
            catch (Exception ex)
            {
                // A failure here is shown with DbEngineHelper's error detail in its own notice
                // window, not through Avisar.
                new SolvaDor.Shared.Views.AvisoBloqueanteWindow("No se ha podido eliminar", SolvaDor.Shared.Data.DbEngineHelper.ExtraerDetalleError(ex)).Show();
            }
        }

        protected override void RefrescarRegistros()
        {
            // Every reload reads the full asset list from the repository and hands it to the base
            // class.
            CargarRegistros(_repository.ObtenerActivos());
        }

        // Qué hacer con el asiento de compra del activo al guardar: nada (el cambio no altera el
        // importe ni la cuenta del proveedor), generarlo (aún no tenía), o rehacer el que ya había.
        private enum QueHacerConElAsiento { Nada, Generarlo, Rehacerlo }
    }
}
