/*
 * Handles the supplier form: deleting or deactivating a supplier, filling the form from a grid
 * row, starting a new supplier, and checking and saving edits. A grid LookupRow goes through
 * CargarProveedorCompletoDesdeFila, which copies its columns with FirstValue and ToBool and then
 * fills in bank, address and lookup descriptions from the repositories. Saving goes through
 * ConfirmarAntesDeGuardarAsync and then AceptarEdicion, which inserts when _codProveedorOriginal
 * is blank and updates otherwise, and then refreshes and reselects. Shared state ties these steps
 * together: _codProveedorOriginal separates a new supplier from an existing one, and
 * _pendienteCrearDireccionInicialDesdeDatosExternos is set by an external-data start and used up
 * by the next insert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Modules.Proveedores.Repositories;
using SolvaDor.Modules.Documentos.Facturae;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Proveedores.ViewModels
{
    public partial class ProveedoresViewModel : RegistroViewModelBase<Proveedor>
    {
        /// <summary>
        /// Only a supplier already in RegistrosOriginales can be deleted. For any other, the user
        /// gets a notice and nothing else happens. Otherwise the user is asked whether to delete or
        /// deactivate, and the answer is carried out later through the callback.
        /// </summary>
        protected override void EliminarRegistro()
        {
            string cod = (CodigoProveedor ?? "").Trim();
            // The code is trimmed and compared without regard to case. A code that was typed or
            // generated but never saved finds no match, so it gets the notice instead of the
            // question.
            if (cod.Length == 0 || !System.Linq.Enumerable.Any(RegistrosOriginales, p => string.Equals((p.Codigo ?? "").Trim(), cod, System.StringComparison.OrdinalIgnoreCase)))
            {
                SolicitarAvisoDeTercero?.Invoke(this, "No hay ningún proveedor guardado que borrar.");
                return;
            }
            // The callback captures the local cod, so the chosen action applies to this supplier
            // even if the form shows another one by the time it runs. Any exception from building
            // the question is shown as a notice.
            try { PedirBajaOBorrado(SolvaDor.Shared.ViewModels.BajaOBorradoDeUnTercero.LaPregunta(SolvaDor.Shared.Datos.QueEsUnTercero.Proveedor, cod, DadoDeBaja, FechaBaja, _terceroRepository, que => HacerConElProveedor(cod, que))); }
            catch (Exception e) { SolicitarAvisoDeTercero?.Invoke(this, e.Message); }
        }

        /// <summary>
        /// A delete removes the record and moves the selection to a neighbour. Any other choice
        /// sets or clears the inactive mark with today's date. It then patches the cached grid rows
        /// and the open form instead of reloading.
        /// </summary>
        private void HacerConElProveedor(string cod, SolvaDor.Shared.Datos.QueSeHaceConLaFicha que)
        {
            if (que == SolvaDor.Shared.Datos.QueSeHaceConLaFicha.Borrar)
            {
                // A quién apuntar cuando éste ya no esté: al de detrás de él.
                string? tocaDespues = ElCodigoDeDetras(cod);
                // The neighbour has to be found before this call. After RefrescarRegistros the
                // code is gone from Registros, so FindIndex would return -1 and nothing would be
                // selected.
                _terceroRepository.Borrar(SolvaDor.Shared.Datos.QueEsUnTercero.Proveedor, cod);
                RefrescarRegistros();
                // When the deleted supplier was the only visible one, tocaDespues is null and
                // nothing is selected.
                if (tocaDespues != null) SeleccionarProveedorPorCodigo(tocaDespues);
                return;
            }

            // Every choice other than Borrar and DarDeBaja lands here with daraEnBaja false, which
            // reactivates the supplier.
            bool daraEnBaja = que == SolvaDor.Shared.Datos.QueSeHaceConLaFicha.DarDeBaja;
            var laFecha = DateTime.Today;
            // The mark is written to the Proveedores table, keyed by the CodProveedor column, with
            // today's date.
            _bajaRepository.MarcarBaja("Proveedores", "CodProveedor", cod, daraEnBaja, laFecha);
            // On reactivation the date text is empty, so both the grid and the form show a blank
            // date.
            string fechaComoSeVe = daraEnBaja ? SolvaDor.Shared.Datos.ReglasBajaYBorrado.ComoSeVeLaFecha(laFecha) : "";
            // A row matches when the first non-blank of its three possible code columns, trimmed,
            // equals cod without regard to case.
            foreach (var row in _proveedorGridFilasOriginal.Where(r =>
                 string.Equals(FirstValue(r, "CodProveedor", "CodigoProveedor", "Proveedor").Trim(), cod, StringComparison.OrdinalIgnoreCase)))
            {
                // A column is written only if the row has it. The values "True" and "False" are
                // read back correctly by ToBool when the row is loaded again.
                if (row.Values.ContainsKey("DadoDeBaja")) row["DadoDeBaja"] = daraEnBaja ? "True" : "False";
                if (row.Values.ContainsKey("FechaBaja")) row["FechaBaja"] = fechaComoSeVe;
            }
            // The form is only changed when it is showing this same supplier. Otherwise a
            // different record on screen would get the wrong mark.
            if (string.Equals((CodigoProveedor ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase))
            {
                DadoDeBaja = daraEnBaja;
                FechaBaja = fechaComoSeVe;
            }
            // Filtering again lets a newly deactivated row drop out of a view that hides inactive
            // suppliers, while keeping the current position.
            VolverAFiltrarSinPerderElSitio();
        }

        /// <summary>
        /// La ficha que hay detrás de ésta en lo que se está viendo ahora; si es la última,
        /// la de delante.
        /// </summary>
        private string? ElCodigoDeDetras(string cod)
        {
            // With visible codes A, B, C: for B the result is C, for C (the last) it is B, for A
            // alone it is null. A code that isn't visible also gives null.
            int esta = Registros.ToList().FindIndex(p => string.Equals((p.Codigo ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase));
            if (esta < 0) return null;
            if (esta + 1 < Registros.Count) return Registros[esta + 1].Codigo;
            return esta > 0 ? Registros[esta - 1].Codigo : null;
        }
        /// <summary>
        /// Sets every bound field to empty or false and clears the document list and its totals.
        /// ContinuarNuevoRegistroConPrefijo relies on this to start a blank form.
        /// </summary>
        protected override void LimpiarPantalla()
        {
            CodigoProveedor = "";
            NombreProveedor = "";
            NombreFiscal = "";
            Nif = "";
            Telefono = "";
            Fax = "";
            Email = "";
            EmailEnvio = "";
            Web = "";
            PersonaContacto = "";
            CargoContacto = "";
            Observaciones = "";
            FechaBaja = "";
            CodDireccion = "";
            CodDireccionEnvio = "";

            Destinatario = "";
            Direccion = "";
            CodPostal = "";
            Poblacion = "";
            CodProvincia = "";
            Provincia = "";
            CodPais = "";
            Pais = "";
            TipoTarifa = "";
            CodGrupo = "";
            DescuentoEnLinea = "";
            DescuentoComercial = "";
            DescuentoLineaArticulos = "";
            DescuentoPP = "";
            CodRepresentante = "";
            DescripcionRepresentante = "";
            CodAgenciaTransporte = "";
            DescripcionAgenciaTransporte = "";
            CodFormaPago = "";
            CentroCosteDefecto = "";
            DescripcionFormaPago = "";
            CodTipoPago = "";
            DescripcionTipoPago = "";
            Dia1Pago = "";
            Dia2Pago = "";
            CodMoneda = "";
            DescripcionMoneda = "";
            Riesgo = "";
            CodIva = "";
            DescripcionIva = "";
            Contrapartida = "";
            DescripcionContrapartida = "";
            CuentaPago = "";
            DescripcionCuentaPago = "";
            CodCuentaBancaria = "";
            DescripcionCuentaBancaria = "";
            Bic = "";
            Iban = "";
            FechaFirma = "";

            ModoIva = false;
            ReEquivalencia = false;
            SujetoPasivo = false;
            Comunitario = false;
            ExtraComunitario = false;
            TerritorioSinIva = false;
            CriterioCaja = false;
            DadoDeBaja = false;
            UsaIrpf = false;
            PorcentajeIrpf = "";

            TipoNif = "";
            DescripcionTipoNif = "";

            // Clearing this stops a pending initial address from reaching a later insert.
            // IniciarAltaDesdeDatosExternos sets it again, but only after this reset has run.
            _pendienteCrearDireccionInicialDesdeDatosExternos = false;

            CodCondEntrega = "";
            DescripcionCondEntrega = "";
            CodNaturalezaTrans = "";
            DescripcionNaturalezaTrans = "";
            CodModoTransporte = "";
            DescripcionModoTransporte = "";
            CodPuerto = "";
            DescripcionPuerto = "";
            SeccionDefecto = "";
            AlmacenDefecto = "";
            // Los documentos se limpian y no se empiezan a cargar aquí.
            DocumentosProveedor.Clear();
            // All six totals are reset, so no figures from the previous supplier stay on screen
            // next to the empty list.
            DocumentosTotal = 0;
            DocumentosTotalSeleccionado = 0;
            DocumentosTotalIva = 0;
            DocumentosTotalConIva = 0;
            DocumentosTotalSeleccionadoIva = 0;
            DocumentosTotalSeleccionadoConIva = 0;
        }

        /// <summary>
        /// Copies a grid row into the form. It then resolves the derived data and loads the
        /// supplier's documents. The loading flag stays set for the whole copy and is always
        /// cleared in finally, even if a step throws.
        /// </summary>
        public void CargarProveedorCompletoDesdeFila(SolvaDor.Shared.Models.LookupRow row)
        {
            _cargandoProveedorDesdeFila = true;
            try
            {
                // Syncing the fiscal name only applies to a new supplier, so it is turned off
                // before any field is assigned.
                _sincronizarNombreFiscalNuevoProveedor = false;
                CodigoProveedor = FirstValue(row, "CodProveedor", "CodigoProveedor", "Proveedor");
                // Points the base record at the matching Registros entry, or at null if that
                // supplier isn't among the visible records.
                ApuntarAlRegistro(System.Linq.Enumerable.FirstOrDefault(Registros, p => string.Equals((p.Codigo ?? "").Trim(), CodigoProveedor.Trim(), System.StringComparison.OrdinalIgnoreCase)));
                NombreProveedor = FirstValue(row, "Nombre");
                // When NombreFiscal is blank, the plain Nombre is used. For example, NombreFiscal
                // "" and Nombre "X" give "X".
                NombreFiscal = FirstValue(row, "NombreFiscal", "Nombre");
                Nif = FirstValue(row, "NIF", "CIF");
                Telefono = FirstValue(row, "Telefono", "Teléfono");
                Fax = FirstValue(row, "FAX", "Fax");
                Email = FirstValue(row, "Mail", "eMail", "Email");
                // The shipping email falls back to the main mail columns, so a supplier with a
                // single address fills both fields.
                EmailEnvio = FirstValue(row, "mailEnvio", "Mail", "eMail", "Email");
                Web = FirstValue(row, "Web");
                PersonaContacto = FirstValue(row, "PersonaContacto");
                CargoContacto = FirstValue(row, "CargoContacto");
                Observaciones = FirstValue(row, "Observaciones");
                FechaBaja = FirstValue(row, "FechaBaja");
                // The inactive mark is read through ToBool, so "True", "1", "-1", "si" and "sí"
                // all count as inactive.
                DadoDeBaja = ToBool(FirstValue(row, "DadoDeBaja"));
                CodDireccion = FirstValue(row, "CodDireccion");
                CodDireccionEnvio = FirstValue(row, "CodDireccionEnvio");
                CodGrupo = FirstValue(row, "CodGrupo");
                TipoTarifa = FirstValue(row, "TipoTarifa");
                DescuentoEnLinea = FirstValue(row, "DescuentoEnLinea");
                DescuentoComercial = FirstValue(row, "DescuentoComercial");
                DescuentoLineaArticulos = FirstValue(row, "DescuentoLineaArticulos");
                DescuentoPP = FirstValue(row, "DescuentoPP");
                CodFormaPago = FirstValue(row, "CodFormaPago");
                CentroCosteDefecto = FirstValue(row, "CentroCosteDefecto");
                CodTipoPago = FirstValue(row, "CodTipoPago");
                Dia1Pago = FirstValue(row, "Dia1Pago");
                Dia2Pago = FirstValue(row, "Dia2Pago");
                CodMoneda = FirstValue(row, "CodMoneda");
                Riesgo = FirstValue(row, "Riesgo");
                CodRepresentante = FirstValue(row, "CodRepresentante");
                CodAgenciaTransporte = FirstValue(row, "CodAgenciaTransporte");
                CodIva = FirstValue(row, "CodIva");
                Contrapartida = FirstValue(row, "Contrapartida");
                CuentaPago = FirstValue(row, "CuentaPago");
                CodCuentaBancaria = FirstValue(row, "CodCuentaBancaria");

                // Several spellings of the column name are tried in order, and the first non-blank
                // value wins.
                ModoIva = ToBool(FirstValue(row, "ModoIva", "ModoIVa", "Modolva"));
                ReEquivalencia = ToBool(FirstValue(row, "ReEquivalencia"));
                SujetoPasivo = ToBool(FirstValue(row, "SujetoPasivo"));
                Comunitario = ToBool(FirstValue(row, "Comunitario", "IntraComunitario"));
                ExtraComunitario = ToBool(FirstValue(row, "ExtraComunitario"));
                TerritorioSinIva = ToBool(FirstValue(row, "TerritorioSinIva"));
                CriterioCaja = ToBool(FirstValue(row, "CriterioCaja"));
                UsaIrpf = ToBool(FirstValue(row, "IRPF", "Irpf", "AplicarIRPF"));
                // The percentage stays as text. Any of the four column names may hold it.
                PorcentajeIrpf = FirstValue(row, "PorcentajeIRPF", "PorcentajeIrpf", "IRPFPct", "PctIRPF");

                TipoNif = FirstValue(row, "TipoNif");

                CodCondEntrega = FirstValue(row, "IntrCodCondEntrega");
                CodNaturalezaTrans = FirstValue(row, "IntrCodNatTrans");
                CodModoTransporte = FirstValue(row, "IntrCodModTrans");
                CodPuerto = FirstValue(row, "IntrCodPuerto");
                SeccionDefecto = FirstValue(row, "SeccionDefecto");
                AlmacenDefecto = FirstValue(row, "AlmacenDefecto");

                // These three run only after every code field is set. They read CodigoProveedor,
                // CodCuentaBancaria, CodDireccion, CodMoneda, CodIva and CodRepresentante.
                ResolverDatosCuentaBancariaPrincipal();
                ResolverDireccionPrincipal();
                ResolverDescripcionesLookups();

                // Documents are loaded last, for the code that was just assigned.
                InicializarDocumentosProveedor(CodigoProveedor);
            }
            finally
            {
                _cargandoProveedorDesdeFila = false;
            }
        }

        /// <summary>
        /// The three fields are cleared first so that a previous supplier's bank data can't remain.
        /// A field is only overwritten when the repository returns a non-blank value for it. A
        /// failure leaves them blank.
        /// </summary>
        private void ResolverDatosCuentaBancariaPrincipal()
        {
            Bic = "";
            Iban = "";
            FechaFirma = "";

            if (string.IsNullOrWhiteSpace(CodigoProveedor) ||
                string.IsNullOrWhiteSpace(CodCuentaBancaria))
            {
                return;
            }

            try
            {
                // The lookup needs both the supplier code and the account code. A blank in either
                // returns early above.
                var datosCuenta = _proveedorRepository.ObtenerDatosCuentaBancariaProveedor(
                    CodigoProveedor,
                    CodCuentaBancaria);

                if (!string.IsNullOrWhiteSpace(datosCuenta.Bic))
                    Bic = datosCuenta.Bic;

                if (!string.IsNullOrWhiteSpace(datosCuenta.Iban))
                    Iban = datosCuenta.Iban;

                if (!string.IsNullOrWhiteSpace(datosCuenta.FechaFirma))
                    FechaFirma = datosCuenta.FechaFirma;
            }
            catch (Exception)
            {
                // No hace falta mostrar error aquí.
            }
        }

        /// <summary>
        /// Looks up the supplier's main address in the Direcciones table by matching CodCliente
        /// with the supplier code and CodDireccion with the form's address code. It then derives
        /// city, province and country.
        /// </summary>
        private void ResolverDireccionPrincipal()
        {
            Destinatario = "";
            Direccion = "";
            CodPostal = "";
            Poblacion = "";
            CodProvincia = "";
            Provincia = "";
            CodPais = "";
            Pais = "";

            if (string.IsNullOrWhiteSpace(CodigoProveedor) ||
                string.IsNullOrWhiteSpace(CodDireccion))
            {
                return;
            }

            try
            {
                // The whole table is read and searched in memory. The first match wins, compared
                // without regard to case.
                var fields = _lookupRepository.ObtenerCampos("Direcciones");
                var rows = _lookupRepository.ObtenerRegistros("Direcciones", fields);

                var direccion =
                    System.Linq.Enumerable.FirstOrDefault(rows, r =>
                        string.Equals(r.GetString("CodCliente"), CodigoProveedor, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(r.GetString("CodDireccion"), CodDireccion, StringComparison.OrdinalIgnoreCase));

                // With no matching address, all address fields stay empty from the reset above.
                if (direccion == null)
                    return;

                Destinatario = FirstValue(direccion, "Destinatario");
                Direccion = FirstValue(direccion, "Direccion", "Dirección");
                CodPostal = FirstValue(direccion, "CodPostal");
                CodPais = FirstValue(direccion, "CodPais");
                // The address phone is only used when the supplier's own phone is blank, so a
                // phone already loaded is never replaced.
                Telefono = string.IsNullOrWhiteSpace(Telefono)
                    ? FirstValue(direccion, "Telefono")
                    : Telefono;

                // This runs only after CodPostal and CodPais are set from the address, because it
                // derives everything else from them.
                ResolverCodigoPostalYProvincia();
            }
            catch
            {
                // No interrumpir la apertura del registro.
            }
        }

        /// <summary>
        /// City and province code come from CodigosPostales by postal code, and the province name
        /// comes from Provincias by that code, so the order of these steps matters. A blank key
        /// gives an empty result and a missing lookup gives "".
        /// </summary>
        private void ResolverCodigoPostalYProvincia()
        {
            try
            {
                Poblacion = !string.IsNullOrWhiteSpace(CodPostal)
                    ? _lookupRepository.ObtenerDescripcionPorCodigo("CodigosPostales", "CodPostal", CodPostal, "Ciudad") ?? ""
                    : "";

                CodProvincia = !string.IsNullOrWhiteSpace(CodPostal)
                    ? _lookupRepository.ObtenerDescripcionPorCodigo("CodigosPostales", "CodPostal", CodPostal, "CodProvincia") ?? ""
                    : "";

                Provincia = !string.IsNullOrWhiteSpace(CodProvincia)
                    ? _lookupRepository.ObtenerDescripcionPorCodigo("Provincias", "CodProvincia", CodProvincia, "Provincia") ?? ""
                    : "";

                // Only "ES" (any case) is turned into a name, "España". Any other country code is
                // shown as is, so "FR" stays "FR".
                Pais = string.IsNullOrWhiteSpace(CodPais)
                    ? ""
                    : CodPais.Equals("ES", StringComparison.OrdinalIgnoreCase)
                        ? "España"
                        : CodPais;
            }
            catch
            {
                // No interrumpe la ficha.
            }
        }

        /// <summary>
        /// Fills the currency, VAT and representative descriptions from their codes. The three
        /// share one try, so an exception in an early lookup skips the later ones and leaves them
        /// with their previous values.
        /// </summary>
        private void ResolverDescripcionesLookups()
        {
            try
            {
                DescripcionMoneda = !string.IsNullOrWhiteSpace(CodMoneda)
                    ? _lookupRepository.ObtenerDescripcionPorCodigo("Monedas", "CodMoneda", CodMoneda, "Moneda") ?? ""
                    : "";

                DescripcionIva = !string.IsNullOrWhiteSpace(CodIva)
                    ? _lookupRepository.ObtenerDescripcionPorCodigo("Ivas", "CodIva", CodIva, "Descripcion") ?? ""
                    : "";

                DescripcionRepresentante = !string.IsNullOrWhiteSpace(CodRepresentante)
                    ? _lookupRepository.ObtenerDescripcionPorCodigo("Representantes", "CodRepresentante", CodRepresentante, "Nombre") ?? ""
                    : "";
            }
            catch
            {
                // No interrumpe la ficha.
            }
        }

        /// <summary>
        /// Raised by NuevoRegistro. Whoever handles it is expected to call
        /// ContinuarNuevoRegistroConPrefijo with the chosen prefix.
        /// </summary>
        public event EventHandler? SolicitarTipoNuevoProveedor;

        protected override bool ElSaltoALosDatosLoDaLaFicha => true;

        /// <summary>El botón «Nuevo» sólo pregunta qué tipo pone antes de nada.</summary>
        protected override void NuevoRegistro()
        {
            SolicitarTipoNuevoProveedor?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Arranca la ficha nueva con un código que empieza por ese prefijo.</summary>
        public void ContinuarNuevoRegistroConPrefijo(string prefijo)
        {
            // A blank original code marks the record as new, and AceptarEdicion then inserts
            // instead of updating.
            _codProveedorOriginal = "";
            // The form is cleared before the new code is set, because LimpiarPantalla also empties
            // CodigoProveedor.
            LimpiarPantalla();
            // The repository chooses the next free code for the prefix.
            CodigoProveedor = _proveedorRepository.ObtenerSiguienteCodigoProveedor(prefijo);
            // Fiscal name sync is on only while creating. It is turned off by loading a row,
            // saving and cancelling.
            _sincronizarNombreFiscalNuevoProveedor = true;
            IsEnEdicion = true;
            NuevoProveedorIniciado?.Invoke(this, EventArgs.Empty);

            // The notice goes out only when the current tab is one that should jump to the data.
            if (SolvaDor.Shared.Clientes.ReglasPestanasDeFicha.HayQueSaltarALosDatos(PestanaActual))
            {
                AvisarNuevoRegistroIniciado();
            }
        }

        /// <summary>
        /// Starts a new supplier from external data such as an imported invoice. It fills the form
        /// and leaves an initial address pending, to be created when the record is first saved.
        /// </summary>
        public void IniciarAltaDesdeDatosExternos(
            string nif,
            string nombreFiscal,
            string direccion,
            string codigoPostal,
            string poblacion,
            string provincia,
            string codigoPaisAlfa3,
            string prefijoCodigo = "40")
        {
            // A blank prefix falls back to "40", the same as the default value of the parameter.
            ContinuarNuevoRegistroConPrefijo(string.IsNullOrWhiteSpace(prefijoCodigo) ? "40" : prefijoCodigo);

            // These assignments must come after the call above, which clears the form. Null inputs
            // become empty strings.
            Nif = nif ?? string.Empty;
            NombreFiscal = nombreFiscal ?? string.Empty;
            // The commercial name and the address recipient both take the fiscal name.
            NombreProveedor = nombreFiscal ?? string.Empty;
            Destinatario = NombreProveedor;
            Direccion = direccion ?? string.Empty;
            CodPostal = codigoPostal ?? string.Empty;
            Poblacion = poblacion ?? string.Empty;
            Provincia = provincia ?? string.Empty;
            // The three-letter country code is turned into a two-letter one. If that gives a blank
            // result, "ES" is used.
            var alfa2 = FacturaePaisCodigos.ResolverAlfa2(codigoPaisAlfa3);
            CodPais = string.IsNullOrWhiteSpace(alfa2)
                ? "ES"
                : alfa2;

            try
            {
                // The NIF type is only set when the repository suggests a non-blank one. Any
                // failure is ignored.
                var tipoNif = _proveedorRepository.SugerirTipoNifPorFormato(Nif);
                if (!string.IsNullOrWhiteSpace(tipoNif))
                    TipoNif = tipoNif;
            }
            catch
            {
                // No bloquea alta externa.
            }

            // Address code "1" matches the address that AceptarEdicion creates with CodDireccion
            // "1".
            CodDireccion = "1";
            CodDireccionEnvio = "1";
            // Only the insert branch of AceptarEdicion uses this flag, and it is cleared there
            // whatever the outcome.
            _pendienteCrearDireccionInicialDesdeDatosExternos = true;
        }

        /// <summary>
        /// Does nothing without a code. The stored original code is what the later update is keyed
        /// by, and the field's current value is not sent to it.
        /// </summary>
        protected override void ModificarRegistro()
        {
            if (string.IsNullOrWhiteSpace(CodigoProveedor))
                return;

            _codProveedorOriginal = CodigoProveedor;
            IsEnEdicion = true;
        }

        /// <summary>
        /// Returning true lets the save go ahead, and false sends the user back to the form. With
        /// no problems, or with no window to ask in, it returns true without asking.
        /// </summary>
        protected override async Task<bool> ConfirmarAntesDeGuardarAsync()
        {
            // Con lo que hay escrito en la ficha se avisa de lo que no cuadra y decide él.
            var cod = (CodigoProveedor ?? "").Trim();
            // A blank code passes here. AceptarEdicion then rejects it with an exception.
            if (cod.Length == 0) return true;
            // El proveedor de «varios» es el comodín de las facturas con un emisor que no se guarda.
            var idVarios = (SolvaDor.Shared.Context.SolvaDorRuntimeContext.Opciones.CodProVarios ?? "").Trim();
            // The catch-all supplier set in the options skips every check. The comparison ignores
            // case, and an empty option disables this skip.
            if (idVarios.Length > 0 && string.Equals(cod, idVarios, StringComparison.OrdinalIgnoreCase)) return true;

            var problemas = new List<string>();
            // Lo mismo que revisa el destinatario de una factura, que es lo que declara el 347 y
            // el 349: el NIF, el país y las casillas de comunitario y extracomunitario.
            try
            {
                // The form values are put into a case-insensitive dictionary with the column names
                // the invoice-recipient check reads.
                var f = SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.DestinatarioFactura.DesdeFicha(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["NombreFiscal"] = NombreFiscal,
                    ["Nombre"] = NombreProveedor,
                    ["NIF"] = Nif,
                    ["CodPais"] = CodPais,
                    ["Pais"] = Pais,
                    ["Comunitario"] = Comunitario,
                    ["ExtraComunitario"] = ExtraComunitario,
                    ["TerritorioSinIva"] = TerritorioSinIva
                });
                // Only the first item of the returned tuple, the list of problem messages, is
                // used.
                var sin = SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.DestinatarioFactura.Problemas(f, DateTime.Today,
                    120, SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.VerifactuQr.EsNifValido).Item1;
                // If building or checking throws, the catch below adds no problems and the save is
                // not held back by this check.
                problemas.AddRange(sin);
            }
            catch (Exception) { }

            // New suppliers have no address rows yet, so the missing-address warning is left out
            // for them.
            bool esNuevo = string.IsNullOrWhiteSpace(_codProveedorOriginal);
            // Mira si en la tabla hay alguna de verdad: el campo CodDireccion puede venir
            // vacío en una ficha y sí tener su dirección.
            bool direccionEnTabla = false;
            // Addresses are read through the client address repository by supplier code. If the
            // read throws, an address is assumed to exist and no warning is added.
            try { direccionEnTabla = new SolvaDor.Modules.Clientes.Repositories.AccessDireccionClienteRepository().ObtenerPorCliente(cod).Count > 0; }
            catch (Exception) { direccionEnTabla = true; }
            if (!direccionEnTabla && !esNuevo)
                problemas.Add("No tiene ninguna dirección dada de alta. Sus facturas de compra se registrarán sin el domicilio del proveedor. Se crea con el botón «↗» que hay al lado de Dirección.");
            // With nothing to report, the save goes ahead without a dialog.
            if (problemas.Count == 0) return true;

            var mensaje = "Este PROVEEDOR se puede guardar, pero tal como está:\n\n" +
                string.Join("\n\n", problemas.Select(p => "  •  " + p)) +
                "\n\nEstas comprobaciones son las mismas que se le hacen al destinatario de una factura, así que algunos textos hablan de «el cliente»: aquí hay que leerlos como «este proveedor». El NIF, el país y las casillas son los que se declaran en el 347 y en el 349." +
                "\n\n¿Lo guardas de todas formas?";

            var padre = SolvaDor.Shared.Services.DialogService.VentanaActiva();
            if (padre is null) return true;

            // The title counts the problems. For example, 3 problems give «Revisa estos 3 datos
            // del proveedor». The user's yes or no is returned as is.
            return await SolvaDor.Shared.Services.DialogService.PreguntarSiNoAsync(padre,
                problemas.Count == 1 ? "Revisa este dato del proveedor" : $"Revisa estos {problemas.Count} datos del proveedor",
                mensaje, "Guardar de todas formas", "Volver a la ficha");
        }

        /// <summary>
        /// Inserts or updates depending on whether _codProveedorOriginal is blank. It then leaves
        /// edit mode, reloads and reselects. A blank code throws before anything is written.
        /// </summary>
        protected override void AceptarEdicion()
        {
            string cod = (CodigoProveedor ?? "").Trim();
            if (string.IsNullOrWhiteSpace(cod))
            {
                throw new InvalidOperationException("No se puede guardar: el código del proveedor está vacío.");
            }

            // Blank means the record came from ContinuarNuevoRegistroConPrefijo and hasn't been
            // stored yet.
            if (string.IsNullOrWhiteSpace(_codProveedorOriginal))
            {
                _proveedorRepository.InsertarProveedorBasico(
                    cod,
                    NombreProveedor,
                    NombreFiscal,
                    Nif,
                    Telefono,
                    Fax,
                    Email,
                    EmailEnvio,
                    Web,
                    PersonaContacto,
                    CargoContacto,
                    Observaciones,
                    CodDireccion,
                    CodDireccionEnvio,
                    CodGrupo,
                    TipoTarifa,
                    DescuentoEnLinea,
                    DescuentoComercial,
                    DescuentoLineaArticulos,
                    DescuentoPP,
                    CodFormaPago,
                    CodTipoPago,
                    Dia1Pago,
                    Dia2Pago,
                    CodMoneda,
                    Riesgo,
                    CodRepresentante,
                    CodAgenciaTransporte,
                    CodIva,
                    Contrapartida,
                    CuentaPago,
                    CodCuentaBancaria,
                    ModoIva,
                    ReEquivalencia,
                    SujetoPasivo,
                    Comunitario,
                    ExtraComunitario,
                    CriterioCaja,
                    TipoNif,
                    FechaBaja,
                    DadoDeBaja,
                    CodCondEntrega,
                    CodNaturalezaTrans,
                    CodModoTransporte,
                    CodPuerto,
                    SeccionDefecto,
                    AlmacenDefecto,
                    UsaIrpf,
                    PorcentajeIrpf,
                    TerritorioSinIva,
                    CentroCosteDefecto);

                // Only an alta started from external data creates this address, with code "1",
                // right after the supplier row exists.
                if (_pendienteCrearDireccionInicialDesdeDatosExternos)
                {
                    try
                    {
                        // The province code is looked up from the postal code at save time. The
                        // province text from the external data is not used here.
                        string codProvincia = string.Empty;
                        if (!string.IsNullOrWhiteSpace(CodPostal))
                        {
                            codProvincia = _lookupRepository.ObtenerDescripcionPorCodigo("CodigosPostales", "CodPostal", CodPostal, "CodProvincia") ?? string.Empty;
                        }

                        var direccionInicial = new SolvaDor.Modules.Clientes.Models.DireccionCliente
                        {
                            CodCliente = cod,
                            CodDireccion = "1",
                            Destinatario = NombreProveedor,
                            Direccion = Direccion,
                            CodPais = CodPais,
                            CodPostal = CodPostal,
                            CodProvincia = codProvincia,
                            Telefono = Telefono
                        };

                        // A failure here is ignored, so the supplier stays saved without an
                        // address. Because the flag is cleared in finally, there is no retry.
                        new SolvaDor.Modules.Clientes.Repositories.AccessDireccionClienteRepository().InsertarDireccion(direccionInicial);
                    }
                    catch
                    {
                        // No bloquea el alta del proveedor si falla la dirección auxiliar.
                    }
                    finally
                    {
                        _pendienteCrearDireccionInicialDesdeDatosExternos = false;
                    }
                }

                // The subaccount notice is given only for new suppliers.
                AvisarDeLaSubcuentaDelTercero(cod, NombreProveedor);
            }
            else
            {
                // The update is keyed by the original code. The current code field is not passed
                // in.
                _proveedorRepository.ActualizarProveedorBasico(
                    _codProveedorOriginal,
                    NombreProveedor,
                    NombreFiscal,
                    Nif,
                    Telefono,
                    Fax,
                    Email,
                    EmailEnvio,
                    Web,
                    PersonaContacto,
                    CargoContacto,
                    Observaciones,
                    CodDireccion,
                    CodDireccionEnvio,
                    CodGrupo,
                    TipoTarifa,
                    DescuentoEnLinea,
                    DescuentoComercial,
                    DescuentoLineaArticulos,
                    DescuentoPP,
                    CodFormaPago,
                    CodTipoPago,
                    Dia1Pago,
                    Dia2Pago,
                    CodMoneda,
                    Riesgo,
                    CodRepresentante,
                    CodAgenciaTransporte,
                    CodIva,
                    Contrapartida,
                    CuentaPago,
                    CodCuentaBancaria,
                    ModoIva,
                    ReEquivalencia,
                    SujetoPasivo,
                    Comunitario,
                    ExtraComunitario,
                    CriterioCaja,
                    TipoNif,
                    FechaBaja,
                    DadoDeBaja,
                    CodCondEntrega,
                    CodNaturalezaTrans,
                    CodModoTransporte,
                    CodPuerto,
                    SeccionDefecto,
                    AlmacenDefecto,
                    UsaIrpf,
                    PorcentajeIrpf,
                    TerritorioSinIva,
                    CentroCosteDefecto);
            }

            // Leaving edit mode ends fiscal name sync.
            _sincronizarNombreFiscalNuevoProveedor = false;
            IsEnEdicion = false;
            // Si ha caído en la baja y esta pantalla no las está enseñando, la grilla ya no lo
            // tiene que pintar: se escoge al de detrás de él.
            string? detras = DadoDeBaja && !MostrarDeBaja ? ElCodigoDeDetras(cod) : null;
            // The neighbour was computed before this reload, while the supplier was still in
            // Registros.
            RefrescarRegistros();
            // If neither code is found in the grid rows, the selection is left unchanged.
            SeleccionarProveedorPorCodigo(detras ?? cod);
            // From here on, later saves update this supplier instead of inserting it again.
            _codProveedorOriginal = cod;
        }

        /// <summary>
        /// Finds the grid row whose CodProveedor, CodigoProveedor or Proveedor column equals the
        /// code, ignoring case. It selects that row and loads the full supplier from it. With no
        /// match, nothing happens.
        /// </summary>
        private void SeleccionarProveedorPorCodigo(string codigo)
        {
            var row = System.Linq.Enumerable.FirstOrDefault(ProveedorGridRows, fila =>
                string.Equals(fila.GetString("CodProveedor"), codigo, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fila.GetString("CodigoProveedor"), codigo, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fila.GetString("Proveedor"), codigo, StringComparison.OrdinalIgnoreCase));

            if (row != null)
            {
                ProveedorGridSeleccionado = row;
                CargarProveedorCompletoDesdeFila(row);
            }
        }

        /// <summary>
        /// Leaves edit mode without writing anything and shows the current record again, which
        /// drops any unsaved changes on screen.
        /// </summary>
        protected override void CancelarEdicion()
        {
            _sincronizarNombreFiscalNuevoProveedor = false;
            IsEnEdicion = false;
            MostrarRegistroActual();
        }

        /// <summary>
        /// The full grid is reloaded before the record list, so that later selection by code finds
        /// fresh rows.
        /// </summary>
        protected override void RefrescarRegistros()
        {
            CargarGridProveedoresCompleta();
            CargarRegistros(_proveedorRepository.ObtenerTodos());
        }

        /// <summary>
        /// Returns the first non-blank value among the given columns, in order, or "" when all are
        /// blank. For example, with "Mail" blank and "eMail" set to "x", the columns "Mail",
        /// "eMail" give "x".
        /// </summary>
        private static string FirstValue(SolvaDor.Shared.Models.LookupRow row, params string[] fieldNames)
        {
            foreach (var fieldName in fieldNames)
            {
                var value = row.GetString(fieldName);

                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }

            return "";
        }

        /// <summary>
        /// Blank is false. Only "true", "si", "sí", "1" and "-1" count as true, ignoring case.
        /// Anything else, such as "0" or "False", is false.
        /// </summary>
        private static bool ToBool(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return value.Equals("true", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("sí", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("si", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("1", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("-1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A flag makes a call that arrives while another one is running return "". A blank code,
        /// or a lookup that throws, also gives "". The flag is always cleared in finally.
        /// </summary>
        private string ResolverDescripcion(string codigo, string tableName, string keyField, string descriptionField)
        {
            if (_resolviendoDescripcionesSubtablas)
                return "";

            if (string.IsNullOrWhiteSpace(codigo))
                return "";

            try
            {
                _resolviendoDescripcionesSubtablas = true;
                return _lookupRepository.ObtenerDescripcion(tableName, keyField, codigo, descriptionField);
            }
            catch
            {
                return "";
            }
            finally
            {
                _resolviendoDescripcionesSubtablas = false;
            }
        }


    }
}
