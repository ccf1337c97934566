using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Modules.Tablas.Configuracion.Services
{
    /// <summary>
    /// Manda a la AEAT las facturas que están esperando de VERI*FACTU en cuanto se puede, sin que quien
    /// está usando el programa tenga que acordarse de pulsar ningún botón.
    ///
    /// Esto corre un hilo por dentro del propio programa:
    ///  · cada tres minutos mira si hay algo pendiente y lo manda;
    ///  · si alguna va con «dame un margen», se programa un aviso para cuando llegue la hora y se manda
    ///    justo entonces, que es lo que pide la AEAT;
    ///  · al emitir una factura se le avisa, para no tener que esperar hasta los tres minutos.
    ///
    /// No toca la cadena, solo el envío, así que no hay nada que recuperar si se cae: el siguiente
    /// ciclo recoge lo que haya pendiente.
    /// </summary>
    public static class EnvioAutomaticoVerifactu
    {
        /// <summary>
        /// Cada cuánto se comprueba que hay algo por mandar. Tres minutos: cuando no hay nada, la
        /// comprobación es instantánea.
        /// </summary>
        public static readonly TimeSpan CadaCuanto = TimeSpan.FromMinutes(3);

        /// <summary>Margen detrás de una emisión, para recoger el lote si se emite por tandas.</summary>
        public static readonly TimeSpan EsperaTrasEmitir = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Cada cuánto se vuelve a cotejar que lo guardado en las facturas sigue siendo lo que se declaró a la
        /// AEAT. Que se mande bien y que la factura no se haya tocado luego son dos cosas distintas, y esta
        /// segunda no la ve nadie si no se mira. Cuatro veces al día sobra para el uso de esto.
        /// </summary>
        public static readonly TimeSpan CadaCuantoSeCotejanLasFacturas = TimeSpan.FromHours(6);
        private static DateTime _ultimoCotejo = DateTime.MinValue;

        /// <summary>
        /// El último resultado del cotejo. No se repite en cada ciclo: son muchas facturas y el
        /// estado se mira cada tres minutos.
        /// </summary>
        private static ResultadoFacturaRegistro? _cotejoFacturas;

        /// <summary>
        /// De uno en uno. Sin esto, un ciclo que coincide con una emisión o con un botón lanzaría
        /// dos envíos a la vez de los mismos registros.
        /// </summary>
        private static readonly SemaphoreSlim Turno = new(1, 1);

        private static readonly object Candado = new();
        private static System.Threading.Timer? _temporizador;
        private static bool _iniciado;

        /// <summary>
        /// Turno del envío que está arrancando. Cada arranque numera el suyo y <see cref="Detener(int)"/>
        /// solo para si el turno sigue vigente al hacerse con el candado.
        /// </summary>
        private static int _turnoDelEnvio;
        private static System.Threading.Timer? _despuesDeLaEspera;

        /// <summary>
        /// Se levanta cada vez que cambia lo que hay que avisar a quien está usando el programa. El aviso
        /// que se ve arriba del todo se pinta con eso, y así no se queda fijo el estado de cuando se abrió.
        /// Se llama en el hilo del envío, no en el de pantalla, así que quien se engancha tiene que llevarlo
        /// al suyo.
        /// </summary>
        public static event EventHandler<EstadoAvisoVerifactu>? EstadoCambiado;

        /// <summary>
        /// Lo último que se ha podido ver. El aviso de la ventana principal lo pide al encenderse, porque
        /// el evento sale una sola vez y la ventana todavía no estaba escuchando.
        /// </summary>
        public static EstadoAvisoVerifactu Estado { get; private set; } = new();

        /// <summary>
        /// Arranca el envío y devuelve un "turno" que distingue esta arrancada de la anterior. Se puede
        /// ignorar y usar Detener().
        /// </summary>
        public static int Iniciar()
        {
            lock (Candado)
            {
                _temporizador?.Dispose();
                _despuesDeLaEspera?.Dispose();
                _despuesDeLaEspera = null;

                _iniciado = true;
                // Each start gets a new number, so a holder of an older turn calling Detener(int)
                // cannot stop this one.
                var turno = ++_turnoDelEnvio;
                // Reset so the first cycle after a start always re-runs the invoice check instead
                // of showing a result from the previous session.
                _ultimoCotejo = DateTime.MinValue;
                _cotejoFacturas = null;

                // First tick after twenty seconds, then every CadaCuanto; the callback discards
                // the task so the timer thread is never blocked by the send.
                _temporizador = new System.Threading.Timer(_ => { _ = CicloAsync("temporizador"); },
                    null, TimeSpan.FromSeconds(20), CadaCuanto);
                return turno;
            }
        }

        /// <summary>
        /// Igual que Detener() pero solo si el turno sigue siendo el vigente: quien guarda el que le dio
        /// Iniciar() no para a uno arrancado después.
        /// </summary>
        public static void Detener(int turno)
        {
            lock (Candado)
            {
                // The turn is compared under the lock, but the real stop runs after releasing it,
                // so an Iniciar slipping in between is stopped too.
                if (turno != _turnoDelEnvio)
                    return;
            }
            Detener();
        }

        /// <summary>
        /// Hace <paramref name="envio"/> con el turno que ya usa el envío, para que un envío puntual
        /// espere si el automático está dentro en lugar de correr con él.
        /// </summary>
        public static async Task<ResultadoTandaEnvio> ConElTurnoDeEnvioAsync(
            Func<Task<ResultadoTandaEnvio>> envio)
        {
            await Turno.WaitAsync().ConfigureAwait(false);
            try
            {
                return await envio().ConfigureAwait(false);
            }
            finally
            {
                Turno.Release();
            }
        }

        /// <summary>
        /// Deja preparado que se vuelva a mirar cuando llegue la hora. Basta con un aviso puntual; si la
        /// AEAT pide otra espera más tarde, el ciclo de cada tres minutos o el siguiente aviso lo recoge.
        /// </summary>
        private static void DespertarA(DateTime cuando)
        {
            // One extra second past the requested hour so the send does not land just before it; a
            // past or near hour is clamped to one second, never zero or negative, which Timer
            // would reject.
            var cuanto = cuando - DateTime.Now + TimeSpan.FromSeconds(1);
            if (cuanto < TimeSpan.FromSeconds(1))
                cuanto = TimeSpan.FromSeconds(1);

            lock (Candado)
            {
                // After Detener no new timer is armed, so a cycle finishing after a stop cannot
                // restart sending on its own.
                if (!_iniciado)
                    return;

                // Only one pending wake-up is kept; a newer pause replaces the earlier timer
                // rather than adding another.
                _despuesDeLaEspera?.Dispose();
                _despuesDeLaEspera = new System.Threading.Timer(_ => { _ = CicloAsync("pasada la espera de la AEAT"); },
                    null, cuanto, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Vuelve a mirar cómo están y lo avisa, sin esperar al ciclo de los tres minutos. Va en segundo
        /// plano y cualquier fallo se ignora: el ciclo lo vuelve a mirar igualmente.
        /// </summary>
        public static void RefrescarEstadoAhora()
        {
            _ = Task.Run(() =>
            {
                try { PublicarEstado(); } catch (Exception) { }
            });
        }

        public static void Detener()
        {
            lock (Candado)
            {
                _temporizador?.Dispose();
                _temporizador = null;
                _despuesDeLaEspera?.Dispose();
                _despuesDeLaEspera = null;
                _iniciado = false;
                _ultimoCotejo = DateTime.MinValue;
                _cotejoFacturas = null;
            }
        }

        private static DateTime _ultimoDespertar = DateTime.MinValue;

        /// <summary>
        /// Avisa de que se ha emitido algo, para enviarlo sin esperar al ciclo.
        ///
        /// Espera un poco antes de mirar: si se emite por tandas, así se recoge el lote entero de una vez.
        ///
        /// Los avisos que llegan dentro de esa espera no lanzan otro ciclo: al terminarla, el ciclo recoge
        /// todo de golpe.
        /// </summary>
        public static void Despertar()
        {
            lock (Candado)
            {
                var ahora = DateTime.Now;
                // Wake-ups within five seconds of the last one are ignored: the delayed cycle
                // already scheduled will collect every invoice issued in that burst.
                if (ahora - _ultimoDespertar < EsperaTrasEmitir)
                    return;

                _ultimoDespertar = ahora;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(EsperaTrasEmitir).ConfigureAwait(false);
                    await CicloAsync("factura emitida").ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Ya se lo recogerá el ciclo de los tres minutos.
                }
            });
        }

        public static void RefrescarEstado()
        {
            _ = Task.Run(() =>
            {
                try { PublicarEstado(); } catch (Exception) { }
            });
        }

        private static async Task CicloAsync(string motivo)
        {
            // Wait(0) never blocks: if a send or another cycle holds the turn, this cycle is
            // dropped rather than queued, and the next timer tick or wake-up picks up the work.
            if (!Turno.Wait(0))
                return;

            var servicio = new ServicioEnvioVerifactu();
            var falloAlEnviar = "";
            var publicar = true;

            try
            {
                var (nifEmpresa, instalacion) = servicio.DatosDeLaCola();
                if (nifEmpresa.Length == 0)
                {
                    // No se ha configurado nada: no se molesta a nadie, pero si antes había un aviso
                    // colgado hay que borrarlo, porque ahora no significa nada.
                    Publicar(new EstadoAvisoVerifactu());
                    // The empty state has already been published here, so the finally block must
                    // not publish again and overwrite it with a full summary.
                    publicar = false;
                    return;
                }

                var repo = new AccessEnvioVerifactuRepository();
                // The last argument limits the read to one record; only whether anything is
                // pending matters here, not how many.
                var pendientes = repo.LeerPendientes(nifEmpresa, instalacion, 1);

                if (pendientes.Count > 0)
                {
                    try
                    {
                        var resultado = await servicio.EnviarPendientesAsync(
                            null, default, false).ConfigureAwait(false);

                        // When the agency asks for a pause, a one-shot timer is armed for that
                        // hour instead of waiting for the next three-minute tick.
                        if (resultado.EsperarHasta is { } hora)
                            DespertarA(hora);
                    }
                    catch (Exception fallo)
                    {
                        // No se puede enviar desde este ordenador —no hay certificado, por ejemplo—.
                        // Se avisa de ello y el ciclo lo sigue intentando; en cuanto el envío vuelva
                        // a funcionar, el aviso se retira solo.
                        falloAlEnviar = fallo.Message;
                    }
                }
            }
            catch (Exception)
            {
                // El ciclo no puede tirar la sesión. La cola no depende de que esto haya ido bien.
            }
            finally
            {
                try
                {
                    if (publicar)
                        PublicarEstado(servicio, falloAlEnviar);
                }
                catch (Exception)
                {
                    // Pintar el aviso no es imprescindible para mandar las facturas.
                }

                // Released in finally after publishing, so an exception anywhere in the cycle or
                // in publishing cannot leave the turn taken and stop every later cycle.
                Turno.Release();
            }
        }

        /// <summary>
        /// Calcula el resumen del estado y avisa si ha cambiado algo.
        ///
        /// La cadena retrocedida, las facturas tocadas y los fallos se miran aunque no haya nada por
        /// mandar: son justo lo que no se puede dejar pasar aunque la cola esté tranquila.
        /// </summary>
        private static void PublicarEstado(ServicioEnvioVerifactu? servicio = null, string falloAlEnviar = "")
        {
            servicio ??= new ServicioEnvioVerifactu();

            var testigo = servicio.ComprobarTestigoDeLaCadena();

            // Las facturas son muchas: cada una se compara contra lo que la AEAT tiene apuntado de
            // ella. Pero NO en cada vuelta: a tres minutos sería recalcular miles de facturas para
            // no descubrir nada nuevo. Se repite despacio, y lo último que se vio se sigue avisando
            // mientras tanto.
            //
            // La cadena del envío, en cambio, se mira siempre: es la alarma de que alguien haya
            // cambiado algo por fuera del programa, y cuanto antes se vea mejor.
            if (DateTime.Now - _ultimoCotejo >= CadaCuantoSeCotejanLasFacturas)
            {
                _ultimoCotejo = DateTime.Now;
                var cotejo = servicio.ComprobarFacturasContraRegistros();
                // A null result keeps the previous one, so a failed check does not clear a warning
                // about altered invoices.
                if (cotejo is not null)
                    _cotejoFacturas = cotejo;
            }

            var facturasTocadas = _cotejoFacturas?.Diferencias.Count ?? 0;
            var textoFacturas = facturasTocadas == 0 ? "" : TextoDelCotejo(_cotejoFacturas!);

            var (resumen, noMirado) = servicio.ResumenParaAviso();
            var motivoResumen = resumen?.MotivoDelFallo ?? "";

            // Lo más grave: si la cadena ha perdido los últimos registros, lo que está en marcha
            // ya no es una cola esperando, es una cadena rota, y lo primero es avisar de eso.
            if (resumen is null && testigo is not null && testigo.EsAlarma)
            {
                Publicar(new EstadoAvisoVerifactu
                {
                    CadenaRetrocedida = true,
                    TextoCadenaRetrocedida = testigo.Explicacion(),
                    FacturasTocadas = facturasTocadas,
                    TextoFacturasTocadas = textoFacturas,
                    NoSeHaPodidoMirar = noMirado,
                    MotivoNoSeHaPodidoMirar = motivoResumen,
                    FalloAlEnviar = falloAlEnviar
                });
            }
            else if (resumen is null && facturasTocadas == 0 && !noMirado && falloAlEnviar.Length == 0)
            {
                // Todo sano: se retira cualquier aviso anterior.
                Publicar(new EstadoAvisoVerifactu());
            }
            else if (resumen is not null)
            {
                Publicar(new EstadoAvisoVerifactu
                {
                    FalloAlEnviar = falloAlEnviar,
                    FacturasTocadas = facturasTocadas,
                    TextoFacturasTocadas = textoFacturas,
                    NoSeHaPodidoMirar = noMirado,
                    MotivoNoSeHaPodidoMirar = motivoResumen,
                    CadenaRetrocedida = testigo is not null && testigo.EsAlarma,
                    TextoCadenaRetrocedida = (testigo is not null && testigo.EsAlarma) ? testigo.Explicacion() : "",
                    SinLlegar = resumen.SinLlegar,
                    Rechazados = resumen.Rechazados,
                    Motivo = ErroresAeat.Traducir(resumen.UltimoMotivo),
                    DeOtroNif = resumen.DeOtroNif,
                    Apartados = resumen.Apartados,
                    AceptadosConErrores = resumen.AceptadosConErrores,
                    Hueco = resumen.Hueco,
                    HuecoDesde = resumen.HuecoDesde,
                    HuecoNombre = resumen.HuecoNombre,
                    HuecoAdelantadas = resumen.HuecoAdelantadas
                });
            }
            else
            {
                Publicar(new EstadoAvisoVerifactu
                {
                    FalloAlEnviar = falloAlEnviar,
                    FacturasTocadas = facturasTocadas,
                    TextoFacturasTocadas = textoFacturas,
                    NoSeHaPodidoMirar = noMirado,
                    MotivoNoSeHaPodidoMirar = motivoResumen
                });
            }
        }

        private static string TextoDelCotejo(ResultadoFacturaRegistro cotejo)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(cotejo.Diferencias.Count == 1
                ? "UNA FACTURA YA NO DICE LO QUE SE DECLARÓ de ella a la AEAT."
                : $"{cotejo.Diferencias.Count} FACTURAS YA NO DICEN LO QUE SE DECLARÓ de ellas a la AEAT.");
            sb.Append(" Eso solo puede pasar si alguien ha cambiado la base de datos por fuera del programa.");

            // At most five differences are listed; for example with eight, five lines are shown
            // plus "…y 3 más."
            foreach (var diferencia in cotejo.Diferencias.Take(5))
                sb.Append("\n• ").Append(diferencia);

            if (cotejo.Diferencias.Count > 5)
                sb.Append($"\n• …y {cotejo.Diferencias.Count - 5} más.");

            return sb.ToString();
        }

        private static void Publicar(EstadoAvisoVerifactu nuevo)
        {
            var anterior = Estado;
            // The state is replaced even when equal, so Estado always holds the latest texts,
            // though the event only fires on a change.
            Estado = nuevo;

            // Texts such as HuecoNombre or the detail strings are not compared, so a change only
            // in them raises no event.
            var igual = anterior.SinLlegar == nuevo.SinLlegar
                && anterior.Rechazados == nuevo.Rechazados
                && anterior.DeOtroNif == nuevo.DeOtroNif
                && anterior.Motivo == nuevo.Motivo
                && anterior.Hueco == nuevo.Hueco
                && anterior.HuecoAdelantadas == nuevo.HuecoAdelantadas
                && anterior.CadenaRetrocedida == nuevo.CadenaRetrocedida
                && anterior.FacturasTocadas == nuevo.FacturasTocadas
                && anterior.HuecoDesde == nuevo.HuecoDesde
                && anterior.NoSeHaPodidoMirar == nuevo.NoSeHaPodidoMirar
                && anterior.FalloAlEnviar == nuevo.FalloAlEnviar
                && anterior.Apartados == nuevo.Apartados
                && anterior.AceptadosConErrores == nuevo.AceptadosConErrores;
            if (igual)
                return;

            // A failing subscriber cannot break the sending cycle that publishes.
            try { EstadoCambiado?.Invoke(null, nuevo); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Lo que hay que avisarle a quien está usando el programa.
    /// </summary>
    public sealed class EstadoAvisoVerifactu
    {
        public int SinLlegar { get; init; }
        public int Rechazados { get; init; }
        public string Motivo { get; init; } = "";
        public int DeOtroNif { get; init; }
        public bool Hueco { get; init; }
        public string HuecoDesde { get; init; } = "";
        public string HuecoNombre { get; init; } = "";
        public int HuecoAdelantadas { get; init; }

        /// <summary>La cadena ha retrocedido: la AEAT tiene registros que aquí faltan. No es un pendiente que se resuelva enviando.</summary>
        public bool CadenaRetrocedida { get; init; }

        /// <summary>La explicación de la cadena retrocedida; si está vacía se usa un texto genérico.</summary>
        public string TextoCadenaRetrocedida { get; init; } = "";

        /// <summary>Facturas guardadas cuyos datos ya no coinciden con lo que se declaró de ellas a la AEAT: alguien ha tocado la base de datos por fuera del programa.</summary>
        public int FacturasTocadas { get; init; }

        /// <summary>El detalle de las facturas tocadas; si está vacío se usa un texto genérico.</summary>
        public string TextoFacturasTocadas { get; init; } = "";

        /// <summary>
        /// No se ha podido comprobar el estado de VERI*FACTU. Sin esto un fallo así se contaría como si
        /// todo estuviera vacío y se daría por bueno; mejor decir que ahora mismo no se sabe.
        /// </summary>
        public bool NoSeHaPodidoMirar { get; init; }

        /// <summary>Lo que ha dicho el último intento de mirar; se ve debajo del aviso para saber por dónde mirar.</summary>
        public string MotivoNoSeHaPodidoMirar { get; init; } = "";

        /// <summary>
        /// Lo que ha impedido MANDAR las facturas: habitualmente, que el ordenador no tiene el certificado.
        /// Es un problema del ordenador que las sube, no de las facturas.
        /// </summary>
        public string FalloAlEnviar { get; init; } = "";

        /// <summary>Registros apartados a mano que no están en la AEAT.</summary>
        public int Apartados { get; init; }

        /// <summary>Registros que la AEAT ha aceptado pero con errores que hay que subsanar.</summary>
        public int AceptadosConErrores { get; init; }

        /// <summary>La cadena ha retrocedido o hay facturas tocadas por fuera del programa.</summary>
        public bool HayManipulacion { get => CadenaRetrocedida || FacturasTocadas > 0; }

        /// <summary>
        /// HuecoAdelantadas is not counted on its own; a gap only shows as a warning together with
        /// another count or flag.
        /// </summary>
        public bool HayAviso => SinLlegar > 0 || Rechazados > 0 || DeOtroNif > 0
            || HayManipulacion || NoSeHaPodidoMirar || FalloAlEnviar.Length > 0 || Apartados > 0 || AceptadosConErrores > 0;

        /// <summary>Lo que cabe en una línea sin ensuciar la cabecera de la ventana.</summary>
        public string TextoCorto()
        {
            if (!HayAviso)
                return "";

            // Tampering and not being able to check come before counts, so the short line shows
            // only the most serious case.
            if (HayManipulacion)
                return "VERI*FACTU: datos alterados";

            if (NoSeHaPodidoMirar)
                return "VERI*FACTU: sin comprobar";

            var partes = new System.Collections.Generic.List<string>();
            if (FalloAlEnviar.Length > 0) partes.Add("no se puede enviar");
            if (Rechazados > 0) partes.Add(Rechazados == 1 ? "1 rechazada" : $"{Rechazados} rechazadas");
            if (SinLlegar > 0) partes.Add($"{SinLlegar} sin enviar");
            if (Apartados > 0) partes.Add(Apartados == 1 ? "1 apartada" : $"{Apartados} apartadas");
            if (AceptadosConErrores > 0) partes.Add($"{AceptadosConErrores} con errores");
            if (DeOtroNif > 0) partes.Add($"{DeOtroNif} de otro NIF");
            return "VERI*FACTU: " + string.Join(", ", partes);
        }

        /// <summary>Lo que se cuenta en la cabecera del aviso.</summary>
        public string Texto()
        {
            if (!HayAviso)
                return "Todas las facturas están enviadas a la AEAT.";

            var sb = new System.Text.StringBuilder();

            if (NoSeHaPodidoMirar)
            {
                sb.Append($"⚠ NO SE HA PODIDO COMPROBAR el estado de VERI*FACTU, así que no se sabe si queda algo por enviar. Esto NO quiere decir que todo esté bien: quiere decir que no se sabe. Mira Tablas → Empresas → VERI*FACTU → «Ver registros y comprobar la cadena…».");
                if (MotivoNoSeHaPodidoMirar.Length > 0)
                    sb.Append(" Detalle: ").Append(MotivoNoSeHaPodidoMirar);
                sb.Append('\n');
            }

            if (FalloAlEnviar.Length > 0)
            {
                sb.Append("⚠ DESDE ESTE ORDENADOR NO SE PUEDE ENVIAR A LA AEAT: ").Append(FalloAlEnviar)
                  .Append(" Las facturas se siguen emitiendo y se quedan esperando; en cuanto se arregle, salen solas. ")
                  .Append("El certificado se configura en Tablas → Empresas → VERI*FACTU.");
                sb.Append('\n');
            }

            if (CadenaRetrocedida)
            {
                sb.Append(TextoCadenaRetrocedida.Length > 0 ? TextoCadenaRetrocedida
                    : "LA CADENA DE VERI*FACTU HA RETROCEDIDO. Faltan registros que la AEAT ya tiene. NO factures hasta resolverlo.");
                sb.Append("\n");
            }

            if (FacturasTocadas > 0)
            {
                sb.Append(TextoFacturasTocadas.Length > 0 ? TextoFacturasTocadas
                    : $"{FacturasTocadas} factura(s) ya no dicen lo que se declaró de ellas a la AEAT.");
                sb.Append("\n");
            }

            if (Hueco)
            {
                sb.Append("OJO: ")
                  .Append(HuecoNombre.Length > 0 ? HuecoNombre
                       : HuecoDesde.Length > 0 ? $"la {HuecoDesde}" : "la primera factura atascada")
                  .Append(" sigue sin llegar a la AEAT, y ");
                sb.Append(HuecoAdelantadas == 1 ? "1 registro posterior ya ha entrado" : $"{HuecoAdelantadas} registros posteriores ya han entrado");
                sb.Append(" por delante. Cuando se desatasque, la AEAT la admitirá pero con el aviso 2007 (llegó fuera de orden). "
                          + "Conviene resolver lo atascado ANTES de seguir facturando.");
            }

            if (Rechazados > 0)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(Rechazados == 1 ? "1 factura RECHAZADA por la AEAT" : $"{Rechazados} facturas RECHAZADAS por la AEAT");
                sb.Append(". Eso no se arregla solo: hay que mirar qué falla y subsanarlo.");
            }

            if (SinLlegar > 0)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(SinLlegar == 1 ? "1 factura sin llegar a la AEAT" : $"{SinLlegar} facturas sin llegar a la AEAT");
                sb.Append(". El programa lo sigue intentando solo.");
            }

            if (Apartados > 0)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(Apartados == 1 ? "1 registro APARTADO a mano" : $"{Apartados} registros APARTADOS a mano");
                sb.Append(" que NO está(n) en la AEAT. Se apartaron porque no se podían enviar (por ejemplo, de un NIF anterior de la empresa); siguen sin remitir.");
            }

            if (AceptadosConErrores > 0)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(AceptadosConErrores == 1 ? "1 factura ACEPTADA CON ERRORES" : $"{AceptadosConErrores} facturas ACEPTADAS CON ERRORES");
                sb.Append(" por la AEAT: están registradas, pero con algo mal que hay que corregir con una subsanación (Ver registros → Subsanar).");
            }

            if (DeOtroNif > 0)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(DeOtroNif == 1 ? "1 factura con OTRO NIF emisor" : $"{DeOtroNif} facturas con OTRO NIF emisor");
                sb.Append(". Nadie las va a enviar: el envío busca las del NIF que tiene ahora la empresa. Pasa cuando se ");
                sb.Append("cambia el NIF después de haber facturado.");
            }

            // The last reason goes after two line breaks, set apart from the list of counts.
            if (Motivo.Length > 0)
            {
                sb.Append("\n\nÚltimo motivo: ").Append(Motivo);
            }

            sb.Append("\n\nPara verlas: Tablas > Empresas > VERI*FACTU > \"Ver registros y comprobar la cadena…\".");

            return sb.ToString();
        }
    }
}
