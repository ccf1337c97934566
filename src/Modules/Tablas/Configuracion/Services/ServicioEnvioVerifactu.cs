using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Fiscal.Oficial.Espana;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Tablas.Configuracion.Services
{
    /// <summary>
    /// El que de verdad habla con la AEAT (GAP 4): coge de la cola los registros que
    /// todavía no han llegado, les pone la cabecera completa, los manda y guarda lo que
    /// responde la AEAT lote por lote.
    ///
    /// El entorno (pruebas o producción) y la clase de certificado deciden a dónde se manda.
    /// </summary>
    public sealed class ServicioEnvioVerifactu
    {
        private readonly AccessEnvioVerifactuRepository _cola = new AccessEnvioVerifactuRepository();
        private readonly RegistroOficialRepository _config = new RegistroOficialRepository();

        /// <summary>Cuántos lotes se mandan como mucho en una tanda.</summary>
        public const int MaximoLotesPorTanda = 20;

        /// <summary>Cuántas páginas se piden como mucho de un mismo mes al cotejar con la AEAT.
        /// Si al llegar al tope la AEAT sigue diciendo que hay más, se avisa de que el mes queda
        /// incompleto.</summary>
        public const int MaximoPaginasPorMes = 20;

        /// <summary>
        /// Respiro entre consulta y consulta al cotejar: no se le piden a la AEAT todas seguidas.
        /// </summary>
        public static readonly TimeSpan RespiroEntreConsultas = TimeSpan.FromMilliseconds(700);

        /// <summary>
        /// Clave con el NIF y el entorno: la espera que pide la AEAT es de cada empresa y de cada
        /// entorno. (ENVIAR-RESPETA-EL-RETRASO-QUE-PIDE-LA-AEAT)
        /// </summary>
        public static string ClaveEnvioPermitidoDesde(string nif, string entorno)
        {
            // Example: nif " b12 " and entorno "Pruebas" give "EnvioPermitidoDesde|B12|Pruebas".
            // The NIF is upper-cased but the environment is only trimmed, so its case still
            // counts.
            return "EnvioPermitidoDesde|" + (nif ?? "").Trim().ToUpperInvariant()
                 + "|" + (entorno ?? "").Trim();
        }

        /// <summary>Lo que hace falta para hablar con la AEAT: ni siquiera se intenta si no se
        /// generan registros oficiales, sin el NIF de la empresa o sin un certificado válido.</summary>
        public (X509Certificate2 Certificado, DatosCertificado Datos,
                string Entorno, string Nif, string NombreFiscal, string NifProductor,
                string NombreProductor) Preparar()
        {
            var config = _config.Leer();
            if (!ReglasRegistroOficial.GeneraRegistros(config))
                throw new InvalidOperationException(ReglasRegistroOficial.PorQueNoGeneraRegistros(config));

            string nif, nombreFiscal, nifProductor, nombreProductor, ruta, contrasena;
            using (var con = AppSession.CrearConexionEmpresa())
            {
                con.Open();
                (nif, nombreFiscal, _) = RegistroOficialRepository.LeerEmisorEnConexion(con);
                (nifProductor, nombreProductor, _) = RegistroOficialRepository.LeerProductorEnConexion(con);
                (ruta, contrasena) = RegistroOficialRepository.LeerCertificadoEnConexion(con);
            }
            // The length is read directly, so LeerEmisorEnConexion is expected to return a
            // non-null NIF.
            if (nif.Length == 0)
                throw new InvalidOperationException("La empresa no tiene NIF guardado: sin NIF no se puede presentar nada a la AEAT.");

            var certificado = CertificadoCliente.CargarYComprobar(ruta, contrasena, true);
            var datos = CertificadoCliente.Describir(certificado);
            return (certificado, datos, ReglasRegistroOficial.Texto(config.Entorno), nif, nombreFiscal, nifProductor, nombreProductor);
        }

        /// <summary>
        /// Entorno y NIF de la empresa, para saber qué cola se mira (GAP 9). No devuelve nada si
        /// no se generan registros oficiales o si no se han podido leer.
        /// </summary>
        public (string Entorno, string Nif) DatosDeLaCola()
        {
            // ("", "") means both "no official records" and "could not read". Callers only check
            // Length and can't tell which.
            try
            {
                var config = _config.Leer();
                if (!ReglasRegistroOficial.GeneraRegistros(config))
                    return ("", "");
                using var con = AppSession.CrearConexionEmpresa();
                con.Open();
                var (nif, _, _) = RegistroOficialRepository.LeerEmisorEnConexion(con);
                return (ReglasRegistroOficial.Texto(config.Entorno), nif);
            }
            catch (Exception)
            {
                return ("", "");
            }
        }

        /// <summary>
        /// Los datos fiscales de la empresa y del productor, revisados antes de mandar nada. Si no
        /// se generan registros oficiales, no se revisa nada. (VERIFACTU-COTEJO-AEAT)
        /// </summary>
        public List<ReparoDatosFiscales> RevisarDatosFiscales()
        {
            try
            {
                var config = _config.Leer();
                if (!ReglasRegistroOficial.GeneraRegistros(config))
                    return new List<ReparoDatosFiscales>();

                using var con = AppSession.CrearConexionEmpresa();
                con.Open();
                var (nif, nombre, _) = RegistroOficialRepository.LeerEmisorEnConexion(con);
                var (nifProductor, nombreProductor, idSistema) = RegistroOficialRepository.LeerProductorEnConexion(con);
                return ComprobadorDatosFiscales.Revisar(nif, nombre, nifProductor, nombreProductor,
                    idSistema, VerifactuQr.EsNifValido);
            }
            catch (Exception)
            {
                return new List<ReparoDatosFiscales>();
            }
        }

        /// <summary>
        /// ¿La factura es la misma que se presentó? Compara cada factura con el registro que quedó
        /// guardado de su presentación. (VERIFACTU-COTEJO-FACTURA)
        /// </summary>
        public ResultadoFacturaRegistro ComprobarFacturasContraRegistros()
        {
            try
            {
                var (entorno, nif) = DatosDeLaCola();
                // Null covers every case of nothing to compare: no environment, no saved records,
                // no invoices, or an error.
                if (entorno.Length == 0) return null;
                var registros = new RegistrosOficialesRepository();
                var guardados = registros.Leer("", "");
                if (guardados.Count == 0) return null;
                var facturas = registros.LeerFacturasParaCotejar();
                if (facturas.Count == 0) return null;
                var resultado = ComprobadorFacturaContraRegistro.Comprobar(guardados, facturas, entorno, nif);
                return resultado;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// ¿La primera factura de cada cadena tiene testigo accidental? Se mira dentro de la base
        /// de datos y, fuera de Postgres, en una transacción que se deshace al acabar: aquí solo
        /// se mira, no se escribe nada. (TESTIGO-ACCIDENTAL-COMO-SI-NO-EXISTIERA)
        /// </summary>
        public ResultadoTestigoCadena ComprobarTestigoDeLaCadena()
        {
            try
            {
                var (entorno, nif) = DatosDeLaCola();
                if (entorno.Length == 0 || nif.Length == 0) return null;

                using var con = AppSession.CrearConexionEmpresa();
                con.Open();
                // On Postgres the check runs with no transaction. On other engines it runs in one
                // that is always rolled back.
                if (DbEngineHelper.EsPostgres)
                    return CadenaVerifactuEnBaseDatos.ComprobarTestigo(con, null, nif, entorno, false);
                using var tx = con.BeginTransaction();
                try { return CadenaVerifactuEnBaseDatos.ComprobarTestigo(con, tx, nif, entorno, false); }
                finally { try { tx.Rollback(); } catch (Exception) { } }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Refija el testigo de la cadena: le dice a la app con qué huella le toca seguir. Se
        /// apunta en la vitácora. (TESTIGO-ACCIDENTAL-COMO-SI-NO-EXISTIERA)
        /// </summary>
        public string RefijarTestigoDeLaCadena()
        {
            var (entorno, nif) = DatosDeLaCola();
            if (entorno.Length == 0 || nif.Length == 0)
                return "Desde aquí no se emiten facturas: no hay ninguna cadena que vigilar.";

            string mensaje;
            try
            {
                using var con = AppSession.CrearConexionEmpresa();
                con.Open();
                mensaje = CadenaVerifactuEnBaseDatos.SeguirConEstaBaseDeDatos(con, nif, entorno);
            }
            catch (Exception ex)
            {
                // On failure nothing is written to the log and the exception text goes back to the
                // caller.
                return "No se ha hecho nada: " + ex.Message;
            }

            try
            {
                new AccessVitacoraRepository().RegistrarRegistroOficial(mensaje);
            }
            catch (Exception)
            {
                // Ya está hecho: no tirar abajo lo que ha salido bien por no poder apuntarlo.
            }
            return mensaje + " El aviso desaparecerá en cuanto se refresque.";
        }

        /// <summary>
        /// Lo que se vigila en cada refresco, sin mandar nada. Devuelve también si la cola
        /// no se ha podido leer, que es distinto de «está vacía»: un problema de la base de datos
        /// no tiene que contarse como una cola sana. (GAP 9)
        /// </summary>
        public (AccessEnvioVerifactuRepository.ResumenCola Resumen, bool NoSeHaPodidoLeer) ResumenParaAviso()
        {
            SolvaDor.Shared.Fiscal.Oficial.EstadoConfiguracionOficial config;
            try
            {
                config = _config.Leer();
            }
            catch (Exception)
            {
                return (null, true);
            }
            // Official records switched off gives (null, false): not an error, just nothing to
            // watch.
            if (!ReglasRegistroOficial.GeneraRegistros(config))
                return (null, false);

            string nif;
            try
            {
                using var con = AppSession.CrearConexionEmpresa();
                con.Open();
                (nif, _, _) = RegistroOficialRepository.LeerEmisorEnConexion(con);
            }
            catch (Exception)
            {
                return (null, true);
            }

            var resumen = _cola.LeerResumenCola(ReglasRegistroOficial.Texto(config.Entorno), nif);
            // LeerResumenCola reports for itself whether the queue could be read, and that flag is
            // passed on as is.
            return (resumen, resumen.NoSeHaPodidoLeer);
        }

        public DatosCertificado ProbarCertificado(string ruta, string contrasena)
        {
            // The certificate is disposed on leaving, so only its description comes back.
            using var certificado = CertificadoCliente.Cargar(ruta, contrasena);
            return CertificadoCliente.Describir(certificado);
        }

        /// <summary>
        /// Pregunta mes a mes a la AEAT qué tiene registrado con este NIF en el ejercicio y lo
        /// compara con los registros de ese ejercicio guardados aquí: el ejercicio y el mes son
        /// los únicos filtros que admite el servicio.
        /// </summary>
        public async Task<ResultadoCotejoAeat> CotejarConLaAeatAsync(
            int ejercicio,
            IProgress<string> progreso = null,
            CancellationToken cancelar = default)
        {
            // Preparar runs outside the try. If it throws, there is no certificate yet to dispose.
            var (certificado, datos, entorno, nif, nombreFiscal, nifProductor, _) = Preparar();
            try
            {
                // Con NIF y sin nombre la AEAT rechaza la consulta entera. (VERIFACTU-COTEJO-AEAT)
                if (nombreFiscal.Trim().Length == 0)
                    throw new InvalidOperationException(
                        "La empresa no tiene Nombre Fiscal guardado. La AEAT valida el NIF JUNTO CON " +
                        "el nombre, así que sin él la consulta se rechaza entera. Se pone en Tablas → Empresas.");

                var esPruebas = ReglasRegistroOficial.EsEntornoDePruebas(entorno);
                var direccion = SobreSoapVerifactu.Direccion(esPruebas, datos.EsDeSello);

                progreso?.Report($"Cotejo del ejercicio {ejercicio} con la AEAT — entorno {entorno}, NIF {nif}.");
                progreso?.Report("Certificado: " + datos.Resumen());
                progreso?.Report("Se consulta mes a mes: el ejercicio y el mes son los únicos filtros que admite el servicio.");

                var enLaAeat = new List<RegistroEnAeat>();
                for (int mes = 1; mes <= 12; mes++)
                {
                    cancelar.ThrowIfCancellationRequested();

                    // Un mes se pide por páginas: la AEAT dice con un indicador si hay más.
                    ClavePaginacionAeat desde = null;
                    int deEsteMes = 0;
                    for (int pagina = 1; pagina <= MaximoPaginasPorMes; pagina++)
                    {
                        cancelar.ThrowIfCancellationRequested();
                        // Every request except the very first waits first. For twelve single-page
                        // months that is 11 pauses of 700 ms, about 7.7 s.
                        if (mes > 1 || pagina > 1) await Task.Delay(RespiroEntreConsultas, cancelar).ConfigureAwait(false);

                        // Siempre con paginación, también en la primera página, para que la AEAT
                    // diga si hay más. (VERIFACTU-COTEJO-AEAT)
                    string peticion = ConsultaVerifactu.ConstruirPeticion(nif, nombreFiscal, ejercicio, mes, desde, true);
                    var errsPeticion = VerifactuXml.Validar(peticion);
                    if (errsPeticion.Count > 0)
                        throw new InvalidOperationException(
                            "La consulta que se iba a mandar no cumple el esquema oficial de la AEAT, " +
                            "así que no se manda: " + errsPeticion[0]);

                    var respuestaCruda = await ClienteEnvioVerifactu
                        .EnviarAsync(peticion, direccion, certificado, cancelar)
                        .ConfigureAwait(false);

                    // Un Fault también viene con error HTTP: solo se corta aquí si el cuerpo no
                    // trae un Fault.
                    if (!respuestaCruda.EsCorrecta && respuestaCruda.Cuerpo.IndexOf("Fault", StringComparison.OrdinalIgnoreCase) < 0)
                        throw new InvalidOperationException(ClienteEnvioVerifactu.MensajeHttp(respuestaCruda));

                    var respuesta = ConsultaVerifactu.LeerRespuesta(SobreSoapVerifactu.ExtraerCuerpo(respuestaCruda.Cuerpo));
                    enLaAeat.AddRange(respuesta.Registros);
                    deEsteMes += respuesta.Registros.Count;

                    // Si hay más, se sigue desde la clave que la AEAT da para la página siguiente.
                    // (VERIFACTU-COTEJO)
                    if (!respuesta.HayMasPaginas || respuesta.ClaveSiguientePagina == null) break;
                    desde = respuesta.ClaveSiguientePagina;
                    progreso?.Report($"  mes {mes:00}: {deEsteMes} hasta ahora, y la AEAT dice que hay más; pidiendo la página {pagina + 1}.");
                    // Sigue habiendo más cuando se acaba el tope de páginas. Si no se avisa, el mes sale dado por
                    // bueno habiéndose mirado solo los primeros registros. (VERIFACTU-COTEJO)
                    if (pagina == MaximoPaginasPorMes)
                        progreso?.Report($"  ⚠ mes {mes:00}: se ha llegado al tope de {MaximoPaginasPorMes} páginas y la AEAT sigue diciendo que hay más. El cotejo de este mes está incompleto.");
                }
                progreso?.Report($"  mes {mes:00}: {deEsteMes} registro(s) en la AEAT.");
                }

                    // Lo guardado aquí se lee después de las consultas y se queda solo lo del ejercicio.
                    // (VERIFACTU-COTEJO-AEAT)
                    var guardados = new RegistrosOficialesRepository().Leer(entorno, nif);
                    var delEjercicio = CotejoConLaAeat.DelEjercicio(guardados, ejercicio);
                    progreso?.Report($"Aquí hay {delEjercicio.Count} registro(s) del ejercicio {ejercicio}. Comparando…");

                    var resultado = CotejoConLaAeat.Comparar(delEjercicio, enLaAeat, ejercicio,
                        SistemaDeEstePuesto(nifProductor));
                    progreso?.Report(resultado.Resumen());
                    Apuntar($"Cotejo con la AEAT ({entorno}, ejercicio {ejercicio}): {resultado.Resumen()}");
                    return resultado;
            }
            finally
            {
                certificado.Dispose();
            }
        }

        private static CotejoConLaAeat.SistemaDeAqui SistemaDeEstePuesto(string nifProductor)
        {
            try
            {
                using var con = AppSession.CrearConexionEmpresa();
                con.Open();
                var (_, _, idSistema) = RegistroOficialRepository.LeerProductorEnConexion(con);
                // A blank installation id gives null, and the comparison gets no local system
                // data. Any read failure also gives null.
                if (idSistema.Trim().Length == 0)
                    return null;
                return new CotejoConLaAeat.SistemaDeAqui
                {
                    NifProductor = nifProductor.Trim(),
                    IdSistemaInformatico = "ME",
                    NumeroInstalacion = idSistema.Trim(),
                    Version = "1.1.000"
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Manda a la AEAT, lote a lote, los registros pendientes de la cola, respetando la espera
        /// que haya pedido. Si no se puede ni preparar el envío, se anota en los pendientes.
        /// </summary>
        public async Task<ResultadoTandaEnvio> EnviarPendientesAsync(IProgress<string> progreso = null, CancellationToken cancelar = default, bool forzarAhora = false)
        {
            var resultado = new ResultadoTandaEnvio();

            X509Certificate2 certificado;
            DatosCertificado datos;
            string entorno, nif, nombreFiscal, nifProductor, nombreProductor;
            try
            {
                (certificado, datos, entorno, nif, nombreFiscal, nifProductor, nombreProductor) = Preparar();
            }
            catch (Exception ex)
            {
                // The reason is saved on the pending records and the original exception is
                // rethrown. AnotarQueNoSePuedeEnviar swallows its own errors, so it never replaces
                // this one.
                AnotarQueNoSePuedeEnviar(ex.Message);
                throw;
            }
            try
            {
                // Si la AEAT dijo hasta cuándo no volver a mandar, se respeta mientras no se junten
                // mil registros: y a quien espera se le dice por qué no ha salido nada.
                // (ENVIAR-RESPETA-EL-RETRASO-QUE-PIDE-LA-AEAT)
                DateTime? enviarHasta = LeerEnvioPermitidoDesde(nif, entorno);
                // LeerPendientes with a limit of 1000 returns at most 1000 rows, so Count < 1000
                // means fewer than 1000 are waiting. Once 1000 or more are waiting, the stored
                // wait is ignored and sending goes ahead. The forzarAhora flag also changes which
                // rows the queue returns.
                if (enviarHasta.HasValue && enviarHasta.Value > DateTime.Now
                    && _cola.LeerPendientes(entorno, nif, 1000, !forzarAhora).Count < 1000)
                {
                    resultado.EsperarHasta = enviarHasta.Value;
                    resultado.Mensaje = $"No se ha enviado nada todavía: la AEAT pidió esperar hasta las {enviarHasta.Value:HH:mm:ss} antes del "
                        + "siguiente envío (control de flujo, art. 16.2 de la Orden HAC/1177/2024). Lo pendiente sale solo en cuanto pase.";
                    return resultado;
                }

                var direccion = SobreSoapVerifactu.Direccion(
                    ReglasRegistroOficial.EsEntornoDePruebas(entorno), datos.EsDeSello);

                progreso?.Report($"DorneMex versión 1.1.000 — NIF de la empresa: {nif}");
                progreso?.Report("Certificado: " + datos.Resumen());
                progreso?.Report("Entorno " + entorno + " — " + direccion);

                var diagnostico = _cola.Diagnosticar(entorno, nif);
                progreso?.Report(TextoDiagnostico(diagnostico, entorno, nif));

                // At most 20 batches of up to 1000 records, so at most 20000 records in one run.
                int lote = 1;
                // Hasta MaximoLotesPorTanda lotes por tanda.
                while (lote <= MaximoLotesPorTanda)
                {
                    cancelar.ThrowIfCancellationRequested();

                    // The queue is read again for each batch, because saved results take the
                    // answered records out of it.
                    var pendientes = _cola.LeerPendientes(entorno, nif, 1000, !forzarAhora);
                    if (pendientes.Count == 0)
                    {
                        // Si en el primer lote no hay nada que mandar, se dice POR QUÉ.
                        if (lote == 1)
                            resultado.Mensaje = MensajeNoHayNada(diagnostico, entorno, nif, forzarAhora);
                        break;
                    }

                    // Un mismo número de serie y tipo de registro no puede ir dos veces en un
                    // envío: la respuesta de la AEAT se empareja por ese par, así que los
                    // repetidos no se pueden distinguir y uno se queda sin confirmación de
                    // verdad. Lo que no quepa se queda preparado para el siguiente envío.
                    pendientes = RecortarClavesRepetidas(pendientes, out int apartados);
                    if (apartados > 0)
                        progreso?.Report($"{apartados} registro(s) se mandan en el siguiente envío: llevan el mismo número y la misma "
                            + "clase que otro de este lote, y la respuesta de la AEAT no permitiría distinguirlos.");

                    progreso?.Report($"Enviando {pendientes.Count} registro(s): de {pendientes[0].NumSerieFactura} a {pendientes[pendientes.Count - 1].NumSerieFactura}…");

                    int esperar = await EnviarLoteAsync(pendientes, direccion, certificado, entorno, nombreFiscal,
                        nifProductor, nombreProductor, resultado, progreso, cancelar).ConfigureAwait(false);

                    // After a cut the run stops at once. Whatever is left stays queued for the
                    // next run, and no wait is saved.
                    if (resultado.HuboCorte)
                        break; // caída o fallo: se queda para el próximo envío

                    if (esperar > 0)
                    {
                        // This is local time, saved with "o". The RoundtripKind parse when reading
                        // it back keeps the Local kind, so comparing it with DateTime.Now stays
                        // consistent.
                        DateTime hasta = DateTime.Now.AddSeconds(esperar);
                        // Recordado en la base de datos: así vale también tras reiniciar la app.
                        GuardarEnvioPermitidoDesde(nif, entorno, hasta);
                        // Same 1000 rule as at the start. With fewer than 1000 left the batch run
                        // stops and honours the wait. With 1000 or more it goes on to the next
                        // batch despite the wait.
                        if (_cola.LeerPendientes(entorno, nif, 1000, !forzarAhora).Count < 1000)
                        {
                            // A limit of 1 is enough to know whether anything is left.
                            // EsperarHasta is only set when something really remains to go out
                            // later.
                            if (_cola.LeerPendientes(entorno, nif, 1, !forzarAhora).Count > 0)
                            {
                                resultado.EsperarHasta = hasta;
                                progreso?.Report($"La AEAT pide esperar {esperar} segundos antes del siguiente envío: lo que queda sale solo a las {hasta:HH:mm:ss}.");
                            }
                            break;
                        }
                    }
                    lote++;
                }
            }
            finally
            {
                // The connection key is released before the certificate is disposed. This runs on
                // every exit, including early returns and exceptions.
                CertificadoCliente.LiberarClaveDeConexion(certificado);
                certificado.Dispose();
            }

            return resultado;
        }

        /// <summary>
        /// Hasta cuándo pidió la AEAT que no se volviera a mandar. Se lee de la base de datos
        /// cada vez, así que parar y arrancar la app no cambia nada.
        /// (ENVIAR-RESPETA-EL-RETRASO-QUE-PIDE-LA-AEAT)
        /// </summary>
        private static DateTime? LeerEnvioPermitidoDesde(string nif, string entorno)
        {
            // A missing or unparsable value gives null, and null means no wait. So a failed save
            // in GuardarEnvioPermitidoDesde just lets the next send go at once.
            if (!DateTime.TryParse(new AccessAjustesVerifactuRepository().Leer(ClaveEnvioPermitidoDesde(nif, entorno)),
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime desde))
                return null;
            return desde;
        }

        private static void GuardarEnvioPermitidoDesde(string nif, string entorno, DateTime hasta)
        {
            try
            {
                new AccessAjustesVerifactuRepository().Guardar(ClaveEnvioPermitidoDesde(nif, entorno),
                    hasta.ToString("o", CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
                // Si no se puede guardar, el siguiente envío simplemente no espera.
            }
        }

        /// <summary>
        /// Si ni siquiera se ha podido preparar el envío (certificado, NIF…), se deja el motivo
        /// apuntado en los registros pendientes, para que se vea por qué no llegan.
        /// </summary>
        private void AnotarQueNoSePuedeEnviar(string motivo)
        {
            try
            {
                var (entorno, nif) = DatosDeLaCola();
                if (entorno.Length == 0 || nif.Length == 0)
                    return;
                // Reads up to 1000 pending records with the flag set to true, whatever forzarAhora
                // was in the run that failed.
                var pendientes = _cola.LeerPendientes(entorno, nif, 1000, true);
                if (pendientes.Count == 0)
                    return;
                MarcarNoHanLlegado(pendientes, entorno, "No se ha podido enviar desde este puesto: " + motivo, new ResultadoTandaEnvio());
            }
            catch (Exception)
            {
                // Apuntarlo no puede tapar el error de verdad.
            }
        }

        /// <summary>
        /// Manda un lote a la AEAT y guarda lo que responde por cada registro. Devuelve los
        /// segundos que la AEAT pide esperar antes del siguiente envío.
        /// </summary>
        private async Task<int> EnviarLoteAsync(List<RegistroParaEnviar> pendientes, string direccion,
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
            string entorno, string nombreFiscal, string nifProductor, string nombreProductor,
            ResultadoTandaEnvio resultado, IProgress<string> progreso, CancellationToken cancelar)
        {
            // The reply flags go one per record, in the same order as the XML fragments. The last
            // argument is true as soon as any record in the batch has been tried before.
            string xml = SobreSoapVerifactu.EnsamblarConCabeceraActual(
                pendientes.Select(p => p.Xml).ToList(),
                nombreFiscal, nifProductor, nombreProductor,
                pendientes.Select(p => p.YaLoRechazoLaAeat).ToList(),
                pendientes.Any(p => p.Intentos > 0));

            // Si el lote no pasa el esquema oficial no se manda ni una sola vez.
            var erroresEsquema = VerifactuXml.Validar(xml);
            // Returning 0 with HuboCorte set ends the batch run. The records aren't marked at all,
            // so their attempt count stays the same.
            if (erroresEsquema.Count > 0)
            {
                resultado.HuboCorte = true;
                resultado.Mensaje = "No se ha enviado nada: el mensaje no cumple el esquema oficial de la AEAT ("
                    + erroresEsquema[0] + ").";
                return 0;
            }

            RespuestaCruda respuestaCruda;
            string cuerpo;
            ResultadoEnvioVerifactu interpretado;
            Dictionary<string, RegistroParaEnviar> porClave;
            HashSet<string> clavesRespondidas;

            try
            {
                // Only InvalidOperationException is treated as "did not arrive". Cancellation and
                // other exceptions go up to the caller without marking the records.
                respuestaCruda = await ClienteEnvioVerifactu
                    .EnviarAsync(xml, direccion, certificado, cancelar)
                    .ConfigureAwait(false);
            }
            catch (InvalidOperationException ex)
            {
                // No ha llegado: los registros siguen pendientes para el próximo envío.
                MarcarNoHanLlegado(pendientes, entorno, ex.Message, resultado);
                resultado.HuboCorte = true;
                resultado.Mensaje = ex.Message;
                return 0;
            }

            try
            {
                cuerpo = SobreSoapVerifactu.ExtraerCuerpo(respuestaCruda.Cuerpo);
            }
            catch (FaultAeatException ex) when (ex.EsDelCliente)
            {
                // La AEAT ha rechazado el envío entero: cada registro queda rechazado con el
                // código del Fault.
                string codigo = SobreSoapVerifactu.CodigoDelFault(ex.Message);
                // Every record in the batch is saved as rejected with the raw reply. It counts as
                // rejected even if writing the result fails.
                foreach (var p in pendientes)
                {
                    // Each rejection line carries the record's own number, so the saved result
                    // matches its queue row.
                    var rechazo = new LineaEnvioVerifactu
                    {
                        NumSerieFactura = p.NumSerieFactura,
                        Estado = EstadoRegistroAeat.Rechazado,
                        Codigo = codigo.Length > 0 ? codigo : "FAULT",
                        Descripcion = ex.Message
                    };
                    try
                    {
                        _cola.GuardarResultado(entorno, p.NifEmisor, p.Orden, p.TipoRegistro, p.NumSerieFactura,
                            rechazo, "", respuestaCruda.Cuerpo);
                    }
                    catch (Exception)
                    {
                        // Lo que no se pueda escribir no puede tapar el rechazo.
                    }
                    resultado.Rechazados++;
                }
                resultado.HuboCorte = true;
                resultado.Mensaje = ErroresAeat.Traducir(ex.Message);
                Apuntar($"Envío a la AEAT ({entorno}) rechazado entero (Fault del cliente): {pendientes.Count} registro(s). {ex.Message}");
                return 0;
            }
            catch (InvalidOperationException ex)
            {
                // Un error HTTP o un sobre que no se puede leer: los registros siguen pendientes.
                string fallo = respuestaCruda.EsCorrecta
                    ? ex.Message
                    : ClienteEnvioVerifactu.MensajeHttp(respuestaCruda) + " " + ex.Message;
                MarcarNoHanLlegado(pendientes, entorno, fallo, resultado);
                resultado.HuboCorte = true;
                resultado.Mensaje = ErroresAeat.Traducir(fallo);
                return 0;
            }

            try
            {
                interpretado = ResultadoEnvioVerifactu.Interpretar(VerifactuXml.LeerRespuesta(cuerpo));
            }
            catch (Exception ex)
            {
                string fallo = "La AEAT ha contestado algo que no se ha podido leer: " + ex.Message;
                // A reply that can't be read is treated like one that never arrived: the records
                // stay pending with the reason saved.
                MarcarNoHanLlegado(pendientes, entorno, fallo, resultado);
                resultado.HuboCorte = true;
                resultado.Mensaje = fallo;
                return 0;
            }

            // Cada respuesta se empareja con el registro que la generó.
            porClave = new Dictionary<string, RegistroParaEnviar>(StringComparer.OrdinalIgnoreCase);
            // The indexer overwrites on a repeated key. RecortarClavesRepetidas has already left
            // one record per key, so no record is lost here.
            foreach (var p in pendientes)
                porClave[AccessEnvioVerifactuRepository.Clave(p.TipoRegistro, p.NumSerieFactura)] = p;

            clavesRespondidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var linea in interpretado.Lineas)
            {
                var linea0 = linea;
                string claveLocal = ClaveDeLaRespuesta(linea0, porClave);
                if (!porClave.TryGetValue(claveLocal, out var p))
                {
                    resultado.Detalle.Add($"⚠ La AEAT ha contestado por {linea0.NumSerieFactura}, que no iba en este envío. No se ha tocado.");
                    continue;
                }
                clavesRespondidas.Add(claveLocal);

                // Un «Duplicado» se interpreta según la historia del registro: no siempre es un
                // acuse. (ENVIO-DUPLICADO-QUE-PARECE-EXITO)
                var lineaGuardada = ResultadoEnvioVerifactu.DuplicadoSegunSuHistoria(linea0, p.Intentos > 0);
                _cola.GuardarResultado(entorno, p.NifEmisor, p.Orden, p.TipoRegistro, p.NumSerieFactura,
                    lineaGuardada, interpretado.Csv, cuerpo);
                linea0 = lineaGuardada;

                resultado.Enviados++;
                switch (linea0.Estado)
                {
                    case EstadoRegistroAeat.Aceptado:            resultado.Aceptados++; break;
                    case EstadoRegistroAeat.AceptadoConErrores:  resultado.AceptadosConErrores++; break;
                    case EstadoRegistroAeat.Rechazado:           resultado.Rechazados++; break;
                    // Any state other than the three known ones counts as no reply.
                    default:                         resultado.SinRespuesta++; break;
                }
                // Only records that weren't fully accepted add lines to the detail, plus the
                // explanation of the code when there is one.
                if (linea0.Estado != EstadoRegistroAeat.Aceptado)
                {
                    resultado.Detalle.Add(linea0.Resumen());
                    string explicacion = ErroresAeat.Explicar(linea0.Codigo);
                    if (explicacion.Length > 0)
                        resultado.Detalle.Add("   → " + explicacion);
                }
            }

            // Registros enviados de los que la AEAT no ha dicho nada: se quedan pendientes y se
            // vuelven a enviar.
            foreach (var p in pendientes)
            {
                // A record with no reply line gets no saved result. It stays pending and goes out
                // again in a later send. Here it is only counted and reported.
                if (clavesRespondidas.Contains(AccessEnvioVerifactuRepository.Clave(p.TipoRegistro, p.NumSerieFactura)))
                    continue;
                resultado.SinRespuesta++;
                resultado.Detalle.Add("⚠ " + p.NumSerieFactura + (p.EsAnulacion ? " (anulación)" : "")
                    + ": la AEAT no ha dicho nada de este registro. Se queda pendiente y se volverá a enviar.");
            }

            progreso?.Report(interpretado.Resumen());
            Apuntar($"Envío a la AEAT ({entorno}): {pendientes.Count} registro(s). {interpretado.Resumen()}");
            // La espera que pida la AEAT la recuerda quien llama. (GAP 4)
            return interpretado.TiempoEsperaSegundos;
        }

        /// <summary>
        /// Corta la tanda en el primer registro cuya clave (TipoRegistro y NumSerieFactura) ya vaya
        /// en ella, sin cambiar el orden, que es el de la cadena. La AEAT empareja su respuesta por
        /// esa clave y dos iguales no se podrían distinguir. Lo que se queda fuera sale en el envío
        /// siguiente. Devuelve también cuántos se han quedado fuera. (GAP 2)
        /// </summary>
        public static List<RegistroParaEnviar> RecortarClavesRepetidas(List<RegistroParaEnviar> pendientes, out int apartados)
        {
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dentro = new List<RegistroParaEnviar>();
            foreach (var p in pendientes)
            {
                // Break, not continue: the chain order has to hold, so everything from the first
                // repeated key onwards waits. Example: Alta F1, Alta F2, Alta F1, Alta F3 keeps F1
                // and F2 only, and apartados is 2.
                if (!vistos.Add(AccessEnvioVerifactuRepository.Clave(p.TipoRegistro, p.NumSerieFactura)))
                    break;
                dentro.Add(p);
            }
            apartados = pendientes.Count - dentro.Count;
            return dentro;
        }

        /// <summary>
        /// La clave del registro del envío al que corresponde una línea de la respuesta: primero
        /// por la clase de operación que trae (anulación, alta o subsanación) y, si no cuadra, por
        /// el único registro de ese número de serie que haya en el envío.
        /// </summary>
        public static string ClaveDeLaRespuesta(LineaEnvioVerifactu linea,
            Dictionary<string, RegistroParaEnviar> porClave)
        {
            string accion = (linea.TipoOperacion ?? "").Trim();
            // The class the AEAT reports is tried first, so an Alta and an Anulacion of the same
            // number in one send are each matched to the right record.
            if (ResultadoEnvioVerifactu.EsAnulacion(accion))
            {
                string ant = AccessEnvioVerifactuRepository.Clave("Anulacion", linea.NumSerieFactura);
                if (porClave.ContainsKey(ant))
                    return ant;
            }
            else if (accion.Equals("Alta", StringComparison.OrdinalIgnoreCase))
            {
                // For an Alta, EsSubsanacion decides whether it matches the Subsanacion record or
                // the plain Alta one.
                string alta = AccessEnvioVerifactuRepository.Clave(
                    linea.EsSubsanacion ? "Subsanacion" : "Alta", linea.NumSerieFactura);
                if (porClave.ContainsKey(alta))
                    return alta;
            }
            // Ninguna coincide por clase: vale el único registro con ese número de serie; si hay
            // más de uno, no se puede saber a cuál corresponde.
            var candidatos = new List<string>();
            // The fallback looks at every class. Exactly one candidate is accepted; with two or
            // more, the reply can't be matched to a record.
            foreach (string tipoAntiguo in new[] { "Alta", "Subsanacion", "Anulacion" })
            {
                string c = AccessEnvioVerifactuRepository.Clave(tipoAntiguo, linea.NumSerieFactura);
                if (porClave.ContainsKey(c)) candidatos.Add(c);
            }
            if (candidatos.Count == 1) return candidatos[0];
            // When no record matches by class and there is no single match by number, this key is
            // returned. The caller treats a key not found in porClave as a reply for something not
            // in this send, and touches nothing.
            return "?|" + (linea.NumSerieFactura ?? "").Trim();
        }

        /// <summary>
        /// Los registros que no han llegado a la AEAT se quedan pendientes con el motivo apuntado,
        /// y se cuentan como no llegados.
        /// </summary>
        private void MarcarNoHanLlegado(List<RegistroParaEnviar> pendientes, string entorno, string motivo, ResultadoTandaEnvio resultado)
        {
            foreach (var p in pendientes)
            {
                try
                {
                    // The current attempt count goes with each record saved as not arrived.
                    _cola.GuardarErrorDeEnvio(entorno, p.NifEmisor, p.Orden, p.TipoRegistro, p.NumSerieFactura, motivo, p.Intentos);
                }
                catch (Exception)
                {
                    // Lo que no se pueda escribir ya se intentará en el envío siguiente.
                }
                // It is counted as not arrived even when saving the reason failed.
                resultado.NoHanLlegado++;
            }
            Apuntar($"Envío a la AEAT ({entorno}) sin llegar: {pendientes.Count} registro(s) siguen pendientes. {motivo}");
        }

        private static void Apuntar(string texto)
        {
            try
            {
                new AccessVitacoraRepository().RegistrarRegistroOficial(texto);
            }
            catch (Exception)
            {
                // Apuntarlo no puede tirar abajo el envío.
            }
        }

        /// <summary>
        /// Resumen de lo que hay en la cola para el entorno y el NIF, para enseñarlo antes de enviar.
        /// </summary>
        public static string TextoDiagnostico(AccessEnvioVerifactuRepository.DiagnosticoCola d, string entorno, string nif)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"Cola de {entorno}: {d.TotalEnEntorno} registro(s) en total");
            sb.Append($"; {d.DelNif} con el NIF {nif}");
            sb.Append($"; {d.Enviables} sin llegar todavía a la AEAT");
            if (d.Esperando > 0) sb.Append($" ({d.Esperando} esperando turno de reintento)");
            // Both set-aside counts are added: this NIF's and other NIFs'.
            int apartadosTotal = d.Apartados + d.ApartadosDeOtroNif;
            if (apartadosTotal > 0) sb.Append($"; {apartadosTotal} apartado(s) o anulado(s), que no se envían a propósito");
            if (d.SinXml > 0) sb.Append($"; ojo: {d.SinXml} sin XML guardado");
            sb.Append('.');
            // The NIF list is shown when the table has several NIFs, or only one that isn't this
            // company's.
            if (d.NifsEncontrados.Count > 1 || (d.NifsEncontrados.Count == 1 && d.DelNif == 0))
            {
                var lista = new List<string>();
                foreach (var kv in d.NifsEncontrados)
                    lista.Add($"{kv.Key} ({kv.Value})");
                sb.Append(Environment.NewLine).Append($"NIF que hay de verdad en la tabla: {string.Join(", ", lista)}.");
            }
            return sb.ToString();
        }

        /// <summary>
        /// La mayoría de «no ha salido nada» no son errores: un registro esperando su turno de
        /// reintento, registros que ya están en la AEAT, registros de otro NIF. Cada uno dice qué es.
        /// </summary>
        private string MensajeNoHayNada(AccessEnvioVerifactuRepository.DiagnosticoCola d, string entorno, string nif, bool forzarAhora)
        {
            int esperaCuantos = 0;
            DateTime? proximo = null;
            // The queue is only asked for waiting details when something is waiting and the run
            // wasn't forced.
            if (d.Esperando > 0 && !forzarAhora)
                (esperaCuantos, proximo) = _cola.ResumenEnEspera(entorno, nif);
            return TextoPorQueNoSeManda(d, entorno, nif, forzarAhora, esperaCuantos, proximo);
        }

        public static string TextoPorQueNoSeManda(
            AccessEnvioVerifactuRepository.DiagnosticoCola d, string entorno, string nif,
            bool forzarAhora, int esperandoCuantos, DateTime? proximoIntento)
        {
            // The checks go from broadest to narrowest. The first one that matches gives the
            // message.
            if (d.TotalEnEntorno == 0)
                return $"No hay ningún registro en el entorno {entorno}: no hay nada que enviar.";

            if (d.DelNif == 0)
            {
                var lista = new List<string>();
                foreach (var kv in d.NifsEncontrados) lista.Add($"{kv.Key} ({kv.Value} registro(s))");
                return $"Hay {d.TotalEnEntorno} registro(s) en {entorno}, pero NINGUNO es del NIF con el que se está enviando ({nif}), "
                     + $"así que el envío no los ve. Los NIF que hay en la tabla son: {string.Join(", ", lista)}. "
                     + "Esto pasa cuando se cambia el NIF de la empresa DESPUÉS de haber emitido facturas: los registros ya generados se quedan con el NIF antiguo. "
                     + "Hay que dejar en la empresa el NIF con el que se emitieron, o volver a emitir esas facturas con el nuevo. "
                     + "Ojo: la cadena de huellas es por NIF.";
            }

            if (d.Enviables == 0)
            {
                if (d.Apartados > 0)
                    return $"De los {d.DelNif} registro(s) del NIF {nif}, {d.DelNif - d.Apartados} ya están en la AEAT "
                         + $"(aceptados o rechazados) y {d.Apartados} están apartados o anulados a propósito: no hay nada que reenviar.";
                return $"Los {d.DelNif} registro(s) del NIF {nif} ya están en la AEAT (aceptados o rechazados): no hay nada que reenviar.";
            }

            // This only applies when every sendable record lacks its XML. If some do have it, the
            // later checks apply.
            if (d.SinXml > 0 && d.SinXml == d.Enviables)
                return $"Hay {d.Enviables} registro(s) sin enviar, pero ninguno tiene guardado su XML, así que no se pueden mandar. "
                     + "Eso no debería pasar nunca: avísame con esta pantalla delante.";

            if (d.Esperando > 0 && !forzarAhora)
            {
                string cuando = proximoIntento == null ? "" : $" El siguiente intento le toca a las {proximoIntento.Value:HH:mm}.";
                // The count from ResumenEnEspera is preferred. If it gives 0, the diagnostic's
                // count is shown instead.
                return $"No se ha enviado nada ahora mismo: hay {(esperandoCuantos > 0 ? esperandoCuantos : d.Esperando)} registro(s) sin llegar a la "
                     + $"AEAT esperando a que les toque reintentar.{cuando}";
            }

            // Reached when the diagnostic sees sendable records but the queue returned none and
            // nothing explains it.
            return $"Hay {d.Enviables} registro(s) sin enviar del NIF {nif}, pero la cola no ha devuelto ninguno. "
                 + "Esto no debería pasar: avísame con esta pantalla delante.";
        }
    }
}
