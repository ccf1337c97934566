using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvaDor.Shared.Licencias;

/// <summary>
/// Reglas que deciden, sin acceder a la red, la situación de la licencia a partir del
/// fichero de licencia y del reconocimiento guardados.
/// </summary>
public static class ReglasLicencia
{
  public static SituacionLicencia Evaluar(
      string? textoLicencia, string? textoActivacion, string huella, DateOnly fechaPublicacionVersion,
      DateOnly hoy, IReadOnlyDictionary<string, string> claves)
  {
    // Only an absent or blank licence gives free mode; any other text must pass the signature
    // check below.
    if (string.IsNullOrWhiteSpace(textoLicencia))
    {
      return new SituacionLicencia(
          EstadoLicencia.SinLicencia, false, false, null, null,
          "Versión gratuita: puedes usar todo el programa menos emitir facturas de cliente. Para facturar, carga una licencia.");
    }

    // The order of the checks sets priority: an invalid licence hides every later state, and an
    // expired demo or an uncovered version is reported before any activation problem.
    if (!TextoFirmado.TryLeerLicencia(textoLicencia, claves, out DatosLicencia licencia, out string? motivo))
    {
      return new SituacionLicencia(
          EstadoLicencia.NoValida, false, false, null, null,
          "La licencia guardada no es válida. " + motivo);
    }

    // A demo is checked against its own expiry date; a paid licence is checked instead against the
    // release date of this version, so a paid licence never expires by calendar date here.
    if (licencia.EsDemo && hoy > licencia.Caduca!.Value)
    {
      return new SituacionLicencia(
          EstadoLicencia.DemoCaducada, false, true, licencia, null,
          $"La demostración terminó el {licencia.Caduca:dd/MM/yyyy}. Pide la licencia a tu distribuidor: {licencia.Distribuidor}.");
    }

    // The release date must not pass the updates date: a version published on 10/03 with updates
    // up to 09/03 is refused, while one published on 09/03 is covered.
    if (!licencia.EsDemo && fechaPublicacionVersion > licencia.ActualizacionesHasta!.Value)
    {
      return new SituacionLicencia(
          EstadoLicencia.VersionNoCubierta, false, false, licencia, null,
          $"Esta versión se publicó el {fechaPublicacionVersion:dd/MM/yyyy} y tu licencia cubre las publicadas hasta el {licencia.ActualizacionesHasta:dd/MM/yyyy}. Renueva las actualizaciones con tu distribuidor ({licencia.Distribuidor}) " +
          "o vuelve a instalar la versión anterior: con ella sigues facturando.");
    }

    // A missing, unreadable or unsigned activation, one for another licence, or one for another
    // machine fingerprint (compared ignoring case) all count as not activated on this machine.
    if (!TextoFirmado.TryLeerActivacion(textoActivacion, claves, out DatosActivacion activacion, out _) ||
        activacion.Licencia != licencia.Id ||
        !string.Equals(activacion.Huella, huella, StringComparison.OrdinalIgnoreCase))
    {
      return new SituacionLicencia(
          EstadoLicencia.PendienteActivar, false, licencia.EsDemo, licencia, null,
          "Hay que activar la licencia en este equipo. Necesita conexión a internet solo un momento.");
    }

    // The activation stays valid through its ValidaHasta day itself and lapses only the day after.
    if (hoy > activacion.ValidaHasta)
    {
      return new SituacionLicencia(
          EstadoLicencia.ActivacionCaducada, false, licencia.EsDemo, licencia, activacion.ValidaHasta,
          $"Este equipo lleva demasiado tiempo sin conectar con el servicio de licencias (desde antes del {activacion.ValidaHasta:dd/MM/yyyy}). Conéctalo a internet para seguir facturando.");
    }

    if (!licencia.EsDemo)
    {
      return new SituacionLicencia(
          EstadoLicencia.Activa, true, false, licencia, activacion.ValidaHasta,
          $"Licencia {licencia.Id} de {licencia.Titular}. Actualizaciones hasta el {licencia.ActualizacionesHasta:dd/MM/yyyy}.");
    }

    return new SituacionLicencia(
        EstadoLicencia.Demo, true, true, licencia, activacion.ValidaHasta,
        $"Demostración hasta el {licencia.Caduca:dd/MM/yyyy}. Solo factura en empresas en entorno de Pruebas: sin validez fiscal.");
  }

  /// <summary>
  /// Si la situación permite emitir una factura en la empresa indicada: una demostración
  /// solo factura en empresas en modo oficial y en entorno de Pruebas.
  /// </summary>
  public static bool PuedeEmitirFactura(
      SituacionLicencia s, bool empresaEnModoOficial, bool empresaEnEntornoPruebas) =>
      s.PuedeFacturar && (!s.SoloEntornoPruebas || (empresaEnModoOficial && empresaEnEntornoPruebas));
}

/// <summary>
/// La respuesta del servicio de licencias a una petición de activación.
/// </summary>
public sealed record RespuestaActivacion(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("activacion")] string? Activacion,
    [property: JsonPropertyName("licencia")] string? Licencia,
    [property: JsonPropertyName("valida_hasta")] string? ValidaHasta,
    [property: JsonPropertyName("puestos")] int? Puestos,
    [property: JsonPropertyName("activados")] int? Activados,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("mensaje")] string? Mensaje,
    [property: JsonPropertyName("equipos")] IReadOnlyList<EquipoOcupado>? Equipos)
{
    /// <summary>
    /// El portal indica que la licencia ya no sirve: está revocada, anulada, cerrada,
    /// la demostración ha terminado o no se conoce.
    /// </summary>
    public bool LicenciaYaNoSirve => Error is "revocada" or "anulada" or "cerrada" or "demo_caducada" or "licencia_desconocida";

    /// <summary>
    /// La llamada al servicio no llegó a completarse.
    /// </summary>
    public bool SinConexion => Error == "sin_conexion";
}

/// <summary>
/// Un equipo donde ya hay activación de la licencia.
/// </summary>
public sealed record EquipoOcupado(
    [property: JsonPropertyName("equipo")] string Equipo,
    [property: JsonPropertyName("ultima")] string Ultima);

/// <summary>
/// La llamada al servicio de licencias para activar la licencia en este equipo.
/// </summary>
public sealed class ClienteLicencias
{
  private HttpClient _http;
  private string _urlPortal;

  public ClienteLicencias(HttpClient http, string urlPortal = "https://portal-licencias.example")
  {
    _http = http;
    _urlPortal = urlPortal;
  }

  /// <summary>
  /// Pide a <c>POST /api/v1/activar</c> que active esta licencia en este equipo, con
  /// <c>licencia, huella, equipo, version, so</c> en el cuerpo.
  /// <para>
  /// La llamada queda limitada por <c>ConfiguracionLicencias.TiempoMaximoLlamada</c>. Un
  /// fallo de red, una espera agotada, una cancelación o una respuesta que no se entiende
  /// devuelven un resultado negativo <c>sin_conexion</c>, sin lanzar excepción.
  /// </para>
  /// </summary>
  /// <returns>La respuesta del servicio o <c>sin_conexion</c>.</returns>
  public async Task<RespuestaActivacion> ActivarAsync(
      string licencia, string huella, string equipo, string version, CancellationToken ct = default)
  {
    using CancellationTokenSource limite = CancellationTokenSource
        .CreateLinkedTokenSource(ct);
    // The overall limit covers both sending the request and reading the body; the caller's token
    // can still cancel earlier.
    limite.CancelAfter(ConfiguracionLicencias.TiempoMaximoLlamada);
    try
    {
      using HttpResponseMessage resp = await _http
          .PostAsJsonAsync(
              _urlPortal.TrimEnd('/') + "/api/v1/activar",
              new
              {
                licencia,
                huella,
                equipo,
                version,
                so = HuellaEquipo.SistemaOperativo()
              },
              limite.Token)
          .ConfigureAwait(false);
      RespuestaActivacion? respuesta = await resp.Content
          .ReadFromJsonAsync<RespuestaActivacion>(limite.Token)
          .ConfigureAwait(false);
      // A body that deserialises to null is reported as sin_conexion as well.
      return respuesta
          ?? Sin("El servicio de licencias devolvió una respuesta vacía.");
    }
    catch (Exception ex) when
        (ex is HttpRequestException or TaskCanceledException or OperationCanceledException
          or JsonException or NotSupportedException)
    {
      // No hay internet o el servicio está parado: no pasa nada.
      return Sin(
          "No se ha podido conectar con el servicio de licencias. " +
          "Se volverá a intentar más tarde.");
    }
  }

  /// <summary>
  /// Built with Error set to "sin_conexion" so that SinConexion is true and LicenciaYaNoSirve is
  /// false.
  /// </summary>
  private static RespuestaActivacion Sin(string mensaje) => new(false, null, null, null, null, null,
      "sin_conexion", mensaje, null);

}

/// <summary>
/// La gestión de la licencia del programa, sobre <see cref="ClienteLicencias"/> y el
/// <see cref="IAlmacenLicencia"/>: carga de licencias nuevas, activación en este equipo
/// y consulta de la situación actual.
/// </summary>
public sealed class LicenciaService
{
  private IAlmacenLicencia _almacen;
  private ClienteLicencias _cliente;
  private DateOnly _fechaPublicacionVersion;
  private string _versionPrograma;
  private readonly IReadOnlyDictionary<string, string> _claves;
  private readonly Func<DateOnly> _hoy;
  private readonly string _huella;

  public LicenciaService(
      IAlmacenLicencia almacen, ClienteLicencias cliente, DateOnly fechaPublicacionVersion, string versionPrograma,
      IReadOnlyDictionary<string, string>? claves = null, Func<DateOnly>? hoy = null,
      string? huella = null)
  {
    _almacen = almacen;
    _cliente = cliente;
    _fechaPublicacionVersion = fechaPublicacionVersion;
    _versionPrograma = versionPrograma;
    _claves = claves ?? ConfiguracionLicencias.ClavesPublicas;
    // Today is the local date; a hoy delegate can be supplied to fix the date.
    _hoy = hoy ?? (() => DateOnly.FromDateTime(DateTime.Now));
    _huella = huella ?? HuellaEquipo.Calcular();
  }

  /// <summary>
  /// El mensaje del portal cuando la última activación falló.
  /// </summary>
  public string? UltimoAvisoPortal
  {
    get;
    private set;
  }

  /// <summary>
  /// Los equipos donde ya hay activación de la licencia, de la última respuesta.
  /// </summary>
  public IReadOnlyList<EquipoOcupado>? EquiposOcupados
  {
    get;
    private set;
  }

  /// <summary>
  /// La última respuesta del portal, con los puestos y los equipos en uso.
  /// </summary>
  public RespuestaActivacion? UltimaRespuesta
  {
    get;
    private set;
  }

  /// <summary>
  /// El estado en este instante, sin acceder a Internet.
  /// </summary>
  public SituacionLicencia Situacion() =>
      ReglasLicencia.Evaluar(
          _almacen.LeerLicencia(),
          _almacen.LeerActivacion(),
          _huella,
          _fechaPublicacionVersion,
          _hoy(),
          _claves);

  /// <summary>
  /// Acepta un fichero de licencia. Si no se puede leer o la firma no es válida, se
  /// rechaza y devuelve el motivo y la situación actual. Si es válido, se guarda —si es
  /// de otra licencia, se borra la activación anterior— y se intenta activar enseguida
  /// en este equipo.
  /// </summary>
  public async Task<(bool Aceptada, string? Porque, SituacionLicencia Estado)>
      CargarLicenciaAsync(string texto, CancellationToken ct = default)
  {
    // A null text becomes empty and is rejected by the read below; trimming means the stored text
    // is the trimmed text.
    texto = texto?.Trim() ?? "";
    if (!TextoFirmado.TryLeerLicencia(texto, _claves, out DatosLicencia nueva, out string? motivo))
    {
      return (false, motivo, Situacion());
    }

    // Clearing the activation only when the licence Id changes keeps the activation when the same
    // licence is loaded again.
    if (TextoFirmado.TryLeerLicencia(
        _almacen.LeerLicencia(), _claves, out DatosLicencia anterior, out _) &&
        anterior.Id != nueva.Id)
    {
      // An activation belongs to one licence; keeping the old one after a licence change would
      // only make Evaluar answer SinActivar.
      _almacen.GuardarActivacion(null);
    }

    _almacen.GuardarLicencia(texto);
    // Forced, so a freshly loaded licence is always sent for activation, even when the current
    // state would not ask for it.
    SituacionLicencia situacion = await SincronizarAsync(forzar: true, ct).ConfigureAwait(false);
    return (
        true,
        UltimoAvisoPortal ?? situacion.Mensaje,
        situacion);
  }

  /// <summary>
  /// Si hay licencia y hace falta activar (o se fuerza), llama al servicio. Una
  /// respuesta correcta guarda la licencia renovada y el nuevo reconocimiento; una
  /// licencia que ya no sirve borra la activación. Devuelve la situación resultante.
  /// </summary>
  public async Task<SituacionLicencia> SincronizarAsync(
      bool forzar = false, CancellationToken ct = default)
  {
    // Cleared first so that an early return leaves no response from an earlier call.
    UltimaRespuesta = null;
    SituacionLicencia actual = Situacion();
    // Without a readable licence there is nothing to send; unless forced, the service is called
    // only when the situation says it needs activating.
    if (actual.Licencia is null ||
        (!forzar && !actual.NecesitaActivar(_hoy())))
    {
      return actual;
    }

    RespuestaActivacion respuesta = await _cliente
        .ActivarAsync(
            _almacen.LeerLicencia(),
            _huella,
            HuellaEquipo.NombreEquipo(),
            _versionPrograma,
            ct)
        .ConfigureAwait(false);
    UltimaRespuesta = respuesta;
    // A network failure also comes here as a non-Ok response, so its text becomes the notice too.
    UltimoAvisoPortal = respuesta.Ok ? null : respuesta.Mensaje;
    EquiposOcupados = respuesta.Equipos;
    if (respuesta.Ok)
    {
      // The renewed licence replaces the stored one only if it has the same Id and was issued no
      // earlier, so a response cannot swap in another licence or roll back to an older issue.
      if (TextoFirmado.TryLeerLicencia(respuesta.Licencia, _claves, out DatosLicencia recibida, out _) &&
          TextoFirmado.TryLeerLicencia(
              _almacen.LeerLicencia(), _claves, out DatosLicencia guardada, out _) &&
          recibida.Id == guardada.Id
          && recibida.Emitida >= guardada.Emitida)
      {
        _almacen.GuardarLicencia(respuesta.Licencia);
      }

      // Only a correctly signed activation is stored; an Ok response without one leaves the stored
      // activation unchanged.
      if (TextoFirmado.TryLeerActivacion(respuesta.Activacion, _claves, out _, out _))
      {
        _almacen.GuardarActivacion(respuesta.Activacion);
      }
    }
    else if (respuesta.LicenciaYaNoSirve)
    {
      _almacen.GuardarActivacion(null);
    }

    // The state is evaluated again from storage, so it reflects whatever was just saved.
    return Situacion();
  }

  /// <summary>
  /// ¿La licencia guardada cubre una versión publicada en la fecha indicada? Cualquier
  /// demostración la cubre; una licencia de pago, si la fecha no pasa de la de sus
  /// actualizaciones.
  /// </summary>
  public bool CubreVersion(DateOnly fechaPublicacionNueva)
  {
    if (TextoFirmado.TryLeerLicencia(
        _almacen.LeerLicencia(), _claves, out DatosLicencia licencia, out _))
    {
      // A licence that does not read or verify covers no version.
      return licencia.EsDemo || fechaPublicacionNueva <= licencia.ActualizacionesHasta!.Value;
    }

    return false;
  }

}

/// <summary>
/// El fichero de reconocimiento guardado en disco, por defecto en la carpeta de datos
/// de aplicación del usuario. Solo se guarda, se lee y se borra.
/// </summary>
public sealed class ArchivoActivacion
{
  private readonly string _ruta;

  public ArchivoActivacion(string? carpeta = null) =>
      _ruta = Path.Combine(
          carpeta ?? Path.Combine(
              Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
              "SolvaDor"),
          "activacion.lic");

  /// <summary>
  /// El contenido guardado, o <c>null</c> si no existe el fichero. No lo verifica.
  /// </summary>
  public string? Leer() =>
      File.Exists(_ruta) ? File.ReadAllText(_ruta).Trim() : null;

  public void Guardar(string? texto)
  {
    // A null text deletes the file, which Leer then reports as null; deleting when there is no
    // file does nothing.
    if (texto is null)
    {
      if (File.Exists(_ruta))
      {
        File.Delete(_ruta);
      }

      return;
    }

    // The folder is created first because the default folder under ApplicationData may not exist
    // yet.
    Directory.CreateDirectory(Path.GetDirectoryName(_ruta)!);
    File.WriteAllText(_ruta, texto);
  }

}
