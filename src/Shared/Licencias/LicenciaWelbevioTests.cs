/*
 * Self-checking test harness for the licence layer that prints each failure and returns pass and
 * fail counts instead of throwing. It builds signed licence and activation texts with a P-256 key
 * created in memory, then runs five groups of checks in a fixed order: text format and signature,
 * business rules, invoice emission, machine fingerprint, and the licence service against a fake
 * HTTP portal. Firmar serializes a payload, signs those exact bytes and joins them into one text.
 * Licencia and Activacion supply default payloads that each check overrides field by field.
 * Evaluar pins the fingerprint, the fixed "today" and the key table, so rule checks vary only
 * licence, activation and version date.
 */
using System.Security.Cryptography;
using System.Text;

namespace SolvaDor.Shared.Licencias;

public static class LicenciaWelbevioTests
{
    /// <summary>
    /// Static counters shared by every check. Only Ejecutar resets them, so calling a check group
    /// on its own adds onto earlier totals, and concurrent runs would share the same counts.
    /// </summary>
    private static int _ok, _fallos;
    /// <summary>
    /// Records the outcome instead of throwing, so one failed check never stops the ones after it;
    /// only failures are printed, each with its description.
    /// </summary>
    private static void Comprobar(bool condicion, string que)
    {
        if (condicion) { _ok++; return; }
        _fallos++; Console.WriteLine("  FALLO: " + que);
    }

    // Clave de pruebas.
    private static readonly ECDsa Clave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Key table by kid: "pruebas" maps to the base64 SubjectPublicKeyInfo of the test key. A
    /// payload with any other kid has no key to verify against, which the unknown-key check relies
    /// on.
    /// </summary>
    private static readonly Dictionary<string, string> Claves = new()
    {
        ["pruebas"] = Convert.ToBase64String(Clave.ExportSubjectPublicKeyInfo())
    };
    /// <summary>
    /// Fixed "today" used by Evaluar and by the service's clock delegate, so every expiry and
    /// renewal boundary below is counted in days from this one value, whatever the real clock says.
    /// </summary>
    private static readonly DateOnly Hoy = new(2026, 11, 15);
    /// <summary>
    /// Default fingerprint of 64 hex characters, the same length HuellaEquipo produces; activations
    /// and evaluations both use it unless a check overrides one side, so by default they match.
    /// </summary>
    private const string Huella = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";

    /// <summary>
    /// Signs the serialized bytes and embeds those same bytes, so a reader can verify without
    /// re-serializing. With no key given it uses the test key; any other ECDsa yields text whose
    /// signature fails against Claves.
    /// </summary>
    public static string Firmar(object datos, ECDsa? clave = null)
    {
        byte[] json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(datos);
        byte[] firma = (clave ?? Clave).SignData(json, HashAlgorithmName.SHA256);
        // The layout is prefix, payload and signature, separated by dots; Formato later splits on
        // '.' and takes index 1 as the payload and index 2 as the signature.
        return "WELBEVIO1." + B64(json) + "." + B64(firma);
    }
    /// <summary>
    /// Base64url without padding. For example, bytes FB FF give "+/8=", then "+/8" after trimming,
    /// and finally "-_8".
    /// </summary>
    private static string B64(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Demo licences get a null actualizaciones_hasta and may carry caduca; every other type gets
    /// actualizaciones_hasta and a null caduca, so as built here the two dates never appear
    /// together.
    /// </summary>
    private static string Licencia(string tipo = "completa", string id = "L-2026-000001",
        int puestos = 3, string hasta = "2027-10-29", string? caduca = null,
        string emitida = "2026-10-29T19:48:00Z")
        => Firmar(new Dictionary<string, object?>
        {
            ["v"] = 1, ["kid"] = "pruebas", ["id"] = id, ["tipo"] = tipo,
            ["titular"] = "Comercial Modelo SL", ["nif"] = "B00000000", ["puestos"] = puestos,
            ["actualizaciones_hasta"] = tipo == "demo" ? null : hasta,
            ["caduca"] = tipo == "demo" ? caduca : null,
            ["distribuidor"] = "Distribuciones Ficticias", ["emitida"] = emitida
        });

    /// <summary>
    /// An activation binds a licence id to a fingerprint until valida_hasta. Its tipo "activacion"
    /// is what lets the readers refuse it as a licence.
    /// </summary>
    private static string Activacion(string licencia = "L-2026-000001", string huella = Huella,
        string hasta = "2026-12-20")
        => Firmar(new Dictionary<string, object?>
        {
            ["v"] = 1, ["kid"] = "pruebas", ["tipo"] = "activacion", ["licencia"] = licencia,
            ["huella"] = huella, ["equipo"] = "PC-OFICINA", ["valida_hasta"] = hasta,
            ["emitida"] = "2026-10-21T10:00:00Z"
        });

    /// <summary>
    /// version is the release date of the running program; a null huella falls back to the shared
    /// default, so only the fingerprint-case check passes its own.
    /// </summary>
    private static SituacionLicencia Evaluar(string? lic, string? act, string version = "2026-10-01",
        string? huella = null)
        => ReglasLicencia.Evaluar(lic, act, huella ?? Huella, DateOnly.Parse(version), Hoy, Claves);

    /// <summary>
    /// Runs the groups in order. The async service group is blocked on so this entry point stays
    /// synchronous; GetAwaiter().GetResult() rethrows the original exception rather than an
    /// AggregateException.
    /// </summary>
    public static (int ok, int fallos) Ejecutar()
    {
        _ok = _fallos = 0;
        Formato();
        Reglas();
        Emision();
        Huellas();
        Servicio().GetAwaiter().GetResult();
        Console.WriteLine($"LicenciaWelbevioTests: {_ok} correctas, {_fallos} fallos");
        return (_ok, _fallos);
    }

    // ----------------------------------------------------------------------------------
    // Firma y texto. Lo que va en el texto tiene que ser EXACTAMENTE lo firmado.
    // ----------------------------------------------------------------------------------
    private static void Formato()
    {
        string lic = Licencia();
        DatosLicencia d;
        // d is only assigned meaningfully when reading succeeds, which is why the next check tests
        // d != null before reading its fields.
        Comprobar(TextoFirmado.TryLeerLicencia(lic, Claves, out d!, out _), "una licencia bien firmada se lee");
        Comprobar(d != null && d.Id == "L-2026-000001" && d.Tipo == "completa" && d.Puestos == 3
                  && d.Titular == "Comercial Modelo SL" && d.Nif == "B00000000"
                  && d.ActualizacionesHasta == new DateOnly(2027, 10, 29) && d.Caduca == null,
            "campos de la licencia");
        // Leading spaces and a trailing CRLF must be tolerated, as pasted text often carries them.
        Comprobar(TextoFirmado.TryLeerLicencia("  " + lic + "\r\n", Claves, out _, out _),
            "admite espacios y saltos de línea alrededor");

        // El JSON que se firma es el del texto, tal cual: si se cambia un campo la firma
        // deja de cuadrar.
        string[] partes = lic.Split('.');
        // Tampering test: decode the payload, change 3 seats to 30, re-encode it and keep the old
        // signature. This relies on the default serializer writing "puestos":3 without spaces;
        // otherwise Replace would change nothing.
        string json = Encoding.UTF8.GetString(TextoFirmado.DesdeBase64Url(partes[1]))
            .Replace("\"puestos\":3", "\"puestos\":30");
        // The rejection must also give a reason mentioning the signature, not just fail.
        Comprobar(!TextoFirmado.TryLeerLicencia("WELBEVIO1." + B64(Encoding.UTF8.GetBytes(json)) + "." + partes[2],
                      Claves, out _, out string? en) && en!.Contains("firma"),
            "una licencia manipulada no vale");

        using ECDsa otra = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The kid is the known one, so the only thing that can fail here is the signature from the
        // other key.
        Comprobar(!TextoFirmado.TryLeerLicencia(Firmar(new { v = 1, kid = "pruebas", id = "L-X", tipo = "completa", puestos = 99, actualizaciones_hasta = "2099-01-01" }, otra), Claves, out _, out _),
            "firmada con otra clave no vale");
        // With an unknown kid there is no key to try, and the error message must name that kid.
        Comprobar(!TextoFirmado.TryLeerLicencia(Firmar(new { v = 1, kid = "2099-9", id = "L-X", tipo = "completa", puestos = 1, actualizaciones_hasta = "2027-01-01" }), Claves, out _, out string? kn)
                  && kn!.Contains("2099-9"),
            "clave desconocida: lo dice");

        // Malformed inputs include an empty string, missing or undecodable parts, a wrong prefix
        // version, and a bare payload with no prefix.
        foreach (string basura in new[] { "", "hola", "WELBEVIO1.", "WELBEVIO1.a.b", "WELBEVIO1.%%%.***",
            "WELBEVIO2." + partes[1] + "." + partes[2], partes[1] })
        {
            // Each must return false without throwing, since Comprobar does not catch and an
            // exception would abort Ejecutar. The slice is capped at 10 characters so short inputs
            // such as "" do not raise a range error.
            Comprobar(!TextoFirmado.TryLeerLicencia(basura, Claves, out _, out _),
                "texto no válido «" + basura[..Math.Min(10, basura.Length)] + "» no vale ni lanza");
        }

        // El tipo va en el texto: una activación no se acepta como licencia ni al revés.
        Comprobar(!TextoFirmado.TryLeerLicencia(Activacion(), Claves, out _, out _),
            "una activación no se acepta como licencia");
        // The readers check the signed tipo in both directions, not just the prefix, which both
        // kinds share.
        Comprobar(!TextoFirmado.TryLeerActivacion(lic, Claves, out _, out _), "una licencia no se acepta como activación");
        Comprobar(TextoFirmado.TryLeerActivacion(Activacion(), Claves, out DatosActivacion? act, out _)
                  && act!.ValidaHasta == new DateOnly(2026, 12, 20), "activación leída");
    }

    // ----------------------------------------------------------------------------------
    // Las reglas de negocio.
    // ----------------------------------------------------------------------------------
    private static void Reglas()
    {
        // Sin licencia: gratuita de siempre.
        SituacionLicencia s = Evaluar(null, null);
        // No stored licence is its own state, the free version, and it cannot invoice.
        Comprobar(s.Estado == EstadoLicencia.SinLicencia && !s.PuedeFacturar, "sin licencia: versión gratuita");
        Comprobar(Evaluar("basura", null).Estado == EstadoLicencia.NoValida, "texto guardado no válido");

        // Licencia recién pegada, nunca activada: NO factura y tiene que activar.
        s = Evaluar(Licencia(), null);
        // A valid licence without an activation still cannot invoice, and NecesitaActivar asks for
        // a portal round trip.
        Comprobar(s.Estado == EstadoLicencia.PendienteActivar && !s.PuedeFacturar && s.NecesitaActivar(Hoy),
            "licencia sin activar: no factura y hay que activar");

        // Activada: factura.
        s = Evaluar(Licencia(), Activacion(hasta: "2026-12-20"));
        // A full licence with a matching activation invoices in any environment;
        // SoloEntornoPruebas is false.
        Comprobar(s.Estado == EstadoLicencia.Activa && s.PuedeFacturar && !s.SoloEntornoPruebas,
            "licencia activada: factura");
        // The activation ends 35 days after Hoy, outside the renewal window, so no renewal is
        // requested yet.
        Comprobar(s.ActivacionHasta == new DateOnly(2026, 12, 20) && !s.NecesitaActivar(Hoy),
            "35 días de activación: aún no renueva");

        // Renovar: a 29 días (menos de 30) hay que volver a pedir.
        Comprobar(Evaluar(Licencia(), Activacion(hasta: "2026-12-14")).NecesitaActivar(Hoy),
            "29 días: renueva");
        // With 29 days left it renews, and with exactly 30 it does not, so the window is strictly
        // fewer than 30 days.
        Comprobar(!Evaluar(Licencia(), Activacion(hasta: "2026-12-15")).NecesitaActivar(Hoy),
            "30 días justos: todavía no");

        // Activación de otro equipo o de otra licencia: no vale.
        Comprobar(Evaluar(Licencia(), Activacion(huella: new string('b', 64))).Estado == EstadoLicencia.PendienteActivar,
            "activación copiada de otro equipo: no vale");
        // The activation's licence id must equal the licence's id; a mismatch falls back to
        // pending activation, not an error state.
        Comprobar(Evaluar(Licencia(), Activacion(licencia: "L-2026-000002")).Estado == EstadoLicencia.PendienteActivar,
            "activación de otra licencia: no vale");
        // The local fingerprint is upper-cased here and still matches, so the comparison ignores
        // case.
        Comprobar(Evaluar(Licencia(), Activacion(), huella: Huella.ToUpperInvariant()).Estado == EstadoLicencia.Activa,
            "la huella no distingue mayúsculas");

        // Activación caducada: no factura, pero vuelve a activar.
        s = Evaluar(Licencia(), Activacion(hasta: "2026-11-14"));
        // The activation ended one day before Hoy: it cannot invoice, but NecesitaActivar still
        // asks to renew.
        Comprobar(s.Estado == EstadoLicencia.ActivacionCaducada && !s.PuedeFacturar && s.NecesitaActivar(Hoy),
            "activación caducada: no factura");
        // The activation's end date is inclusive: it ends on Hoy and still invoices today.
        Comprobar(Evaluar(Licencia(), Activacion(hasta: "2026-11-15")).PuedeFacturar,
            "activación que caduca hoy: aún vale hoy");

        // Versión publicada DESPUÉS de las actualizaciones: no factura. Siempre.
        s = Evaluar(Licencia(hasta: "2027-10-29"), Activacion(hasta: "2026-12-20"), version: "2027-10-30");
        // A version released one day after the updates end gives VersionNoCubierta, and the
        // message points to using an earlier version.
        Comprobar(s.Estado == EstadoLicencia.VersionNoCubierta && !s.PuedeFacturar
                  && s.Mensaje.Contains("versión anterior"),
            "versión publicada después de las actualizaciones: no factura");
        // The updates' end date is inclusive too: a version released on that same day is covered.
        Comprobar(Evaluar(Licencia(hasta: "2027-10-29"), Activacion(hasta: "2026-12-20"), version: "2027-10-29").PuedeFacturar,
            "versión publicada el último día cubierto: factura");
        // El caso importante: lleva MESES sin actualizar el programa, con la última versión de
        // la licencia. Sigue facturando.
        Comprobar(Evaluar(Licencia(hasta: "2026-01-01"), Activacion(hasta: "2026-12-20"), version: "2025-12-31").PuedeFacturar,
            "licencia sin actualizaciones hace tiempo, versión antigua: sigue facturando para siempre");

        // Demo: en plazo, y se apaga sola.
        string demo = Licencia("demo", puestos: 2, hasta: "2027-10-29", caduca: "2026-11-20");
        // A demo with caduca five days after Hoy is in its period: it invoices, but only in the
        // test environment.
        s = Evaluar(demo, Activacion(hasta: "2026-12-20"));
        Comprobar(s.Estado == EstadoLicencia.Demo && s.PuedeFacturar && s.SoloEntornoPruebas,
            "demo en plazo: factura solo en Pruebas");
        // Demos have no updates date, so even a far-future version date leaves the state at Demo.
        Comprobar(Evaluar(demo, Activacion(hasta: "2026-12-20"), version: "2099-01-01").Estado == EstadoLicencia.Demo,
            "a la demo no le afecta la fecha de versión");

        // Demo caducada: no factura y pregunta al portal (por si la han convertido).
        s = Evaluar(Licencia("demo", caduca: "2026-11-14"), Activacion(hasta: "2026-12-20"));
        // A demo that expired the day before Hoy cannot invoice, and NecesitaActivar asks the
        // portal whether it has been converted.
        Comprobar(s.Estado == EstadoLicencia.DemoCaducada && !s.PuedeFacturar && s.NecesitaActivar(Hoy),
            "demo caducada: no factura, pero pregunta al portal por si la han convertido");
    }

    // ----------------------------------------------------------------------------------
    // La tabla por la que se decide si se emite cada factura.
    // ----------------------------------------------------------------------------------
    private static void Emision()
    {
        // Both situations share an activation well outside the renewal window, so only the licence
        // type differs between them.
        SituacionLicencia completa = Evaluar(Licencia(), Activacion(hasta: "2026-12-20"));
        SituacionLicencia demo = Evaluar(Licencia("demo", caduca: "2026-11-20"), Activacion(hasta: "2026-12-20"));

        // Licencia completa: en los dos entornos.
        Comprobar(ReglasLicencia.PuedeEmitirFactura(completa, empresaEnModoOficial: false, empresaEnEntornoPruebas: true), "completa en Legacy: factura");
        // A full licence invoices whether or not the company is in official mode and whether or
        // not it uses the test environment.
        Comprobar(ReglasLicencia.PuedeEmitirFactura(completa, empresaEnModoOficial: true, empresaEnEntornoPruebas: false), "completa en Producción: factura");

        // Demo: solo en Oficial y solo la de Pruebas.
        Comprobar(ReglasLicencia.PuedeEmitirFactura(demo, empresaEnModoOficial: true, empresaEnEntornoPruebas: true), "demo en Oficial + Pruebas: factura");
        // Demo needs both flags: official mode and the test environment. Without the test
        // environment the invoice would be real, so it is refused.
        Comprobar(!ReglasLicencia.PuedeEmitirFactura(demo, empresaEnModoOficial: true, empresaEnEntornoPruebas: false), "demo en Producción: NO");
        // Without official mode a demo is refused even with the test flag on.
        Comprobar(!ReglasLicencia.PuedeEmitirFactura(demo, empresaEnModoOficial: false, empresaEnEntornoPruebas: true), "demo en Legacy: NO (serían facturas reales)");

        // Sin licencia válida, nada.
        Comprobar(!ReglasLicencia.PuedeEmitirFactura(Evaluar(null, null), empresaEnModoOficial: true, empresaEnEntornoPruebas: true), "sin licencia: NO");
    }

    // ----------------------------------------------------------------------------------
    // La huella del equipo: normalizada y estable.
    // ----------------------------------------------------------------------------------
    private static void Huellas()
    {
        // SHA-256('miaerp360|abc-123') en minúsculas y recortado: el mismo resultado en todos
        // los equipos.
        Comprobar(HuellaEquipo.DesdeIdentificador(" ABC-123 ")
                  == "57bbc0a7a119187fa70756163bb1d7836392ffd49bbf997756c1ba38f1d6f706",
            "huella: SHA-256 de «miaerp360|» + identificador recortado y en minúsculas");
        // Called twice and compared, so the check fails if the machine fingerprint changes between
        // calls.
        string h = HuellaEquipo.Calcular();
        Comprobar(h.Length == 64 && h.All(Uri.IsHexDigit) && h == HuellaEquipo.Calcular(),
            "la huella de este equipo es estable y de 64 hex");
    }

    // ----------------------------------------------------------------------------------
    // El servicio, con un portal falso y todo en memoria.
    // ----------------------------------------------------------------------------------
    private sealed class AlmacenMemoria : IAlmacenLicencia
    {
        /// <summary>
        /// Plain public fields so that tests can seed storage before a call and inspect it
        /// afterwards.
        /// </summary>
        public string? Lic, Act;
        public string? LeerLicencia() => Lic;
        public void GuardarLicencia(string texto) => Lic = texto;
        public string? LeerActivacion() => Act;
        public void GuardarActivacion(string texto) => Act = texto;
    }

    /// <summary>
    /// Stands in for the portal beneath HttpClient: every request goes to the given responder, and
    /// calls are counted.
    /// </summary>
    private sealed class PortalFalso : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage?> _responder;
        public int Llamadas;
        public PortalFalso(Func<HttpRequestMessage, HttpResponseMessage?> responder) => _responder = responder;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            // The call is counted before the responder runs, so a responder that throws still
            // counts; Llamadas == 0 therefore proves no request was sent.
            Llamadas++;
            // The responder runs synchronously, so an exception it throws leaves SendAsync
            // directly. The CubreVersion checks pass a responder that returns null.
            return Task.FromResult(_responder(r)!);
        }
    }

    /// <summary>
    /// Builds a JSON response with the given status code from any object.
    /// </summary>
    private static HttpResponseMessage Json(System.Net.HttpStatusCode c, object o) => new(c)
    {
        Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(o), Encoding.UTF8, "application/json")
    };

    /// <summary>
    /// Builds the service with storage, a portal client, the program release date and version
    /// string, the key table, a clock fixed to Hoy, and the default fingerprint.
    /// </summary>
    private static LicenciaService Servicio(AlmacenMemoria almacen, PortalFalso portal)
        => new LicenciaService(almacen, new ClienteLicencias(new HttpClient(portal), "https://portal.prueba"),
            new DateOnly(2026, 10, 1), "1.0.518", Claves, () => Hoy, Huella);

    private static async Task Servicio()
    {
        // Cargar una licencia la activa en el equipo al momento: la activación viene en la
        // MISMA respuesta, sin un segundo viaje al portal.
        string renovadaPortal = Licencia(hasta: "2028-10-29", emitida: "2026-11-10T09:00:00Z");
        // Scenario A: the portal's response to loading carries the activation and a renewed
        // licence, with a later emitida and updates end.
        var almacenA = new AlmacenMemoria();
        string cuerpo = null!;
        var portalA = new PortalFalso(r =>
        {
            // Captures the request body so the check can inspect the fields sent; blocking on
            // Result here is acceptable inside this fake handler.
            cuerpo = r.Content!.ReadAsStringAsync().Result;
            return Json(System.Net.HttpStatusCode.OK, new
            {
                ok = true,
                activacion = Activacion("L-2026-000001", Huella, "2026-12-20"),
                licencia = renovadaPortal,
                valida_hasta = "2026-12-20",
                puestos = 3,
                puestos_usados = 1
            });
        });
        // CargarLicenciaAsync returns success, a message and the resulting situation; the
        // activation from the same response makes it Activa at once.
        var (okCarga, _, estado) = await Servicio(almacenA, portalA).CargarLicenciaAsync(Licencia(), default);
        Comprobar(okCarga && estado.Estado == EstadoLicencia.Activa && estado.PuedeFacturar,
            "cargar licencia → activa este equipo");
        // The stored licence is the portal's renewed text, not the one passed in.
        Comprobar(almacenA.Lic == renovadaPortal, "guarda la licencia más reciente que devuelve el portal (renovación sin pegar nada)");
        using (var doc = System.Text.Json.JsonDocument.Parse(cuerpo))
            Comprobar(doc.RootElement.GetProperty("huella").GetString() == Huella
                      && doc.RootElement.GetProperty("version").GetString() == "1.0.518"
                      && doc.RootElement.GetProperty("licencia").GetString()!.StartsWith("WELBEVIO1."),
                "la petición lleva licencia, huella y versión");
        // Snapshot of the call count so the next step can prove no further request happens.
        int llamadasDespues = portalA.Llamadas;

        // Con activación al día no vuelve a llamar.
        var s = await Servicio(almacenA, portalA).SincronizarAsync();
        // The stored activation runs past the renewal window, so synchronising stays local.
        Comprobar(portalA.Llamadas == llamadasDespues, "con activación al día no llama al portal");

        // Texto estropeado: no llama al portal ni gasta nada.
        var almacenB = new AlmacenMemoria();
        // The responder throws, so any request would surface as a failure or a call count above
        // zero.
        var portalB = new PortalFalso(_ => throw new InvalidOperationException("no debería llamar"));
        // Text that does not parse must be rejected before any storage or portal call, with a
        // message that is not empty.
        var (okB, msgB, _) = await Servicio(almacenB, portalB).CargarLicenciaAsync("esto no es una licencia", default);
        Comprobar(!okB && almacenB.Lic == null && portalB.Llamadas == 0 && msgB.Length > 0,
            "texto no válido: no guarda ni llama");

        // 409 SIN_PUESTOS: la licencia queda guardada y la activación NO.
        var almacenC = new AlmacenMemoria();
        // The portal answers 409 with code sin_puestos, an error text and the machines holding the
        // seats.
        var sinPuestos = Servicio(almacenC, new PortalFalso(_ => Json(System.Net.HttpStatusCode.Conflict, new
        {
            ok = false, codigo = "sin_puestos", error = "Ya están todos ocupados.",
            equipos = new[] { new { equipo = "PC-1", ultima = "2026-11-01T10:00:00Z" } }
        })));
        var (okC, msgC, estC) = await sinPuestos.CargarLicenciaAsync(Licencia(), default);
        // Loading still reports success and keeps the licence, but stores no activation; the
        // portal's text is passed through, and EquiposOcupados exposes the machines it listed.
        Comprobar(okC && almacenC.Lic != null && almacenC.Act == null && estC.Estado == EstadoLicencia.PendienteActivar
                  && msgC.Contains("ocupados") && sinPuestos.EquiposOcupados?[0].Equipo == "PC-1",
            "sin puestos libres: lo explica y dice qué equipos");

        // El portal revoca: se borra la activación y deja de facturar; la licencia se queda.
        var almacenD = new AlmacenMemoria { Lic = Licencia(), Act = Activacion(hasta: "2026-11-20") };
        // A 403 with code revocada clears the stored activation; the licence stays, and invoicing
        // stops.
        var revocada = await Servicio(almacenD, new PortalFalso(_ => Json(System.Net.HttpStatusCode.Forbidden,
            new { ok = false, codigo = "revocada", error = "Revocada." }))).SincronizarAsync();
        Comprobar(almacenD.Act == null && !revocada.PuedeFacturar,
            "licencia revocada: se borra la activación y deja de facturar");

        // Sin conexión: se queda con lo que tenía.
        var almacenE = new AlmacenMemoria { Lic = Licencia(), Act = Activacion(hasta: "2026-11-20") };
        // A network exception leaves the stored activation untouched, and it keeps invoicing until
        // that activation's end date.
        var sinRed = await Servicio(almacenE, new PortalFalso(_ => throw new HttpRequestException("sin red"))).SincronizarAsync();
        Comprobar(almacenE.Act != null && sinRed.PuedeFacturar, "sin conexión: sigue con la activación que tenía");

        // Respuesta estropeada (un 500 del portal): también se queda con lo que tenía.
        var almacenF = new AlmacenMemoria { Lic = Licencia(), Act = Activacion(hasta: "2026-11-20") };
        // A 500 with an HTML body is not valid JSON, and it is also treated as no answer: nothing
        // stored changes.
        var respuestaMala = await Servicio(almacenF, new PortalFalso(_ => new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError)
            {
                Content = new StringContent("<html>error</html>", Encoding.UTF8, "text/html")
            })).SincronizarAsync();
        Comprobar(almacenF.Act != null && respuestaMala.PuedeFacturar, "error 500 del portal: sigue con lo que tenía");

        // Si el portal devuelve una licencia más antigua que la guardada, no la sustituye.
        var almacenI = new AlmacenMemoria { Lic = Licencia(emitida: "2026-11-10T09:00:00Z") };
        // The stored licence was issued after the one the portal returns, comparing emitida.
        await Servicio(almacenI, new PortalFalso(_ => Json(System.Net.HttpStatusCode.OK, new
        {
            ok = true, activacion = Activacion(),
            licencia = Licencia(hasta: "2026-01-01", emitida: "2026-10-01T09:00:00Z")
        }))).SincronizarAsync();
        // The stored licence still has its original updates end, so the older text was ignored.
        Comprobar(TextoFirmado.TryLeerLicencia(almacenI.Lic!, Claves, out DatosLicencia? dI, out _)
                  && dI!.ActualizacionesHasta == new DateOnly(2027, 10, 29),
            "no sustituye la licencia por una más antigua");

        // Pegar una licencia NUEVA descarta la activación de la anterior: hay que activarla también.
        var almacenG = new AlmacenMemoria { Lic = Licencia(), Act = Activacion() };
        // Loading a licence with another id while the portal is unreachable still replaces the
        // licence.
        await Servicio(almacenG, new PortalFalso(_ => throw new HttpRequestException())).CargarLicenciaAsync(Licencia(id: "L-2026-000009"), default);
        // The old activation belonged to the previous id, so it is discarded and the new licence
        // must be activated.
        Comprobar(almacenG.Act == null && almacenG.Lic!.Length > 0, "otra licencia: la activación anterior se descarta");

        // El aviso antes de actualizar: si la versión nueva queda cubierta por la licencia.
        Comprobar(Servicio(new AlmacenMemoria { Lic = Licencia(hasta: "2027-10-29") },
                      new PortalFalso(_ => null!)).CubreVersion(new DateOnly(2027, 10, 29))
                  && !Servicio(new AlmacenMemoria { Lic = Licencia(hasta: "2027-10-29") },
                       new PortalFalso(_ => null!)).CubreVersion(new DateOnly(2027, 10, 30)),
            "aviso antes de actualizar: dice si la versión nueva queda cubierta");
    }
}
