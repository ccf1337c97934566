/*
 * Edits the bank accounts of one owner. The repository supplies both grid rows and account records
 * for that owner, and the selected account is copied into bindable fields. Edits are written back
 * by insert or update, depending on whether an original account code was remembered. Typing the
 * four CCC parts rebuilds a Spanish IBAN, and typing an IBAN splits it back into those parts. Two
 * flags stop these change handlers from reacting to data loading or to each other. Save and delete
 * failures, and non-blocking IBAN warnings after a save, are reported through RequestMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Clientes.ViewModels
{
    public partial class CuentasBancariasClienteViewModel : RegistroViewModelBase<CuentaBancariaCliente>
    {
        /// <summary>
        /// ParsearFecha tries these formats in this order before falling back to a general
        /// invariant parse. Dates are always written back as dd/MM/yyyy.
        /// </summary>
        private static readonly string[] FormatosFechaAceptados = { "dd/MM/yyyy", "yyyyMMdd", "yyyy-MM-dd" };

        private readonly AccessCuentaBancariaClienteRepository _repository = new();
        /// <summary>
        /// Holds the account code as it was before editing began. Empty makes AceptarEdicion
        /// insert; otherwise this value is passed as the key to ActualizarCuenta, so a changed
        /// CodCuenta updates the old row.
        /// </summary>
        private string _codCuentaOriginal = "";
        /// <summary>
        /// Set while one sync direction writes the other side's properties, so the change hooks
        /// fired by those writes return at once instead of bouncing between IBAN and CCC.
        /// </summary>
        private bool _sincronizandoIbanCcc;
        /// <summary>
        /// Set while CargarCuenta copies a stored account into the fields, so the change hooks
        /// neither recompute the IBAN nor autocomplete a BIC from loaded data.
        /// </summary>
        private bool _cargandoDesdeDatos;

        /// <summary>
        /// Raised with user-facing text for post-save IBAN warnings and for save or delete
        /// failures.
        /// </summary>
        public event EventHandler<string>? RequestMessage;

        [ObservableProperty]
        private LookupRow? cuentaGridSeleccionada;

        [ObservableProperty]
        private CuentaBancariaCliente? cuentaSeleccionada;

        [ObservableProperty]
        private DateTime? fechaFirmaFecha;

        /// <summary>
        /// Grid columns and rows are rebuilt together by CargarGridCuentas.
        /// </summary>
        public ObservableCollection<LookupField> CuentaGridFields { get; } = new();
        public ObservableCollection<LookupRow> CuentaGridRows { get; } = new();

        [ObservableProperty]
        private string codCliente = "";

        [ObservableProperty]
        private string nombreCliente = "";

        [ObservableProperty]
        private string codCuenta = "";

        [ObservableProperty]
        private string codEntidad = "";

        [ObservableProperty]
        private string nombreEntidad = "";

        [ObservableProperty]
        private string codOficina = "";

        [ObservableProperty]
        private string numCuenta = "";

        [ObservableProperty]
        private string dc = "";

        [ObservableProperty]
        private string sufijo = "";

        [ObservableProperty]
        private string direccion = "";

        [ObservableProperty]
        private string codPais = "";

        [ObservableProperty]
        private string pais = "";

        [ObservableProperty]
        private string codPostal = "";

        [ObservableProperty]
        private string ciudad = "";

        [ObservableProperty]
        private string bic = "";

        [ObservableProperty]
        private string nombreBanco = "";

        [ObservableProperty]
        private string iban = "";

        public string CodPropietario { get; }
        public string NombrePropietario { get; }

        public CuentasBancariasClienteViewModel(string codPropietario, string nombrePropietario)
        {
            // Null-safe trim, because the owner code keys every repository query and is stamped on
            // every saved account.
            CodPropietario = (codPropietario ?? "").Trim();
            NombrePropietario = (nombrePropietario ?? "").Trim();

            CodCliente = CodPropietario;
            NombreCliente = NombrePropietario;

            // Pairs of display label and column name, handed to the base class for searching.
            CargarCamposBusqueda(new Dictionary<string, string>
            {
                { "Cod. Cuenta", "CodCuenta" },
                { "BIC", "BIC" },
                { "IBAN", "IBAN" },
                { "Cod. Entidad", "CodEntidad" }
            });

            // Grid first, then records; both are read for the same owner code.
            CargarGridCuentas();
            CargarRegistros(_repository.ObtenerPorPropietario(CodPropietario));
        }

        private void CargarGridCuentas()
        {
            // Both collections are cleared before refilling, so repeated refreshes do not
            // duplicate columns or rows.
            CuentaGridFields.Clear();
            CuentaGridRows.Clear();

            var campos = _repository.ObtenerCamposCuentas();

            foreach (var campo in campos)
                CuentaGridFields.Add(campo);

            // The field list just loaded is passed in, so the rows carry the same columns as the
            // grid.
            foreach (var row in _repository.ObtenerFilasPorPropietario(CodPropietario, campos))
                CuentaGridRows.Add(row);
        }

        public void SeleccionarPorCodigo(string codCuenta)
        {
            // Matches CodCuenta ignoring case; if nothing matches, the current selection is left
            // as it is.
            var fila = CuentaGridRows.FirstOrDefault(f =>
                string.Equals(f.GetString("CodCuenta"), codCuenta, StringComparison.OrdinalIgnoreCase));

            // Setting the selection fires OnCuentaGridSeleccionadaChanged, which loads the row
            // unless editing is in progress.
            if (fila != null)
                CuentaGridSeleccionada = fila;
        }

        // ════════════════════════════════════════════════════════════════════
        //  Autocompletado
        // ════════════════════════════════════════════════════════════════════

        private void AutocompletarBicDesdeEntidad()
        {
            // Loading stored data must not add a BIC that the record does not have.
            if (_cargandoDesdeDatos)
                return;

            // El BIC es independiente: si el usuario ya escribió uno, respetarlo.
            if (!string.IsNullOrWhiteSpace(Bic))
                return;

            var codEntidad = (CodEntidad ?? "").Trim();
            // Only a four-digit entity code is looked up; for example "21" or "21A0" returns
            // without a query.
            if (codEntidad.Length != 4 || !codEntidad.All(char.IsDigit))
                return;

            var bic = _repository.ObtenerBicDesdeCodEntidad(codEntidad);
            // Bic is tested again after the lookup, so a value entered meanwhile is never
            // overwritten.
            if (!string.IsNullOrWhiteSpace(bic) && string.IsNullOrWhiteSpace(Bic))
                Bic = bic;
        }

        // ════════════════════════════════════════════════════════════════════
        //  Sincronización IBAN ↔ CCC (se disparan solos al teclear)
        // ════════════════════════════════════════════════════════════════════

        private void SincronizarIbanDesdeCcc()
        {
            // Returns during data loading and while the other direction is writing; otherwise each
            // property set would re-enter this method.
            if (_cargandoDesdeDatos || _sincronizandoIbanCcc)
                return;

            var ent = (CodEntidad ?? "").Trim();
            var ofi = (CodOficina ?? "").Trim();
            var dc = (Dc ?? "").Trim();
            var cta = (NumCuenta ?? "").Trim();

            // A complete CCC needs 4+4+2+10 digits. While a field is still partly typed, the
            // method returns and leaves the IBAN unchanged.
            if (ent.Length != 4 || ofi.Length != 4 || dc.Length != 2 || cta.Length != 10)
                return;
            if (!ent.All(char.IsDigit) || !ofi.All(char.IsDigit) || !dc.All(char.IsDigit) || !cta.All(char.IsDigit))
                return;

            // For example, entity 2100, office 0418, DC 45 and account 0200051332 give the
            // 20-digit BBAN 21000418450200051332, and the IBAN becomes "ES" + two check digits +
            // BBAN, 24 characters.
            var bban = ent + ofi + dc + cta;               // 20 → BBAN
            var ibanCalculado = "ES" + CalcularDigitosControlIban("ES", bban) + bban;

            // No tocar el IBAN si ya coincide (no machacar lo que escribe el usuario).
            if (string.Equals((Iban ?? "").Replace(" ", ""), ibanCalculado, StringComparison.OrdinalIgnoreCase))
                return;

            // Setting Iban fires OnIbanChanged; the flag makes SincronizarCccDesdeIban return at
            // once, and the finally block clears the flag even if a handler throws.
            _sincronizandoIbanCcc = true;
            try { Iban = ibanCalculado; }
            finally { _sincronizandoIbanCcc = false; }
        }

        private void SincronizarCccDesdeIban()
        {
            if (_cargandoDesdeDatos || _sincronizandoIbanCcc)
                return;

            var iban = (Iban ?? "").Replace(" ", "").ToUpperInvariant();
            // Only a Spanish IBAN of exactly 24 characters, once spaces are removed, is split;
            // anything else leaves the CCC fields alone.
            if (iban.Length != 24 || !iban.StartsWith("ES", StringComparison.Ordinal))
                return;

            // Skips "ES" and the two check digits. Those check digits are not verified here.
            var bban = iban[4..];
            if (bban.Length != 20 || !bban.All(char.IsDigit))
                return;

            // Splits the BBAN 4/4/2/10 into entity, office, DC and account, mirroring how
            // SincronizarIbanDesdeCcc joins them.
            var ent = bban[..4];
            var ofi = bban.Substring(4, 4);
            var dc = bban.Substring(8, 2);
            var cta = bban.Substring(10, 10);

            _sincronizandoIbanCcc = true;
            try
            {
                // Each field is set only when it differs. A CodEntidad change still runs
                // AutocompletarBicDesdeEntidad, because that method checks only
                // _cargandoDesdeDatos, so typing an IBAN can fill an empty BIC.
                if (CodEntidad != ent) CodEntidad = ent;
                if (CodOficina != ofi) CodOficina = ofi;
                if (Dc != dc) Dc = dc;
                if (NumCuenta != cta) NumCuenta = cta;
            }
            finally { _sincronizandoIbanCcc = false; }
        }

        protected override void MostrarRegistro(CuentaBancariaCliente registro)
        {
            // CargarCuenta assigns CuentaSeleccionada again inside the loading flag.
            CuentaSeleccionada = registro;
            CargarCuenta(registro);
        }

        protected override void LimpiarPantalla()
        {
            CodCliente = CodPropietario;
            NombreCliente = NombrePropietario;
            CodCuenta = "";
            CodEntidad = "";
            NombreEntidad = "";
            CodOficina = "";
            NumCuenta = "";
            Dc = "";
            Sufijo = "";
            Direccion = "";
            // A cleared screen defaults to Spain. CargarCuenta sets CodPais but never Pais.
            CodPais = "ES";
            Pais = "España";
            CodPostal = "";
            Ciudad = "";
            Bic = "";
            NombreBanco = "";
            Iban = "";
            FechaFirmaFecha = null;
        }

        protected override void NuevoRegistro()
        {
            // An empty original code marks the coming save as an insert.
            _codCuentaOriginal = "";
            LimpiarPantalla();
            // The proposed code is assigned after clearing, because LimpiarPantalla blanks
            // CodCuenta.
            CodCuenta = _repository.SiguienteCodCuenta(CodPropietario);
            IsEnEdicion = true;
        }

        protected override void ModificarRegistro()
        {
            // With no account shown there is nothing to modify, so edit mode is not entered.
            if (string.IsNullOrWhiteSpace(CodCuenta))
                return;

            // Remembers the key before the user can change CodCuenta on screen.
            _codCuentaOriginal = CodCuenta;
            IsEnEdicion = true;
        }

        protected override void AceptarEdicion()
        {
            try
            {
                // Falls back to a new code if the field was emptied during editing.
                if (string.IsNullOrWhiteSpace(CodCuenta))
                    CodCuenta = _repository.SiguienteCodCuenta(CodPropietario);

                var cuenta = CrearModeloDesdePantalla();
                // Keeps the IBAN for the checks after saving, which run after the reload has
                // replaced the fields.
                var ibanAGuardar = cuenta.IBAN;

                if (string.IsNullOrWhiteSpace(_codCuentaOriginal))
                    _repository.InsertarCuenta(cuenta);
                else
                    _repository.ActualizarCuenta(cuenta.CodCliente, _codCuentaOriginal, cuenta);

                // Edit mode is dropped before refreshing and selecting, because
                // OnCuentaGridSeleccionadaChanged ignores selections while editing. In this order
                // the saved row is reloaded into the fields.
                IsEnEdicion = false;
                RefrescarRegistros();
                SeleccionarPorCodigo(cuenta.CodCuenta);

                // Mensaje contextual NO bloqueante, tras guardar.
                if (!string.IsNullOrWhiteSpace(ibanAGuardar))
                {
                    // A blank IBAN raises no message. A format failure is reported instead of a
                    // check-digit failure, and the check digits are tested only when the format
                    // passes.
                    if (!EsIbanFormatoValido(ibanAGuardar))
                        RequestMessage?.Invoke(this,
                            "AVISO INFORMATIVO: el IBAN no tiene un formato válido, pero se ha guardado igualmente.");
                    else if (!EsIbanDigitoControlValido(ibanAGuardar))
                        RequestMessage?.Invoke(this,
                            "AVISO INFORMATIVO: el formato del IBAN es correcto, pero su dígito de control no coincide (revisa si hay algún número mal escrito). Se ha guardado igualmente.");
                }
            }
            catch (InvalidOperationException ex)
            {
                // Edit mode is restored so the entered values stay on screen. An
                // InvalidOperationException message is shown as is; any other exception gets a
                // prefix.
                IsEnEdicion = true;
                RequestMessage?.Invoke(this, ex.Message);
            }
            catch (Exception ex)
            {
                IsEnEdicion = true;
                RequestMessage?.Invoke(this,
                    $"No se ha podido guardar la cuenta bancaria: {ex.Message}");
            }
        }

        protected override void CancelarEdicion()
        {
            IsEnEdicion = false;
            // Redisplays the base class's current record, discarding any values typed on screen.
            MostrarRegistroActual();
        }

        protected override void EliminarRegistro()
        {
            // Does nothing when the list is empty or the index is out of range.
            if (Registros.Count == 0 || IndiceActual < 0 || IndiceActual >= Registros.Count)
                return;

            try
            {
                var cuenta = Registros[IndiceActual];
                // Deletes by the record's own client and account code pair, then reloads both grid
                // and records.
                _repository.EliminarCuenta(cuenta.CodCliente, cuenta.CodCuenta);
                RefrescarRegistros();
            }
            catch (Exception ex)
            {
                RequestMessage?.Invoke(this,
                    $"No se ha podido eliminar la cuenta bancaria: {ex.Message}");
            }
        }

        protected override void RefrescarRegistros()
        {
            CargarGridCuentas();
            // Uses the same two-step load as the constructor.
            CargarRegistros(_repository.ObtenerPorPropietario(CodPropietario));
        }

        private CuentaBancariaCliente CrearModeloDesdePantalla()
        {
            // CodCliente is always the owner, not the on-screen CodCliente. FechaFirma becomes
            // dd/MM/yyyy text, or empty when no date is set.
            return new CuentaBancariaCliente
            {
                CodCliente = CodPropietario,
                CodCuenta = CodCuenta,
                CodEntidad = CodEntidad,
                CodOficina = CodOficina,
                NumCuenta = NumCuenta,
                DC = Dc,
                Direccion = Direccion,
                CodPais = CodPais,
                CodPostal = CodPostal,
                BIC = Bic,
                IBAN = Iban,
                Sufijo = Sufijo,
                FechaFirma = FechaFirmaFecha?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? ""
            };
        }

        private void CargarCuentaDesdeFila(LookupRow row)
        {
            // Rebuilds an account from the grid row's columns so it can be shown even when
            // Registros holds no matching entry.
            var cuenta = new CuentaBancariaCliente
            {
                CodCliente = row.GetString("CodCliente"),
                CodCuenta = row.GetString("CodCuenta"),
                CodEntidad = row.GetString("CodEntidad"),
                CodOficina = row.GetString("CodOficina"),
                NumCuenta = row.GetString("NumCuenta"),
                DC = row.GetString("DC"),
                Direccion = row.GetString("Direccion"),
                CodPais = row.GetString("CodPais"),
                CodPostal = row.GetString("CodPostal"),
                BIC = row.GetString("BIC"),
                IBAN = row.GetString("IBAN"),
                Sufijo = row.GetString("Sufijo"),
                FechaFirma = row.GetString("FechaFirma")
            };

            // Matches the code ignoring case and syncs IndiceActual so that base navigation
            // follows the grid; if nothing matches, the index stays as it is but the fields still
            // load.
            var indice = Registros.ToList().FindIndex(r =>
                string.Equals(r.CodCuenta, cuenta.CodCuenta, StringComparison.OrdinalIgnoreCase));

            if (indice >= 0)
                IndiceActual = indice;

            CargarCuenta(cuenta);
        }

        private void CargarCuenta(CuentaBancariaCliente cuenta)
        {
            // The flag is reset in finally, so an exception during assignment cannot leave the
            // sync and autocompletion hooks disabled.
            _cargandoDesdeDatos = true;
            try
            {
                CuentaSeleccionada = cuenta;
                // A blank client code falls back to the owner.
                CodCliente = string.IsNullOrWhiteSpace(cuenta.CodCliente) ? CodPropietario : cuenta.CodCliente;
                NombreCliente = NombrePropietario;
                CodCuenta = cuenta.CodCuenta;
                CodEntidad = cuenta.CodEntidad;
                CodOficina = cuenta.CodOficina;
                NumCuenta = cuenta.NumCuenta;
                Dc = cuenta.DC;
                Sufijo = cuenta.Sufijo;
                Direccion = cuenta.Direccion;
                CodPais = string.IsNullOrWhiteSpace(cuenta.CodPais) ? "" : cuenta.CodPais;
                CodPostal = cuenta.CodPostal;
                Bic = cuenta.BIC;
                Iban = cuenta.IBAN;
                // Blank or unparseable text gives no date.
                FechaFirmaFecha = ParsearFecha(cuenta.FechaFirma);
            }
            finally
            {
                _cargandoDesdeDatos = false;
            }
        }

        private static DateTime? ParsearFecha(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return null;

            // Exact formats come first, so day-first dd/MM/yyyy text is never read month-first by
            // the general parser.
            if (DateTime.TryParseExact(texto.Trim(), FormatosFechaAceptados,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            {
                return dt;
            }

            // Last resort: an invariant-culture general parse, or null if that also fails.
            return DateTime.TryParse(texto.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var fallback) ? fallback : null;
        }

        // ════════════════════════════════════════════════════════════════════
        //  Validación no bloqueante del IBAN (dígitos de control ISO 13616)
        // ════════════════════════════════════════════════════════════════════

        private static bool EsIbanFormatoValido(string iban)
        {
            var limpio = iban.Replace(" ", "").ToUpperInvariant();
            // Requires two letters, two digits and 11 to 30 letters or digits, which is 15 to 34
            // characters once spaces are removed and the text is uppercased.
            return Regex.IsMatch(limpio, "^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$");
        }

        private static bool EsIbanDigitoControlValido(string iban)
        {
            var limpio = iban.Replace(" ", "").ToUpperInvariant();
            // Too short to hold a country code and check digits.
            if (limpio.Length < 4)
                return false;

            var paisDigitos = limpio[..2];
            var check = limpio.Substring(2, 2);
            var resto = limpio[4..];

            // ISO 13616 check: the country code and check digits move to the end, letters become
            // numbers (A=10 to Z=35), and the IBAN is valid when the remainder mod 97 is 1.
            var numerico = ConvertirLetrasANumeros(resto + paisDigitos + check);
            if (string.IsNullOrEmpty(numerico))
                return false;

            return Mod97(numerico) == 1;
        }

        private static string CalcularDigitosControlIban(string codigoPais, string bban)
        {
            // Uses the same rearrangement with "00" as the check digits; the result is 98 minus
            // the remainder, zero-padded, so a remainder of 96 gives "02" and a remainder of 1
            // gives "97".
            var numerico = ConvertirLetrasANumeros(bban + codigoPais + "00");
            var resto = Mod97(numerico);
            return (98 - resto).ToString("00", CultureInfo.InvariantCulture);
        }

        private static string ConvertirLetrasANumeros(string texto)
        {
            // Each letter turns into two digits, so twice the length is enough capacity.
            var sb = new StringBuilder(texto.Length * 2);
            foreach (var c in texto)
            {
                // Characters other than digits and uppercase A–Z are silently dropped.
                if (char.IsDigit(c))
                    sb.Append(c);
                else if (c >= 'A' && c <= 'Z')
                    sb.Append((c - 'A' + 10).ToString(CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        private static int Mod97(string numerico)
        {
            // Folding in one digit at a time keeps the remainder below 97, so resto*10+9 never
            // exceeds 969 and any length fits in an int. For "1428": 1, 14, 142%97=45, 458%97=70.
            var resto = 0;
            foreach (var c in numerico)
            {
                if (!char.IsDigit(c))
                    continue;
                resto = (resto * 10 + (c - '0')) % 97;
            }

            return resto;
        }

        // ════════════════════════════════════════════════════════════════════
        //  Hooks parciales (generados por ObservableProperty)
        // ════════════════════════════════════════════════════════════════════

        partial void OnCuentaGridSeleccionadaChanged(LookupRow? value)
        {
            // Selections are ignored while editing, so unsaved fields are not overwritten by a
            // grid click.
            if (value == null || IsEnEdicion)
                return;

            CargarCuentaDesdeFila(value);
        }

        partial void OnCodEntidadChanged(string value)
        {
            // The IBAN is rebuilt first, then a BIC is looked up for the entity.
            SincronizarIbanDesdeCcc();
            AutocompletarBicDesdeEntidad();
        }

        partial void OnCodOficinaChanged(string value) => SincronizarIbanDesdeCcc();
        partial void OnNumCuentaChanged(string value) => SincronizarIbanDesdeCcc();
        partial void OnDcChanged(string value) => SincronizarIbanDesdeCcc();

        /// <summary>
        /// IBAN edits flow back into the CCC fields; the hooks those writes fire are stopped by
        /// _sincronizandoIbanCcc.
        /// </summary>
        partial void OnIbanChanged(string value) => SincronizarCccDesdeIban();
    }
}
