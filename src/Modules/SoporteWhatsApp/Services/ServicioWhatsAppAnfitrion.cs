using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SolvaDor.Modules.Seguridad.Repositories;
using SolvaDor.Modules.SoporteWhatsApp.Repositories;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.SoporteWhatsApp;

namespace SolvaDor.Modules.SoporteWhatsApp.Services;

// Servicio que atiende el soporte por WhatsApp de una empresa: lee la
// configuración de la base, recoge los mensajes por el relé, contesta por
// la API de Meta y deja constancia de lo que pasa en un fichero de traza.
public sealed class ServicioWhatsAppAnfitrion
{
    /// <summary>
    /// Once the log exceeds this many bytes (1 MiB), the next write renames it to ".anterior" and
    /// starts a new file, so at most about two files' worth stays on disk.
    /// </summary>
    const Int64 TamanoMaximoTraza = 1048576;

    readonly String _rutaTraza;
    readonly Object _candadoTraza = new Object();

    public ServicioWhatsAppAnfitrion(String codigoEmpresa)
    {
        String carpeta = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorneMex");
        System.IO.Directory.CreateDirectory(carpeta);

        // Every character other than an ASCII letter or digit becomes '_', so a company code like
        // "A/B 1" gives "whatsapp_servicio_A_B_1.log" and can never escape the folder.
        _rutaTraza = System.IO.Path.Combine(carpeta, "whatsapp_servicio_" + Limpio(codigoEmpresa) + ".log");
    }

    // Dónde queda lo que este equipo ha ido contestando.
    public String RutaTraza => _rutaTraza;

    public void Traza(String texto)
    {
        lock (_candadoTraza)
        {
            // Any failure to rotate or write is swallowed: losing a log line must never stop the
            // polling loop.
            try
            {
                // Se mira aquí, dentro del mismo candado en el que se
                // escribe, y no se deja que vaya creciendo: de estar
                // encendido sin nadie delante podía crecer sin techo y
                // llenar el disco.
                if (System.IO.File.Exists(_rutaTraza) && new System.IO.FileInfo(_rutaTraza).Length > TamanoMaximoTraza)
                    System.IO.File.Move(_rutaTraza, _rutaTraza + ".anterior", overwrite: true);

                System.IO.File.AppendAllText(
                    _rutaTraza,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        + " " + texto + Environment.NewLine,
                    System.Text.Encoding.UTF8);
            }
            catch (Exception) { }
        }
    }

    // Una empresa que no está a la vista devuelve null.
    public static EmpresaInfo? BuscarEmpresa(String codigo)
        => new PermisosRepository().ObtenerEmpresas()
            .FirstOrDefault(e => String.Equals(e.Codigo?.Trim(), codigo.Trim(), StringComparison.OrdinalIgnoreCase));

    // Oye y contesta hasta que se pare.
    public async Task EjecutarAsync(EmpresaInfo empresa, CancellationToken cancelar)
    {
        AppSession.SetCompany(empresa);
        Traza("Arranca el servicio. Empresa: " + empresa.Codigo);

        var datos = new AccessSoporteWhatsAppRepository();
        var motor = new MotorSoporteWhatsApp(
            datos, LanguageService.T, CultureInfo.GetCultureInfo("es-ES"), null,
            excFallo => Traza("El motor no ha podido contestar: " + excFallo.GetType().Name
                + ": " + excFallo.Message),
            "WhatsApp");
        var envio = new EnvioDocumentoWhatsApp(null);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        // El estado que se apunta, para que de la traza salgan los cambios
        // y no cada ronda.
        String? ultimoEstado = null;

        // Time of the last round that actually served someone; PlanRecogida uses it to choose how
        // long to wait before the next poll.
        DateTime? ultimoMensaje = null;

        while (!cancelar.IsCancellationRequested)
        {
            // Default wait when the service is off or misconfigured; only a completed round
            // replaces it with a computed wait.
            TimeSpan descanso = PlanRecogida.EnSilencio;
            try
            {
                var config = datos.LeerConfiguracionServicio();
                if (!config.Activo)
                {
                    EstadoUnico("Parado: la casilla de la empresa está sin marcar.");
                }
                else if (config.Problema() is { } fallo)
                {
                    EstadoUnico("Parado: " + fallo);
                }
                else
                {
                    // The clients are rebuilt every round from freshly read settings, so changes
                    // in the Configuracion row take effect on the next poll without a restart.
                    var releNuevo = new ClienteReleWhatsApp(http, config.UrlRele, config.ClaveRele);
                    var meta = new ClienteMetaWhatsApp(http, config.PhoneNumberId, config.TokenMeta,
                        ClienteMetaWhatsApp.DireccionEfectiva());
                    // The secret is trimmed here even though LeerConfiguracionServicio already
                    // trims it.
                    var servicio = new ServicioWhatsApp(releNuevo, meta, datos, motor, envio.EnviarAsync,
                        config.SecretoMeta.Trim(), config.PhoneNumberId,
                        LanguageService.T, Traza, null, null);

                    var resumen = await servicio.CicloAsync(cancelar);
                    EstadoUnico("Funcionando.");
                    if (resumen.Atendidos > 0) ultimoMensaje = DateTime.Now;

                    descanso = PlanRecogida.Espera(ultimoMensaje, DateTime.Now, resumen.Fallo);
                }
            }
            catch (OperationCanceledException) when (cancelar.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exc)
            {
                EstadoUnico("Sin servicio: " + exc.GetType().Name + ": " + exc.Message);
                // After an unexpected error the next attempt waits the failure interval rather
                // than the normal one.
                descanso = PlanRecogida.TrasUnFallo;
            }

            // Cancelling during the wait ends the loop at once instead of waiting out the
            // interval.
            try { await Task.Delay(descanso, cancelar); }
            catch (OperationCanceledException) { break; }
        }

        Traza("Se para el servicio.");

        void EstadoUnico(String estado)
        {
            // Repeated identical states are not logged, so an inactive service writes one line and
            // not one per round.
            if (estado == ultimoEstado) return;
            ultimoEstado = estado;
            Traza(estado);
        }
    }

    static String Limpio(String texto)
    {
        var b = new System.Text.StringBuilder(texto.Length);
        foreach (Char caracter in texto)
            b.Append(Char.IsAsciiLetterOrDigit(caracter) ? caracter : '_');
        return b.ToString();
    }
}
