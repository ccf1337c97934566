using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Licencias.Repositories;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Licencias;

namespace SolvaDor.Modules.Licencias.Services;

/// <summary>
/// Guardián de la licencia comercial del programa.
/// 
/// Guarda el Servicio de licencias ya hecho (<see cref="Servicio"/>), con un almacén que
/// recuerda la licencia y la activación leídas hasta que se le pide olvidarlas
/// (<see cref="Releer"/>). Quien cambie la licencia, la sincronice o la cargue lo declara
/// (<see cref="Cambio"/>).
/// </summary>
public static class LicenciaDelPrograma
{
    /// <summary>Fecha de publicación de esta versión (Verifactu).</summary>
    public static DateOnly FechaPublicacion
    {
        get { return VersionSistemaInformatico.FechaPublicacion; }
    }

    /// <summary>El Servicio de esta máquina: se crea la primera vez que se pide y se conserva.</summary>
    public static LicenciaService Servicio
    {
        get
        {
            lock (Cerrojo)
            {
                // The service is created only once, under the lock, so every caller shares the
                // same caching store and Releer reaches it.
                if (_servicio is null)
                {
                    // El almacén recuerda lo leído hasta que se le pide olvidarlo (Releer).
                    _almacen = new AlmacenRecordado(new AlmacenLicenciaEnPermisos());
                    _servicio = new LicenciaService(_almacen,
                        new ClienteLicencias(Http, "https://licencias.example"),
                        VersionSistemaInformatico.FechaPublicacion, "1.1.000", null, null, null);
                }
                return _servicio;
            }
        }
    }

    /// <summary>
    /// Solo para las pruebas: fija un Servicio hecho a mano sobre el almacén dado, que se
    /// envuelve en uno que recuerda lo leído.
    /// </summary>
    public static void UsarParaPruebas(IAlmacenLicencia almacen, Func<IAlmacenLicencia, LicenciaService> crear)
    {
        lock (Cerrojo)
        {
            _almacen = new AlmacenRecordado(almacen);
            // The test service is built on the caching wrapper and not on the raw store, so Releer
            // behaves in tests as it does in production.
            _servicio = crear(_almacen);
        }
    }

    /// <summary>
    /// La situación de la licencia según el Servicio; si no se puede calcular, una situación
    /// no válida con el motivo.
    /// </summary>
    public static SituacionLicencia Situacion()
    {
        try
        {
            return Servicio.Situacion();
        }
        catch (Exception ex)
        {
            // Any failure while reading, including a broken table or a bad connection, becomes a
            // NoValida state with the reason, so callers never have to handle exceptions from the
            // licence check.
            return new SituacionLicencia(EstadoLicencia.NoValida, false, false, null, null,
                $"La licencia guardada no es válida. No se ha podido leer: {ex.Message}");
        }
    }

    /// <summary>
    /// Olvida la licencia y su activación recordadas, para que se lean de nuevo. Se queda el
    /// mismo Servicio: lo que se olvida es lo recordado por su almacén.
    /// </summary>
    public static void Releer()
    {
        lock (Cerrojo)
        {
            var almacen = _almacen;
            if (almacen is not null) almacen.Olvidar();
        }
    }

    /// <summary>
    /// El aviso de que no se pueden emitir facturas ahora mismo, o <b>null</b> si se pueden.
    /// Si hay aviso, se relee la licencia y se vuelve a comprobar.
    /// </summary>
    public static string? PorQueNoSePuedeFacturar(bool empresaEnModoOficial, bool empresaEnEntornoPruebas)
    {
        var situacion = Situacion();
        var motivo = TextosLicencia.PorQueNoSePuedeFacturar(
            situacion, FechaPublicacion, empresaEnModoOficial, empresaEnEntornoPruebas);

        // Antes de avisar, se comprueba con los datos de ahora.
        if (motivo is not null)
        {
            // The first check may have used a cached licence that another workstation has since
            // changed, so the warning is given only if a fresh read confirms it.
            Releer();
            motivo = TextosLicencia.PorQueNoSePuedeFacturar(
                Situacion(), FechaPublicacion, empresaEnModoOficial, empresaEnEntornoPruebas);
        }
        return motivo;
    }

    /// <summary>Relee la licencia y da el aviso de por qué no es posible pasar la empresa a producción, o <b>null</b> si sí.</summary>
    public static string? PorQueNoSePuedePasarAProduccion()
    {
        Releer();
        return TextosLicencia.PorQueNoSePuedePasarAProduccion(Situacion());
    }

    /// <summary>Arranca una sincronización en segundo plano si no hay otra en marcha; los errores se ignoran.</summary>
    public static void SincronizarEnSegundoPlano()
    {
        // The flag is swapped atomically, so two callers can't both start a sync. It is cleared in
        // the finally block below, and a sync that throws must not block later ones.
        if (Interlocked.Exchange(ref _sincronizando, 1) == 1) return; // ya hay una en marcha

        _ = Task.Run(async () =>
        {
            try { await SincronizarAsync(false).ConfigureAwait(false); }
            catch { }
            finally { Interlocked.Exchange(ref _sincronizando, 0); }
        });
    }

    /// <summary>
    /// Relee la licencia, sincroniza con el servicio central (si corresponde o si se fuerza),
    /// anota la respuesta en la vitácora y declara el cambio.
    /// </summary>
    public static async Task<SituacionLicencia> SincronizarAsync(bool forzar)
    {
        var servicio = Servicio;
        // Releer runs after Servicio is taken, so the sync starts from what is actually stored now
        // and not from what an earlier caller cached.
        Releer();
        var situacion = await servicio.SincronizarAsync(forzar).ConfigureAwait(false);
        ApuntarRespuesta(servicio.UltimaRespuesta, situacion);
        // Cambio is raised even when the sync fails without an exception, so listeners redraw
        // whatever state came back.
        Cambio?.Invoke();
        return situacion;
    }

    /// <summary>Carga una licencia y declara el cambio. Ok=false y Mensaje con el problema si no vale.</summary>
    public static async Task<(bool Ok, string Mensaje, SituacionLicencia Situacion)> CargarAsync(string texto)
    {
        var servicio = Servicio;
        Releer();
        var (ok, mensaje, situacion) = await servicio.CargarLicenciaAsync(texto).ConfigureAwait(false);
        if (ok && situacion.Licencia is { } l)
            Vitacora($"Licencia cargada: {l.Id} ({l.Tipo}) de {l.Titular} ({l.Nif}), " +
                     $"{l.Puestos} puesto(s), distribuidor {l.Distribuidor}.");
        if (ok) ApuntarRespuesta(servicio.UltimaRespuesta, situacion);
        // Cambio is raised even when the load is rejected, because the store was read again before
        // loading and the displayed state may have changed.
        Cambio?.Invoke();
        return (ok, mensaje, situacion);
    }

    /// <summary>
    /// Anota en la vitácora el resultado de una activación que el servidor ha contestado.
    /// Sin respuesta o sin conexión no se anota nada.
    /// </summary>
    private static void ApuntarRespuesta(RespuestaActivacion respuesta, SituacionLicencia situacion)
    {
        // A reply without a connection says nothing about this workstation, so it is not logged.
        if (respuesta is null || respuesta.SinConexion) return;

        var id = situacion.Licencia?.Id ?? "?";
        if (respuesta.Ok)
        {
            var hasta = situacion.ActivacionHasta?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "?";
            Vitacora($"Licencia {id}: activación correcta de este equipo ({HuellaEquipo.NombreEquipo()}) hasta el {hasta}.");
        }
        else
            Vitacora($"Licencia {id}: el servicio de licencias ha rechazado la activación de este equipo " +
                     $"({HuellaEquipo.NombreEquipo()}). error={respuesta.Error}. {respuesta.Mensaje}");
    }

    /// <summary>Anota en la vitácora; si no se puede, da igual.</summary>
    private static void Vitacora(string texto)
    {
        try { new AccessVitacoraRepository().RegistrarLicencia(texto); }
        catch { /* la vitácora es solo un registro */ }
    }

    // ---------------------------------------------------------------- estado interno ---

    private static readonly object Cerrojo = new();
    private static LicenciaService? _servicio;
    private static AlmacenRecordado? _almacen;
    private static int _sincronizando;

    /// <summary>
    /// Almacén que envuelve a otro y recuerda la licencia y la activación leídas (o guardadas)
    /// hasta que se le pide olvidarlas.
    /// </summary>
    private sealed class AlmacenRecordado : IAlmacenLicencia
    {
        public AlmacenRecordado(IAlmacenLicencia real) => _real = real;

        /// <summary>Olvida la licencia y la activación recordadas.</summary>
        public void Olvidar()
        {
            lock (_cerrojo) { _hayLicencia = false; _hayActivacion = false; }
        }

        /// <inheritdoc/>
        public string? LeerLicencia()
        {
            lock (_cerrojo)
            {
                if (!_hayLicencia) { _licencia = _real.LeerLicencia(); _hayLicencia = true; }
                return _licencia;
            }
        }

        /// <inheritdoc/>
        public void GuardarLicencia(string? texto)
        {
            lock (_cerrojo)
            {
                // The cached copy is invalidated first, so if the write below throws, the next
                // read goes back to the real store instead of returning a stale value.
                _hayLicencia = false;
                _real.GuardarLicencia(texto);
                // The cache holds the same trimmed text, or null for blank, that the real store's
                // reader would return, so a later read without Olvidar matches a fresh read.
                _licencia = string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
                _hayLicencia = true;
            }
        }

        public string? LeerActivacion()
        {
            lock (_cerrojo)
            {
                if (!_hayActivacion) { _activacion = _real.LeerActivacion(); _hayActivacion = true; }
                return _activacion;
            }
        }

        public void GuardarActivacion(string? texto)
        {
            lock (_cerrojo)
            {
                // The cached copy is invalidated first, so a failed write leaves nothing stale
                // behind.
                _hayActivacion = false;
                _real.GuardarActivacion(texto);
                _activacion  = texto;
                _hayActivacion = true;
            }
        }

        private readonly IAlmacenLicencia _real;
        private readonly object _cerrojo = new();
        private bool _hayLicencia;
        private bool _hayActivacion;
        private string? _licencia;
        private string? _activacion;
    }

    /// <summary>Cliente HTTP del Servicio.</summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = ConfiguracionLicencias.TiempoMaximoLlamada,
    };

    /// <summary>Siempre <c>false</c>.</summary>
    public static readonly bool EnUso = false;

    /// <summary>
    /// Se avisa cuando cambia la licencia (al sincronizar o al cargar), para que el resto de la
    /// aplicación no siga pintando un juicio de antes.
    /// </summary>
    public static event Action? Cambio;
}
