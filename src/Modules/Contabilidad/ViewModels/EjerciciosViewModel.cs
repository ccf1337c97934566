/*
 * View model for the accounting-year register: it loads, edits and deletes years through
 * AccessAsientoRepository and runs the year-end steps of regularization, closing and opening the
 * next year, plus their cancellations. Each command body runs inside Protegido, which turns any
 * exception into a message. Steps that write raise SolicitarConfirmacion with a callback that does
 * the work only if the view calls it. The flags AperturaExiste, CierreExiste and
 * RegularizacionExiste are reread from the repository after a record is shown or a special entry
 * changes. The guards read those flags, so closing needs a regularization, opening the next year
 * needs a closing, and cancelling a regularization needs no closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Contabilidad.Engine;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Contabilidad.ViewModels
{
    public partial class EjerciciosViewModel : RegistroViewModelBase<EjercicioContable>
    {
        /// <summary>
        /// One repository instance serves every command and the record list of this view model.
        /// </summary>
        private readonly AccessAsientoRepository _repository = new();
        /// <summary>
        /// Code of the record as loaded. Saving an edit uses it to find the stored row, and
        /// deleting uses it as the key; it is empty after LimpiarPantalla, which turns
        /// EliminarRegistro into a no-op.
        /// </summary>
        private string _codigoOriginal = "";
        /// <summary>
        /// True from NuevoRegistro until MostrarRegistro runs again; it decides whether
        /// AceptarEdicion inserts or updates.
        /// </summary>
        private bool _esNuevo;

        [ObservableProperty] private string codEjercicio = "";
        [ObservableProperty] private string nombreEjercicio = "";
        /// <summary>
        /// Defaults to 1 January of the current year, the same value LimpiarPantalla restores.
        /// </summary>
        [ObservableProperty] private DateTimeOffset fechaInicio = new(new(DateTime.Today.Year, 1, 1));
        [ObservableProperty] private DateTimeOffset fechaFin = new(new(DateTime.Today.Year, 12, 31));
        [ObservableProperty] private bool cerrado;
        /// <summary>
        /// Set only by ActualizarEstadoApertCierre or LimpiarPantalla, never typed by the user; the
        /// commands use it as a guard.
        /// </summary>
        [ObservableProperty] private bool aperturaExiste;
        [ObservableProperty] private bool cierreExiste;
        [ObservableProperty] private bool regularizacionExiste;
        /// <summary>
        /// Last result or warning text; Avisar also writes here, so it holds the message even with
        /// no view subscribed.
        /// </summary>
        [ObservableProperty] private string resumenCierre = "";
        [ObservableProperty] private EjercicioContable? registroSeleccionadoEnGrid;

        /// <summary>
        /// Numero fijo del asiento de regularizacion.
        /// </summary>
        public const int NumeroAsientoRegularizacion = 99998;
        /// <summary>
        /// Closing entry number, one above the regularization number; both go on FechaFin in
        /// section "0" and are told apart by type "C" or "R".
        /// </summary>
        public const int NumeroAsientoCierre = 99999;

        /// <summary>
        /// Filled by RegularizarDeVerdad before the confirmation is shown, so it keeps the list
        /// even if the user declines.
        /// </summary>
        public IReadOnlyList<string> CuentasSinMarcaAvisadas { get; private set; } = System.Array.Empty<string>();

        /// <summary>
        /// El asiento de apertura es el primero del ejercicio y su numero es FIJO, en la seccion "0".
        /// </summary>
        public const int NumeroAsientoApertura = 1;

        /// <summary>
        /// Loads the year list straight away, so the grid is filled as soon as the view model
        /// exists.
        /// </summary>
        public EjerciciosViewModel()
        {
            RefrescarRegistros();
        }

        /// <summary>
        /// Mensajes para la vista. La pregunta de seguir llega por SolicitarConfirmacion.
        /// </summary>
        public event EventHandler<string>? SolicitarMensaje;
        /// <summary>
        /// The third item is the work to run; nothing is written unless the view invokes it, and
        /// with no subscriber it never runs.
        /// </summary>
        public event EventHandler<(string Titulo, string Pregunta, Action SiSeAcepta)>? SolicitarConfirmacion;

        /// <summary>
        /// With no code loaded, all three flags go false without a query. The opening is looked up
        /// on FechaInicio with number 1, and the regularization and closing on FechaFin, so an
        /// opening created by AbrirSiguiente for the next year does not set this year's
        /// AperturaExiste.
        /// </summary>
        private void ActualizarEstadoApertCierre()
        {
            if (string.IsNullOrWhiteSpace(CodEjercicio))
            {
                AperturaExiste = false;
                CierreExiste = false;
                RegularizacionExiste = false;
                return;
            }

            AperturaExiste = _repository.ExisteAsientoEspecialDeTipo(FechaInicio.Date, 1, "0", "A");
            CierreExiste = _repository.ExisteAsientoEspecialDeTipo(FechaFin.Date, NumeroAsientoCierre, "0", "C");
            RegularizacionExiste = _repository.ExisteAsientoEspecialDeTipo(FechaFin.Date, NumeroAsientoRegularizacion, "0", "R");
        }

        /// <summary>
        /// Looks up the text by key, with the Spanish text as the fallback.
        /// </summary>
        private static string T(string clave, string texto) => LanguageService.T(clave, texto);

        /// <summary>
        /// Catches every exception from the action and shows it through Avisar with the detail from
        /// DbEngineHelper, so a failing repository call never leaves the command.
        /// </summary>
        private void Protegido(Action accion)
        {
            try { accion(); }
            catch (Exception ex) { Avisar(T("Ejercicios.Cierre.Error", "No se ha podido hacer:") + System.Environment.NewLine
                                          + System.Environment.NewLine
                                          + SolvaDor.Shared.Data.DbEngineHelper.ExtraerDetalleError(ex)); }
        }

        private void RefrescarYQuedarseEn(string codigo)
        {
            RefrescarRegistros();
            // The reselect is case-insensitive; if the code is no longer in the list,
            // FirstOrDefault passes null.
            SeleccionarRegistro(Registros.FirstOrDefault(e => string.Equals(e.CodEjercicio, codigo, System.StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Lo que de entrada impide regularizar o cerrar. Null si no hay nada que impida
        /// seguir.
        /// </summary>
        public string? QueImpideCerrar()
        {
            // Both checks run over FechaInicio to FechaFin and each adds its own block. Every list
            // is capped at 10 items, so 13 unbalanced entries give a header, 10 lines and "...y 3
            // más.".
            var mensajes = new List<string>();

            var descuadrados = _repository.AsientosDescuadrados(FechaInicio.Date, FechaFin.Date);
            if (descuadrados.Count > 0)
            {
                mensajes.Add($"Hay {descuadrados.Count} asiento(s) cuyo Debe no coincide con su Haber:");
                mensajes.AddRange(descuadrados.Take(10).Select(x => "   · " + x));
                if (descuadrados.Count > 10) mensajes.Add($"   · ...y {descuadrados.Count - 10} más.");
            }

            var fueraDelPlan = _repository.CuentasConSaldoQueNoEstanEnElPlan(FechaInicio.Date, FechaFin.Date);
            if (fueraDelPlan.Count > 0)
            {
                mensajes.Add($"Hay {fueraDelPlan.Count} subcuenta(s) con movimiento que no están en el plan contable:");
                mensajes.AddRange(fueraDelPlan.Take(10).Select(x => "   · " + x));
                if (fueraDelPlan.Count > 10) mensajes.Add($"   · ...y {fueraDelPlan.Count - 10} más.");
            }

            // Null means nothing blocks; otherwise the blocks are joined with line breaks.
            return mensajes.Count == 0 ? null : string.Join(System.Environment.NewLine, mensajes);
        }

        /// <summary>
        /// Builds a new configuration repository on each call to read the result subaccount code.
        /// </summary>
        private string CuentaDeResultado()
            => new AccessConfiguracionRepository().ObtenerSubCuentaResultado();

        [RelayCommand]
        private void Regularizar()
        {
            Protegido(RegularizarDeVerdad);
        }

        private void RegularizarDeVerdad()
        {
            // Checked first, so a second regularization is refused before any balance query.
            if (RegularizacionExiste) { Avisar("Este ejercicio ya está regularizado."); return; }

            var bloqueo = QueImpideCerrar();
            if (bloqueo != null) { Avisar("No se puede regularizar todavía." + System.Environment.NewLine + System.Environment.NewLine + bloqueo); return; }

            // La subcuenta de resultado puede no existir: se crea aqui, sin pedirsela al usuario.
            var cuenta = CuentaDeResultado();
            // Worked out before the question so the question can say so; the account is only
            // created inside the accepted action.
            var hayQueCrearla = !_repository.ExisteSubCuenta(cuenta);

            // incluirRegularizacion false leaves out earlier regularisation entries, so the balances
            // are the ones regularization moves.
            var saldos = _repository.ObtenerSaldosParaCierre(FechaInicio.Date, FechaFin.Date, incluirRegularizacion: false);
            // An empty result means no operating account has a balance, so nothing is created.
            var lineas = CierreDeEjercicio.Regularizacion(saldos, cuenta, "Regularización");
            if (lineas.Count == 0) { Avisar("No hay ninguna cuenta de explotación con saldo: no hay nada que regularizar."); return; }

            var resultado = CierreDeEjercicio.ResultadoDelEjercicio(saldos);
            // A positive result is a loss: 1500 shows "PÉRDIDA de" 1500 with two decimals, while
            // -2000 shows "BENEFICIO de" 2000. Zero also falls into the BENEFICIO branch.
            var queSale = resultado > 0 ? $"PÉRDIDA de {resultado:N2}" : $"BENEFICIO de {-resultado:N2}";
            var sinMarca = CierreDeEjercicio.CuentasDeResultadoSinMarca(saldos);
            CuentasSinMarcaAvisadas = sinMarca;
            var avisoSinMarca = sinMarca.Count == 0 ? ""
                : System.Environment.NewLine + System.Environment.NewLine
                + string.Format(T("Ejercicios.Cierre.SinMarca", "Atención: estas cuentas de los grupos 6 y 7 tienen saldo y no llevan la marca «Cuenta de Explotación», así que NO se regularizan y su saldo pasará al año siguiente: {0}. Si es un error, márcalas en SubCuentas antes de seguir."), string.Join(", ", sinMarca));
            var avisoHay = hayQueCrearla
                ? System.Environment.NewLine + System.Environment.NewLine + string.Format(T("Ejercicios.Cierre.SeCreaLa129", "La subcuenta {0} no existe: se creará con el título «Resultado del ejercicio»."), cuenta)
                : "";

            Confirmar("Regularizar el ejercicio",
                $"Se va a crear el asiento nº {NumeroAsientoRegularizacion} del {FechaFin:dd/MM/yyyy} con {lineas.Count} línea(s), "
                + $"llevando los grupos 6 y 7 a la cuenta {cuenta}." + System.Environment.NewLine
                + System.Environment.NewLine + "Resultado del ejercicio: " + queSale + "." + avisoSinMarca + avisoHay
                + System.Environment.NewLine + System.Environment.NewLine + "¿Seguir?",
                () =>
                {
                    // The account is saved before the entry so the lines point at an existing
                    // subaccount. It is created with credit nature and is not marked as an
                    // operating account.
                    if (hayQueCrearla)
                        _repository.GuardarSubCuenta(new SubCuentaContable
                        {
                            CodCuenta = cuenta, Titulo = T("Ejercicios.Cierre.TituloDeLa129", "Resultado del ejercicio"), DebeHaber = "H", CuentaExplotacion = false,
                        }, esNuevo: true, codigoOriginal: null);
                    _repository.CrearAsientoEspecialConLineas(FechaFin.Date, NumeroAsientoRegularizacion, "0", "R", lineas);
                    ResumenCierre = $"Regularización creada: {lineas.Count} líneas, {queSale}.";
                    // Rereads the flags so RegularizacionExiste turns true and the closing becomes
                    // possible.
                    ActualizarEstadoApertCierre();
                });
        }

        [RelayCommand]
        private void CerrarEjercicio()
        {
            Protegido(CerrarEjercicioDeVerdad);
        }

        private void CerrarEjercicioDeVerdad()
        {
            // Refuses a second closing before any other check.
            if (CierreExiste) { Avisar("Este ejercicio ya está cerrado."); return; }

            // No se puede cerrar sin regularizar: el cierre tiene que saldar también la cuenta
            // de resultado, y su saldo lo pone la regularización.
            if (!RegularizacionExiste)
            {
                Avisar("Primero hay que regularizar: el cierre tiene que saldar también la cuenta de resultado, y su saldo lo pone la regularización.");
                return;
            }

            var bloqueo = QueImpideCerrar();
            if (bloqueo != null) { Avisar("No se puede cerrar todavía." + System.Environment.NewLine + System.Environment.NewLine + bloqueo); return; }

            // Unlike regularization, this includes the regularization entry, so the result account
            // carries its balance and is also settled.
            var saldos = _repository.ObtenerSaldosParaCierre(FechaInicio.Date, FechaFin.Date, incluirRegularizacion: true);
            var lineas = CierreDeEjercicio.Cierre(saldos, "Cierre del ejercicio");
            if (lineas.Count == 0) { Avisar("No hay ninguna cuenta de balance con saldo: no hay nada que cerrar."); return; }
            // Checked before asking the user; Totales is only used to show both sums when they
            // differ.
            if (!CierreDeEjercicio.Cuadra(lineas))
            {
                var (d, h) = CierreDeEjercicio.Totales(lineas);
                Avisar($"El asiento de cierre no cuadraría (Debe {d:N2}, Haber {h:N2}). No se crea. " +
                       "Señal de que el balance del ejercicio no cuadra.");
                return;
            }

            Confirmar("Cerrar el ejercicio",
                $"Se va a crear el asiento nº {NumeroAsientoCierre} del {FechaFin:dd/MM/yyyy} con {lineas.Count} línea(s), " +
                "saldando todas las cuentas de balance." + System.Environment.NewLine + System.Environment.NewLine
                + "¿Seguir?",
                () =>
                {
                    _repository.CrearAsientoEspecialConLineas(FechaFin.Date, NumeroAsientoCierre, "0", "C", lineas);
                    // Kept in a local so the same code is used to mark the year closed and to
                    // reselect it after the reload.
                    var codigoEjercicio = CodEjercicio;
                    _repository.MarcarEjercicioCerrado(codigoEjercicio, cerrado: true);
                    ResumenCierre = $"Cierre creado: {lineas.Count} líneas.";
                    // A full reload is needed because the stored Cerrado flag changed, not just
                    // the special-entry flags.
                    RefrescarYQuedarseEn(codigoEjercicio);
                });
        }

        [RelayCommand]
        private void AbrirSiguiente()
        {
            Protegido(AbrirSiguienteDeVerdad);
        }

        private void AbrirSiguienteDeVerdad()
        {
            // The opening is built from balances taken after the closing entry, so the closing
            // must exist first.
            if (!CierreExiste)
            {
                Avisar("Primero hay que cerrar este ejercicio: la apertura del siguiente es su cierre del revés.");
                return;
            }

            // El día siguiente al fin del ejercicio, en la sección "0" y con tipo "A".
            var fechaApertura = FechaFin.Date.AddDays(1);
            if (_repository.ExisteAsientoEspecialDeTipo(fechaApertura, NumeroAsientoApertura, "0", "A"))
            {
                Avisar($"Ya existe el asiento de apertura del {fechaApertura:dd/MM/yyyy}.");
                return;
            }
            // Si ese día ya hay un asiento normal con ese número, no se crea: se avisa para
            // que se reordene a mano.
            if (_repository.ExisteAsientoEspecial(fechaApertura, NumeroAsientoApertura, "0"))
            {
                Avisar(string.Format(T("Ejercicios.Cierre.NumeroOcupado", "El {0:dd/MM/yyyy} ya hay un asiento normal con el número {1} en la sección 0. Cámbialo con Reordenar Asientos, empezando en otro número, y vuelve a intentarlo."), fechaApertura, NumeroAsientoApertura));
                return;
            }

            // Los saldos se sacan DESPUÉS de cerrar, así que incluyen el asiento de cierre.
            var saldos = _repository.ObtenerSaldosParaCierre(FechaInicio.Date, FechaFin.Date, incluirRegularizacion: true);
            var lineas = CierreDeEjercicio.Apertura(saldos, "Apertura del ejercicio");
            // Empty means every balance is zero after the closing, so there is nothing to carry
            // over.
            if (lineas.Count == 0) { Avisar("No hay saldos que arrastrar al ejercicio siguiente."); return; }

            Confirmar("Abrir el ejercicio siguiente",
                $"Se va a crear el asiento de apertura nº {NumeroAsientoApertura} del {fechaApertura:dd/MM/yyyy} " +
                $"con {lineas.Count} línea(s), arrastrando los saldos de este ejercicio." + System.Environment.NewLine
                + System.Environment.NewLine + "¿Seguir?",
                () =>
                {
                    _repository.CrearAsientoEspecialConLineas(fechaApertura, NumeroAsientoApertura, "0", "A", lineas);
                    ResumenCierre = $"Apertura del {fechaApertura:dd/MM/yyyy} creada: {lineas.Count} líneas.";
                    // Refreshes the flags, but AperturaExiste still refers to this year's
                    // FechaInicio, not to the new date.
                    ActualizarEstadoApertCierre();
                });
        }

        [RelayCommand]
        private void AnularRegularizacion()
        {
            Protegido(AnularRegularizacionDeVerdad);
        }

        private void AnularRegularizacionDeVerdad()
        {
            // Returns without a message when there is nothing to cancel.
            if (!RegularizacionExiste) return;
            // The closing is built from balances that include the regularization, so the closing
            // must be removed first.
            if (CierreExiste) { Avisar("No se puede anular la regularización con el ejercicio cerrado: anula antes el cierre."); return; }

            Confirmar("Anular la regularización",
                "Se va a borrar el asiento de regularización y todas sus líneas. ¿Seguir?",
                () =>
                {
                    _repository.EliminarAsientoEspecial(FechaFin.Date, NumeroAsientoRegularizacion, "0", "R");
                    ResumenCierre = "Regularización anulada.";
                    ActualizarEstadoApertCierre();
                });
        }

        private void Avisar(string mensaje)
        {
            ResumenCierre = mensaje;
            // Writes ResumenCierre first, so the text is kept even when no view handles the event.
            SolicitarMensaje?.Invoke(this, mensaje);
        }

        private void Confirmar(string titulo, string mensaje, Action accion)
        {
            // The callback runs later from the view, outside the command's Protegido, so it is
            // wrapped again here.
            SolicitarConfirmacion?.Invoke(this, (titulo, mensaje, () => Protegido(accion)));
        }

        [RelayCommand]
        private void AperturaEjercicio()
        {
            // Creates an opening entry with no lines on FechaInicio, with the same numbering check
            // as AbrirSiguienteDeVerdad.
            Protegido(() =>
            {
                if (AperturaExiste) return;
                if (_repository.ExisteAsientoEspecial(FechaInicio.Date, NumeroAsientoApertura, "0"))
                {
                    Avisar(string.Format(T("Ejercicios.Cierre.NumeroOcupado", "El {0:dd/MM/yyyy} ya hay un asiento normal con el número {1} en la sección 0. Cámbialo con Reordenar Asientos, empezando en otro número, y vuelve a intentarlo."), FechaInicio.Date, NumeroAsientoApertura));
                    return;
                }
                _repository.CrearAsientoEspecial(FechaInicio.Date, NumeroAsientoApertura, "0", "A");
                ActualizarEstadoApertCierre();
            });
        }

        [RelayCommand]
        private void CierreEjercicio()
        {
            Protegido(() =>
            {
                if (CierreExiste) return;
                // Creates a closing entry with no lines. It skips the regularization and balance
                // checks of CerrarEjercicio and does not mark the year closed.
                _repository.CrearAsientoEspecial(FechaFin.Date, NumeroAsientoCierre, "0", "C");
                ActualizarEstadoApertCierre();
            });
        }

        [RelayCommand]
        private void AnularApertura()
        {
            Protegido(() =>
            {
                if (!AperturaExiste) return;
                // The outer Protegido ends once the question is raised; the delete runs inside the
                // Protegido added by Confirmar.
                Confirmar(T("Ejercicios.Cierre.AnularAperturaTitulo", "Anular la apertura"),
                    T("Ejercicios.Cierre.AnularAperturaPregunta", "Se va a borrar el asiento de apertura y todas sus líneas. ¿Seguir?"),
                    () =>
                    {
                        _repository.EliminarAsientoEspecial(FechaInicio.Date, NumeroAsientoApertura, "0", "A");
                        ActualizarEstadoApertCierre();
                    });
            });
        }

        [RelayCommand]
        private void AnularCierre()
        {
            Protegido(() =>
            {
                if (!CierreExiste) return;
                Confirmar("Anular el cierre",
                    "Se va a borrar el asiento de cierre y todas sus líneas. Si ya habías abierto el ejercicio siguiente, ese asiento de apertura NO se toca: revísalo." + System.Environment.NewLine + System.Environment.NewLine
                    + "¿Seguir?",
                    () =>
                    {
                        _repository.EliminarAsientoEspecial(FechaFin.Date, NumeroAsientoCierre, "0", "C");
                        var codigoEjercicio = CodEjercicio;
                        // Clears the stored Cerrado flag to match the deleted entry; the next
                        // year's opening is left as it is.
                        _repository.MarcarEjercicioCerrado(codigoEjercicio, cerrado: false);
                        ResumenCierre = "Cierre anulado.";
                        RefrescarYQuedarseEn(codigoEjercicio);
                    });
            });
        }

        partial void OnRegistroSeleccionadoEnGridChanged(EjercicioContable? value)
        {
            // Forwards a grid click to the base selection logic, which ends in MostrarRegistro.
            SeleccionarRegistro(value);
        }

        protected override void MostrarRegistro(EjercicioContable registro)
        {
            // Records the loaded code and switches to edit mode, so a later save updates this row
            // even if the code is changed.
            _codigoOriginal = registro.CodEjercicio;
            _esNuevo = false;

            CodEjercicio = registro.CodEjercicio;
            NombreEjercicio = registro.Ejercicio;
            FechaInicio = new DateTimeOffset(registro.FechaInicio);
            FechaFin = new DateTimeOffset(registro.FechaFin);
            Cerrado = registro.Cerrado;
            // Must run after the dates are set, because the lookups use FechaInicio and FechaFin.
            ActualizarEstadoApertCierre();
        }

        /// <summary>
        /// Leaves _esNuevo and ResumenCierre unchanged; callers set the mode themselves.
        /// </summary>
        protected override void LimpiarPantalla()
        {
            _codigoOriginal = "";
            CodEjercicio = "";
            NombreEjercicio = "";
            FechaInicio = new DateTimeOffset(new DateTime(DateTime.Today.Year, 1, 1));
            FechaFin = new DateTimeOffset(new DateTime(DateTime.Today.Year, 12, 31));
            Cerrado = false;
            AperturaExiste = false;
            CierreExiste = false;
            RegularizacionExiste = false;
        }

        protected override void NuevoRegistro()
        {
            // Clears first, then sets _esNuevo, so the clear cannot undo the new-record mode.
            LimpiarPantalla();
            _esNuevo = true;
            IsEnEdicion = true;
        }

        protected override void AceptarEdicion()
        {
            var ejercicio = new EjercicioContable
            {
                CodEjercicio = CodEjercicio.Trim(),
                Ejercicio = NombreEjercicio?.Trim() ?? "",
                FechaInicio = FechaInicio.Date,
                FechaFin = FechaFin.Date,
                Cerrado = Cerrado
            };

            // A new record passes no original code; an edit passes the loaded one so a renamed
            // code still finds its row.
            _repository.GuardarEjercicio(ejercicio, _esNuevo, _esNuevo ? null : _codigoOriginal);

            IsEnEdicion = false;
            RefrescarRegistros();
        }

        protected override void EliminarRegistro()
        {
            // Nothing is deleted when no stored record has been shown.
            if (string.IsNullOrWhiteSpace(_codigoOriginal)) return;

            _repository.EliminarEjercicio(_codigoOriginal);

            RefrescarRegistros();
        }

        protected override void RefrescarRegistros()
        {
            // Newest year first, ordered by start date.
            var registros = _repository.ObtenerEjercicios()
                .OrderByDescending(e => e.FechaInicio)
                .ToList();
            CargarRegistros(registros);
        }
    }
}
