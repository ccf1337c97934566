using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using Vosk;

namespace SolvaDor.Modules.Asistente.Services
{
    /// <summary>
    /// Reconocimiento de voz <b>sin conexión</b> (Vosk, con el modelo español
    /// <c>vosk-model-small-es-0.42</c>).
    ///
    /// <para>
    /// Pulsar el micrófono arranca la escucha y pulsar otra vez la para; lo lee
    /// hasta ese momento o hasta 15 s (lo que antes ocurra).
    /// </para>
    /// </summary>
    public static class ReconocimientoVozService {
        /// <summary>
        /// Carpeta con el modelo, <b>relativa a la carpeta de la aplicación</b>.
        /// </summary>
        private const string CarpetaModeloRelativa = "Modules/Asistente/VoskModel/vosk-model-small-es-0.42";

        /// <summary>
        /// Both capture backends and the recognizer are built with this rate, so all three must
        /// stay in step.
        /// </summary>
        private const int FrecuenciaMuestreoHz = 16000;

        /// <summary>Límite de seguridad: esta versión no corta el bucle al detectar silencio, sólo a la pulsación del usuario, así que nunca debe poder grabar eternamente por un descuido.</summary>
        private const int DuracionMaximaSegundos = 15;

        private static readonly object _bloqueoModelo = new();
        private static Model _modelo;
        private static bool _intentoCargaFallido;
        private static string _ultimoErrorCarga;

        /// <summary>
        /// Resolved against the application folder, not the working directory, so launching from
        /// elsewhere still finds the model.
        /// </summary>
        private static string RutaModelo => Path.Combine(AppContext.BaseDirectory, CarpetaModeloRelativa);

        /// <summary>
        /// Si la carpeta del modelo está en disco.
        /// </summary>
        public static bool ModeloDisponible => Directory.Exists(RutaModelo);

        /// <summary>
        /// Carga el modelo en segundo plano, sin propagar nada, si está en disco.
        /// </summary>
        public static void PrecargarSiConfiguradoEnSegundoPlano() {
            if (!ModeloDisponible) {
                return;
            }
            // Fire-and-forget: any exception is swallowed here, and a failed load is recorded and
            // reported by EscucharAsync instead.
            _ = Task.Run(() => {
                try { AsegurarModeloCargado(); } catch { /* solo calentar */ }
            });
        }

        private static Model AsegurarModeloCargado() {
            // The lock keeps the background preload and a first listen from building two models at
            // the same time.
            lock (_bloqueoModelo) {
                if (_modelo != null) return _modelo;
                // A failed load is never retried in this process; later calls rethrow the saved
                // message without touching the disk again.
                if (_intentoCargaFallido)
                    throw new InvalidOperationException(_ultimoErrorCarga ?? "No se ha podido cargar el modelo de reconocimiento de voz.");

                try {
                    // -1 silences Vosk's own logging before the model loads.
                    Vosk.Vosk.SetLogLevel(-1);
                    _modelo = new Model(RutaModelo);
                    return _modelo;
                } catch (Exception ex) {
                    // The flag and message are set before throwing, so every later call reports
                    // the same cause.
                    _intentoCargaFallido = true;
                    _ultimoErrorCarga = $"No se ha podido cargar el modelo de reconocimiento de voz de \"{RutaModelo}\". Motivo: {ex.Message}";
                    throw new InvalidOperationException(_ultimoErrorCarga, ex);
                }
            }
        }

        public sealed class ResultadoEscucha {
            public bool Exito { get; init; }
            public string Texto { get; init; }
            public string Error { get; init; }
        }

        /// <summary>
        /// Escucha hasta que se cancele <paramref name="cancelacionUsuario"/> (el usuario
        /// vuelve a pulsar el micrófono) o hasta 15 s, lo que ocurra antes, y devuelve la
        /// frase reconocida al completo.
        /// </summary>
        public static async Task<ResultadoEscucha> EscucharAsync(CancellationToken cancelacionUsuario) {
            // Checked before loading, so a missing folder gets an install hint rather than a
            // load-failure message.
            if (!ModeloDisponible)
                return new ResultadoEscucha { Exito = false, Error = "Todavía no se ha instalado el modelo de reconocimiento de voz en español. Descárgalo y colócalo en \"Modules/Asistente/VoskModel/vosk-model-small-es-0.42\" (ver CAMBIOS_release479.md para el enlace exacto)." };

            Model modelo;
            try {
                modelo = AsegurarModeloCargado();
            } catch (Exception ex) {
                return new ResultadoEscucha { Exito = false, Error = ex.Message };
            }

            // The 15 s cap runs from here, including the time to build the recognizer and open the
            // microphone.
            using var limiteDuracion = new CancellationTokenSource(TimeSpan.FromSeconds(DuracionMaximaSegundos));
            // Either the user's second press or the 15 s cap ends the read loop.
            using var combinado      = CancellationTokenSource.CreateLinkedTokenSource(cancelacionUsuario, limiteDuracion.Token);

            try {
                using var recognizer = new VoskRecognizer(modelo, FrecuenciaMuestreoHz);

                // La captura de audio de esta plataforma: NAudio.WinMM en Windows y
                // ALSA en Linux (CapturaAudioLinuxAlsa, más abajo).
                ICapturaAudio captura = System.OperatingSystem.IsWindows()
                    ? new CapturaAudioWindowsNAudio(FrecuenciaMuestreoHz)
                    : new CapturaAudioLinuxAlsa(FrecuenciaMuestreoHz);

                // Capture and recognition run off the calling thread; the capture is always
                // disposed when the loop ends or throws.
                await Task.Run(() => {
                    using (captura) {
                        captura.Iniciar();
                        foreach (var bloque in captura.LeerMientras(combinado.Token))
                            recognizer.AcceptWaveform(bloque, bloque.Length);
                    }
                }).ConfigureAwait(false);

                // FinalResult flushes whatever audio is still pending, so speech right up to the
                // stop is included.
                string texto = ExtraerCampoTexto(recognizer.FinalResult());
                if (string.IsNullOrWhiteSpace(texto))
                    return new ResultadoEscucha { Exito = false, Error = "No he entendido nada. Prueba a hablar más despacio, cerca del micrófono, y sin ruido de fondo." };
                return new ResultadoEscucha { Exito = true, Texto = texto };
            } catch (Exception ex) {
                // «No se ha podido abrir el micrófono» (ningún micrófono conectado,
                // sin permiso, el dispositivo por defecto sin configurar...)
                // explicado al usuario.
                return new ResultadoEscucha { Exito = false, Error = $"No se ha podido grabar del micrófono. Motivo: {ex.Message}" };
            }
        }

        /// <summary>
        /// El campo <c>text</c> del JSON que devuelve Vosk; vacío si no lo hay o
        /// no se puede leer.
        /// </summary>
        private static string ExtraerCampoTexto(string json) {
            try {
                // Invalid or empty JSON falls through to an empty string, which the caller treats
                // as "nothing understood".
                using var documento = JsonDocument.Parse(json);
                if (documento.RootElement.TryGetProperty("text", out var texto))
                    return (texto.GetString() ?? "").Trim();
            } catch {
            }
            return "";
        }

        private interface ICapturaAudio : IDisposable {
            void Iniciar();
            IEnumerable<byte[]> LeerMientras(CancellationToken token);
        }

        /// <summary>
        /// Escucha de Windows con NAudio.WinMM.
        /// </summary>
        private sealed class CapturaAudioWindowsNAudio : ICapturaAudio {
            private readonly int _frecuencia;
            private WaveInEvent _waveIn;
            /// <summary>
            /// Filled from NAudio's callback thread and drained by LeerMientras; completing it is
            /// what ends the consumer loop.
            /// </summary>
            private readonly BlockingCollection<byte[]> _cola = new();

            public CapturaAudioWindowsNAudio(int frecuencia) { _frecuencia = frecuencia; }

            public void Iniciar() {
                _waveIn = new WaveInEvent { WaveFormat = new WaveFormat(_frecuencia, 16, 1), BufferMilliseconds = 100 };
                _waveIn.DataAvailable += (_, e) => {
                    // NAudio reuses its buffer, so each block is copied to exactly BytesRecorded
                    // bytes before queueing.
                    var kopio = new byte[e.BytesRecorded];
                    Array.Copy(e.Buffer, kopio, e.BytesRecorded);
                    if (!_cola.IsAddingCompleted) _cola.Add(kopio);
                };
                // Stopping completes the queue, letting GetConsumingEnumerable finish instead of
                // blocking forever.
                _waveIn.RecordingStopped += (_, _) => { if (!_cola.IsAddingCompleted) _cola.CompleteAdding(); };
                _waveIn.StartRecording();
            }

            public IEnumerable<byte[]> LeerMientras(CancellationToken token) {
                // Cancellation does not touch the queue directly: it stops recording, and the
                // resulting RecordingStopped ends the loop.
                using var _ = token.Register(() => { try { _waveIn?.StopRecording(); } catch { } });
                foreach (var bloque in _cola.GetConsumingEnumerable())
                    yield return bloque;
            }

            public void Dispose() {
                // Stop before Dispose; errors from stopping an already stopped device are ignored.
                try { _waveIn?.StopRecording(); } catch { }
                _waveIn?.Dispose();
            }
        }

        /// <summary>
        /// Escucha de Linux con ALSA (<c>libasound.so.2</c>) por P/Invoke.
        /// <c>LeerMientras</c> es un enumerador perezoso que comprueba el token entre
        /// una lectura y la siguiente.
        /// </summary>
        private sealed class CapturaAudioLinuxAlsa : ICapturaAudio {
            private const int SND_PCM_STREAM_CAPTURE = 1;
            private const int SND_PCM_FORMAT_S16_LE = 2;
            private const int SND_PCM_ACCESS_RW_INTERLEAVED = 3;

            /// <summary>Latencia pedida a ALSA: 200 ms.</summary>
            private const uint LatenciaMicrosegundos = 200000;

            [DllImport("libasound.so.2", EntryPoint = "snd_pcm_open", CallingConvention = CallingConvention.Cdecl)]
            private static extern int snd_pcm_open(out IntPtr pcm, string name, int stream, int mode);

            [DllImport("libasound.so.2", EntryPoint = "snd_pcm_set_params", CallingConvention = CallingConvention.Cdecl)]
            private static extern int snd_pcm_set_params(IntPtr pcm, int format, int access, uint channels, uint rate, int soft_resample, uint latency);

            [DllImport("libasound.so.2", EntryPoint = "snd_pcm_readi", CallingConvention = CallingConvention.Cdecl)]
            private static extern long snd_pcm_readi(IntPtr pcm, byte[] buffer, ulong size);

            [DllImport("libasound.so.2", EntryPoint = "snd_pcm_close", CallingConvention = CallingConvention.Cdecl)]
            private static extern int snd_pcm_close(IntPtr pcm);

            [DllImport("libasound.so.2", EntryPoint = "snd_pcm_recover", CallingConvention = CallingConvention.Cdecl)]
            private static extern int snd_pcm_recover(IntPtr pcm, int err, int silent);

            private readonly int _frecuencia;
            private IntPtr _pcm = IntPtr.Zero;

            public CapturaAudioLinuxAlsa(int frecuencia) { _frecuencia = frecuencia; }

            public void Iniciar() {
                // Opens ALSA's default capture device in blocking mode.
                int codigo = snd_pcm_open(out _pcm, "default", SND_PCM_STREAM_CAPTURE, 0);
                if (codigo != 0 || _pcm == IntPtr.Zero)
                    throw new InvalidOperationException($"No se ha podido abrir el micrófono en Linux (ALSA, código {codigo}). Comprueba que hay un micrófono configurado como dispositivo de captura predeterminado.");

                // Mono, 16-bit little-endian, with ALSA resampling allowed, to match what the
                // recognizer expects.
                codigo = snd_pcm_set_params(_pcm, SND_PCM_FORMAT_S16_LE, SND_PCM_ACCESS_RW_INTERLEAVED, 1, (uint)_frecuencia, 1, LatenciaMicrosegundos);
                if (codigo != 0) {
                    // The handle is closed and zeroed here so Dispose does not close it a second
                    // time.
                    snd_pcm_close(_pcm);
                    _pcm = IntPtr.Zero;
                    throw new InvalidOperationException($"No se ha podido configurar el micrófono en Linux (ALSA, código {codigo}).");
                }
            }

            public IEnumerable<byte[]> LeerMientras(CancellationToken token) {
                // One tenth of the rate: 16000 / 10 = 1600 samples, i.e. 3200 bytes at 2 bytes per
                // mono sample.
                int muestrasPorLectura = _frecuencia / 10; // 100 ms, 16 kHz mono s16
                var buffer = new byte[muestrasPorLectura * 2];

                // El buffer se reutiliza: quien consume cada bloque lo pasa a
                // AcceptWaveform antes de la siguiente lectura.
                while (!token.IsCancellationRequested) {
                    // Blocking read; the token is only checked between reads, so a stop takes
                    // effect within about one read.
                    long leidos = snd_pcm_readi(_pcm, buffer, (ulong)muestrasPorLectura);
                    if (leidos < 0)
                    {
                        int recuperado = snd_pcm_recover(_pcm, (int)leidos, 1);
                        if (recuperado < 0)
                            throw new InvalidOperationException($"Se ha perdido el micrófono en Linux (ALSA, código {recuperado}).");
                        continue;
                    }
                    if (leidos == 0) continue;

                    // Frames to bytes: one channel times 2 bytes, e.g. 1600 frames become 3200
                    // bytes.
                    int bytes = (int)leidos * 2;
                    // A full read hands out the shared buffer itself; a short read is copied so
                    // the block has exactly the bytes read.
                    if (bytes == buffer.Length)
                        yield return buffer;
                    else { var copia = new byte[bytes]; Array.Copy(buffer, copia, bytes); yield return copia; }
                }
            }

            public void Dispose() {
                if (_pcm != IntPtr.Zero) {
                    snd_pcm_close(_pcm);
                    _pcm = IntPtr.Zero;
                }
            }
        }
    }
}
