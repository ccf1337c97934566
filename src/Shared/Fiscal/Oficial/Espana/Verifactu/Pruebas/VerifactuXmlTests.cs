/*
 * Runs a self-check of the Veri*factu record models against the official XSD schemas and reports
 * each result through a log callback. Ejecutar first makes sure the schemas compile, then builds
 * messages from fixed test records and variants of them. Each message goes through
 * VerifactuXml.Serializar and VerifactuXml.Validar, and the resulting XML text is searched for
 * expected content. It also validates and parses a sample SOAP response with LeerRespuesta.
 * Comprobar logs each outcome and counts failures in a static counter, which Ejecutar resets at
 * the start and turns into its boolean result.
 */
using System;
using System.Collections.Generic;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Pruebas;

/// <summary>Pruebas de los modelos contra los esquemas OFICIALES de la AEAT.
/// Comprueba que los registros serializados pasan la validación de los esquemas
/// y que los datos mal formados se rechazan.</summary>
public static class VerifactuXmlTests
{
    /// <summary>
    /// Failure counter shared by every check; only Comprobar increments it and only Ejecutar resets
    /// it, so a count is meaningful only within one run of Ejecutar.
    /// </summary>
    private static int _fallos;
    /// <summary>
    /// Output sink for all messages; Ejecutar replaces it at the start of each run with the
    /// caller's callback, or with Console.WriteLine when none is given.
    /// </summary>
    private static Action<string> _log = Console.WriteLine;

    /// <summary>
    /// The emitter NIF appears in the issuer ID, the message header, the software producer and the
    /// chaining references, and the response check compares the presenter against it.
    /// </summary>
    private const string NifEjemplo = "89890001K";
    /// <summary>
    /// The fingerprints are opaque fixed strings: each is placed in a record and then looked for
    /// verbatim in the XML, and HuellaCaso1 is reused as the previous-record fingerprint in the
    /// corrective invoice.
    /// </summary>
    private const string HuellaCaso1 = "3C464DAF61ACB827C65FDA19F352A4E3BDC2C640E9E9FC4CC058073F38F12F60";
    private const string HuellaCaso2 = "F7B94CFD8924EDFF273501B01EE5153E4CE8F259766F88CF6ACB8935802A2B97";
    private const string HuellaCaso3 = "177547C0D57AC74748561D054A9CEC14B4C4EA23D1BEFD6F2E69E3A388F90C68";

    /// <summary>
    /// Pads both prefixes to the same width so check names line up. On failure it bumps _fallos and
    /// prints the detail on an indented second line, but only when the detail is non-empty.
    /// </summary>
    private static void Comprobar(string nombre, bool ok, string detalle = "")
    {
        _log((ok ? "  OK    " : "  FALLO ") + nombre);
        if (!ok)
        {
            _fallos++;
            if (!string.IsNullOrEmpty(detalle)) _log("         " + detalle);
        }
    }

    /// <summary>
    /// Returns a new instance on each call, so one test changing a field (as ko5 does with
    /// IdSistemaInformatico) cannot leak into other records; the trailing comments give the length
    /// limits the schema enforces.
    /// </summary>
    private static SistemaInformaticoType SistemaSolvaDor() => new()
    {
        NombreRazon = "PRODUCTOR DE PRUEBAS",
        NIF = NifEjemplo,                     // el NIF del productor va en su propio campo
        NombreSistemaInformatico = "solvaDor",   // 3-30
        IdSistemaInformatico = "ME",          // 2
        Version = "1.0.503",                  // 1-50
        NumeroInstalacion = "PRUEBAS-001",    // 1-100
        TipoUsoPosibleSoloVerifactu = "S",
        TipoUsoPosibleMultiOT = "S",
        IndicadorMultiplesOT = "N"
    };

    /// <summary>
    /// Builds a fresh first-in-chain registration on every call, which lets each variant below
    /// mutate its own copy. The totals are consistent: base 111.10 plus quota 12.35 gives
    /// ImporteTotal 123.45, and CuotaTotal equals the single line's CuotaRepercutida.
    /// </summary>
    public static RegistroFacturacionAltaType AltaCaso1() => new()
    {
        IDFactura = new IDFacturaExpedidaType
        {
            IDEmisorFactura = NifEjemplo,
            NumSerieFactura = "12345678/G33",
            FechaExpedicionFactura = "01-01-2024"
        },
        NombreRazonEmisor = "EMPRESA DE PRUEBAS SL",
        TipoFactura = "F1",
        DescripcionOperacion = "Venta de mercaderías",
        Destinatarios = new DestinatariosType
        {
            IDDestinatario = { new PersonaFisicaJuridicaType { NombreRazon = "CLIENTE DE PRUEBAS", NIF = "12345678Z" } }
        },
        // vector del caso 1 de pruebas: Impuesto=01, ClaveRegimen=01, CalificacionOperacion=S1, TipoImpositivo=21, BaseImponibleOimporteNoSujeto=111.10, CuotaRepercutida=12.35, CuotaTotal=12.35, ImporteTotal=123.45
        CuotaTotal = "12.35",
        ImporteTotal = "123.45",
        Encadenamiento = new EncadenamientoType { PrimerRegistro = "S" },
        SistemaInformatico = SistemaSolvaDor(),
        FechaHoraHusoGenRegistro = "2024-01-01T19:20:30+01:00",
        Huella = HuellaCaso1,

        Desglose =
        {
            DetalleDesglose = { new DetalleType { Impuesto = "01", ClaveRegimen = "01", CalificacionOperacion = "S1", TipoImpositivo = "21", BaseImponibleOimporteNoSujeto = "111.10", CuotaRepercutida = "12.35" } }
        }
    };

    /// <summary>Vector del caso 3 de pruebas (anulación encadenada).</summary>
    private static RegistroFacturacionAnulacionType AnulacionCaso3() => new()
    {
        IDFactura = new IDFacturaExpedidaBajaType
        {
            IDEmisorFacturaAnulada = NifEjemplo,
            NumSerieFacturaAnulada = "12345679/G34",
            FechaExpedicionFacturaAnulada = "01-01-2024"
        },
        Encadenamiento = new EncadenamientoType
        {
            RegistroAnterior = new EncadenamientoFacturaAnteriorType
            {
                IDEmisorFactura = NifEjemplo,
                NumSerieFactura = "12345679/G34",
                FechaExpedicionFactura = "01-01-2024",
                Huella = HuellaCaso2
            }
        },
        SistemaInformatico = SistemaSolvaDor(),
        FechaHoraHusoGenRegistro = "2024-01-01T19:20:40+01:00",
        Huella = HuellaCaso3
    };

    /// <summary>
    /// Wraps one or more records in a single submission whose header names the obligated issuer;
    /// AddRange keeps the records in the order they were passed.
    /// </summary>
    private static RegFactuSistemaFacturacion Mensaje(params RegistroFacturaType[] registros)
    {
        var m = new RegFactuSistemaFacturacion
        {
            Cabecera = new CabeceraType
            {
                ObligadoEmision = new PersonaFisicaJuridicaESType
                {
                    NombreRazon = "EMPRESA DE PRUEBAS SL",
                    NIF = NifEjemplo
                }
            }
        };
        m.RegistroFactura.AddRange(registros);
        return m;
    }

    /// <summary>
    /// Serializes the message and validates that exact text, so the check covers what the
    /// serializer writes rather than the object model. An empty error list means the XML is valid;
    /// the XML is also returned for content checks.
    /// </summary>
    private static List<string> SerializarYValidar(RegFactuSistemaFacturacion m, out string xml)
    {
        xml = VerifactuXml.Serializar(m);
        return VerifactuXml.Validar(xml);
    }

    /// <summary>
    /// Returns true only when no check failed; every check runs even after earlier failures, so one
    /// run reports all problems.
    /// </summary>
    public static bool Ejecutar(Action<string>? log = null)
    {
        _fallos = 0;
        _log = log ?? Console.WriteLine;
        _log("Pruebas de los modelos VERI*FACTU contra los esquemas oficiales de la AEAT");

        bool carga; string erCarga = "";
        // Loading or compiling the schemas can throw; the exception message is kept as the failure
        // detail instead of ending the run.
        try { carga = VerifactuXml.Esquemas().IsCompiled; }
        catch (Exception ex) { carga = false; erCarga = ex.Message; }
        Comprobar("Los tres esquemas oficiales se cargan y compilan sin salir a internet", carga, erCarga);
        // Every later check depends on Validar having compiled schemas, so the run stops here with
        // false rather than logging misleading failures.
        if (!carga) { _log("NO SE PUEDE SEGUIR SIN ESQUEMAS"); return false; }

        // ----- Registro de ALTA (el caso 1 de las pruebas de la AEAT) -----
        var errAlta = SerializarYValidar(Mensaje(new RegistroFacturaType { RegistroAlta = AltaCaso1() }), out string xmlAlta);
        // Validation errors are joined with " | " into one detail line, shown only when the check
        // fails.
        Comprobar("Alta (primer registro de la cadena) válida para el esquema", errAlta.Count == 0, string.Join(" | ", errAlta));
        // Wrapping the value in ">" and "<" requires it to be the whole text of an element, not
        // just part of a longer value.
        Comprobar("El XML lleva la huella tal cual", xmlAlta.Contains(">" + HuellaCaso1 + "<"));
        // The generation timestamp must come out as the literal string that was set, offset
        // included, with no reformatting by the serializer.
        Comprobar("El XML lleva la fecha-hora con huso EXACTAMENTE como en la huella", xmlAlta.Contains(">2024-01-01T19:20:30+01:00<"));
        Comprobar("Espacio de nombres real (tike/cont/ws, sin V1.0)",
            xmlAlta.Contains("https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd") &&
            !xmlAlta.Contains("tikeV1.0"));
        // The match includes the sum1 prefix, so this check depends on the prefix the serializer
        // assigns to that namespace as well as on the value.
        Comprobar("PrimerRegistro = S y no aparece RegistroAnterior", xmlAlta.Contains(">S</sum1:PrimerRegistro>") && !xmlAlta.Contains("RegistroAnterior"));
        // Optional members left unset must be omitted entirely; empty elements for them would show
        // up here.
        Comprobar("Los opcionales vacíos no se escriben (ni Subsanacion ni RefExterna)", !xmlAlta.Contains("Subsanacion") && !xmlAlta.Contains("RefExterna"));

        // ----- Registro de ANULACIÓN (el caso 3 de las pruebas de la AEAT) -----
        var errAnul = SerializarYValidar(Mensaje(new RegistroFacturaType { RegistroAnulacion = AnulacionCaso3() }), out _);
        // Cancellation records carry no breakdown or totals, only the cancelled invoice ID, the
        // chaining and the system data.
        Comprobar("Anulación encadenada válida para el esquema", errAnul.Count == 0, string.Join(" | ", errAnul));

        // Dos registros en el mismo envío (alta + anulación), con su encadenamiento
        var dos = SerializarYValidar(Mensaje(
            new RegistroFacturaType { RegistroAlta = AltaCaso1() },
            new RegistroFacturaType { RegistroAnulacion = AnulacionCaso3() }), out _);
        // Mixes a registration and a cancellation in one message to check that both record kinds
        // can share a submission.
        Comprobar("Alta y anulación en el mismo envío: válido", dos.Count == 0, string.Join(" | ", dos));

        // ----- Factura EXENTA (E1, sin cuota) -----
        var exenta = AltaCaso1();
        // The S1 line is removed first; otherwise the exempt line would be a second breakdown line
        // next to the taxed one.
        exenta.Desglose.DetalleDesglose.Clear();
        // Exempt line: OperacionExenta replaces CalificacionOperacion and there is no
        // TipoImpositivo or CuotaRepercutida. The base 123.45 equals ImporteTotal because the
        // quota is zero.
        exenta.Desglose.DetalleDesglose.Add(new DetalleType
        { Impuesto = "01", ClaveRegimen = "01", OperacionExenta = "E1", BaseImponibleOimporteNoSujeto = "123.45" });
        exenta.CuotaTotal = "0.00";
        var errExenta = SerializarYValidar(Mensaje(new RegistroFacturaType { RegistroAlta = exenta }), out _);
        Comprobar("Factura exenta (E1, sin cuota) válida para el esquema", errExenta.Count == 0, string.Join(" | ", errExenta));

        // ----- RECTIFICATIVA por diferencias (R1, I) con importes NEGATIVOS -----
        var rect = AltaCaso1();
        // Corrective invoice by differences: type R1 with TipoRectificativa I, and the corrected
        // invoice listed in FacturasRectificadas.
        rect.IDFactura.NumSerieFactura = "01-R2026-000001";
        rect.TipoFactura = "R1";
        rect.TipoRectificativa = "I";
        rect.FacturasRectificadas = new FacturasRectificadasType
        {
            // la que se rectifica, con su número del NUEVO formato (01-NAAAA-NNNNNN)
            IDFacturaRectificada = { new IDFacturaARType
            {
                IDEmisorFactura = NifEjemplo,
                NumSerieFactura = "01-N2026-000001",
                FechaExpedicionFactura = "01-01-2024",
            } }
        };
        // El encadenamiento apunta a la huella de la factura INICIAL (caso 1)
        rect.Encadenamiento = new EncadenamientoType
        {
            RegistroAnterior = new EncadenamientoFacturaAnteriorType
            {
                IDEmisorFactura = NifEjemplo,
                NumSerieFactura = "12345678/G33",
                FechaExpedicionFactura = "01-01-2024",
                Huella = HuellaCaso1
            }
        };
        // Every amount is negated consistently: -111.10 plus -12.35 gives the -123.45 total, so
        // the test exercises signed decimals rather than inconsistent figures.
        rect.CuotaTotal = "-12.35";
        rect.ImporteTotal = "-123.45";
        rect.Desglose.DetalleDesglose[0].BaseImponibleOimporteNoSujeto = "-111.10";
        rect.Desglose.DetalleDesglose[0].CuotaRepercutida = "-12.35";
        var errRect = SerializarYValidar(Mensaje(new RegistroFacturaType { RegistroAlta = rect }), out _);
        Comprobar("Rectificativa R1 por diferencias, importes negativos y número 01-R2026-000001: válida",
            errRect.Count == 0, string.Join(" | ", errRect));

        // ----- Destinatario EXTRANJERO (IDOtro) -----
        var conEx = AltaCaso1();
        // The recipient is identified by IDOtro (country, ID type and ID) instead of a NIF, so the
        // recipient list is replaced rather than added to.
        conEx.Destinatarios = new DestinatariosType
        {
            IDDestinatario = { new PersonaFisicaJuridicaType
            {
                NombreRazon = "CLIENT FRANÇAIS SARL",
                IDOtro = new IDOtroType { CodigoPais = "FR", IDType = "02", ID = "FR12345678901" }
            } }
        };
        var errEx = SerializarYValidar(Mensaje(new RegistroFacturaType { RegistroAlta = conEx }), out _);
        Comprobar("Destinatario extranjero (IDOtro, NIF-IVA francés): válido", errEx.Count == 0, string.Join(" | ", errEx));

        // ----- 13 líneas de desglose: NO cabe (el tope es 12) -----
        var trece = AltaCaso1();
        // Starts with one line, so 12 more additions make 13. The same DetalleType object is added
        // again, so every line has identical values and only the count is being tested.
        for (int i = 0; i < 12; i++) trece.Desglose.DetalleDesglose.Add(trece.Desglose.DetalleDesglose[0]); // ya hay 1 → 13
        Comprobar("13 líneas de desglose: rechazado (el tope es 12)",
            SerializarYValidar(Mensaje(new RegistroFacturaType { RegistroAlta = trece }), out _).Count > 0);
        // Boundary partner of the previous test: 1 + 11 = 12 lines must still pass, which shows
        // the rejection above comes from the count alone.
        var doce = AltaCaso1();
        for (int i = 0; i < 11; i++) doce.Desglose.DetalleDesglose.Add(doce.Desglose.DetalleDesglose[0]); // ya hay 1 → 12
        Comprobar("12 líneas de desglose: admitido",
            SerializarYValidar(Mensaje(new RegistroFacturaType { RegistroAlta = doce }), out _).Count == 0);

        // ----- Datos que el esquema rechaza -----
        var ko1 = AltaCaso1(); ko1.IDFactura.IDEmisorFactura = "8989001K";                                          // NIF de 8 caracteres
        // Each negative case changes exactly one field of a fresh AltaCaso1, so any rejection can
        // only come from that field.
        Comprobar("NIF de 8 caracteres: rechazado", SerializarYValidar(Mensaje(new RegistroFacturaType { RegistroAlta = ko1 }), out _).Count > 0);

        // The schema's decimal format accepts only a point as separator; "123,45" must fail no
        // matter what the culture is.
        var ko2 = AltaCaso1(); ko2.ImporteTotal = "123,45";                                                          // coma decimal
        Comprobar("Importe con coma decimal: rechazado", SerializarYValidar(Mensaje(new RegistroFacturaType { RegistroAlta = ko2 }), out _).Count > 0);

        var ko3 = AltaCaso1(); ko3.TipoFactura = "X1";                                                               // tipo inventado
        Comprobar("Tipo de factura inexistente (X1): rechazado", SerializarYValidar(Mensaje(new RegistroFacturaType { RegistroAlta = ko3 }), out _).Count > 0);

        // Dates of issue use the day-month-year form of AltaCaso1 ("01-01-2024"), so the ISO order
        // must be rejected.
        var ko4 = AltaCaso1(); ko4.IDFactura.FechaExpedicionFactura = "2024-01-01";                                  // fecha en formato ISO
        Comprobar("Fecha de expedición en formato AAAA-MM-DD: rechazado", SerializarYValidar(Mensaje(new RegistroFacturaType { RegistroAlta = ko4 }), out _).Count > 0);

        // Three characters exceed the 2-character limit noted in SistemaSolvaDor.
        var ko5 = AltaCaso1(); ko5.SistemaInformatico.IdSistemaInformatico = "MIE";                                  // más de 2 caracteres
        Comprobar("IdSistemaInformatico de 3 caracteres: rechazado (máximo 2)", SerializarYValidar(Mensaje(new RegistroFacturaType { RegistroAlta = ko5 }), out _).Count > 0);

        // Unlike the issue date, the generation timestamp must be an xs:dateTime; this day-first
        // string with a space fails that type.
        var ko6 = AltaCaso1(); ko6.FechaHoraHusoGenRegistro = "01-01-2024 19:20:30";                                  // sin formato xs:dateTime
        Comprobar("Fecha-hora de generación sin formato xs:dateTime: rechazado", SerializarYValidar(Mensaje(new RegistroFacturaType { RegistroAlta = ko6 }), out _).Count > 0);

        // ----- Leer la respuesta de la AEAT (RespuestaSuministro.xsd) -----
        const string respuestaEjemplo =
            "<env:Envelope xmlns:env=\"http://schemas.xmlsoap.org/soap/envelope/\"><env:Body>" +
            "<tikR:RespuestaRegFactuSistemaFacturacion " +
                "xmlns:tikR=\"https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/RespuestaSuministro.xsd\" " +
                "xmlns:tik=\"https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd\">" +
            "<tikR:CSV>A-ABCDEFGHIJKLMN</tikR:CSV>" +
            "<tikR:DatosPresentacion><tik:NIFPresentador>89890001K</tik:NIFPresentador>" +
                "<tik:TimestampPresentacion>2024-01-01T19:20:31+01:00</tik:TimestampPresentacion></tikR:DatosPresentacion>" +
            "<tikR:Cabecera><tik:ObligadoEmision><tik:NombreRazon>EMPRESA DE PRUEBAS SL</tik:NombreRazon>" +
                "<tik:NIF>89890001K</tik:NIF></tik:ObligadoEmision></tikR:Cabecera>" +
            "<tikR:TiempoEsperaEnvio>60</tikR:TiempoEsperaEnvio>" +
            "<tikR:EstadoEnvio>ParcialmenteCorrecto</tikR:EstadoEnvio>" +
            // Línea 1: un registro correcto
            "<tikR:RespuestaLinea>" +
                "<tikR:IDFactura><tik:IDEmisorFactura>89890001K</tik:IDEmisorFactura>" +
                    "<tik:NumSerieFactura>12345678/G33</tik:NumSerieFactura>" +
                    "<tik:FechaExpedicionFactura>01-01-2024</tik:FechaExpedicionFactura></tikR:IDFactura>" +
                "<tikR:Operacion><tik:TipoOperacion>Alta</tik:TipoOperacion></tikR:Operacion>" +
                "<tikR:EstadoRegistro>Correcto</tikR:EstadoRegistro>" +
            "</tikR:RespuestaLinea>" +
            // Línea 2: un registro rechazado, con su código
            "<tikR:RespuestaLinea>" +
                "<tikR:IDFactura><tik:IDEmisorFactura>89890001K</tik:IDEmisorFactura>" +
                    "<tik:NumSerieFactura>12345679/G34</tik:NumSerieFactura>" +
                    "<tik:FechaExpedicionFactura>01-01-2024</tik:FechaExpedicionFactura></tikR:IDFactura>" +
                "<tikR:Operacion><tik:TipoOperacion>Alta</tik:TipoOperacion></tikR:Operacion>" +
                "<tikR:EstadoRegistro>Incorrecto</tikR:EstadoRegistro>" +
                "<tikR:CodigoErrorRegistro>1100</tikR:CodigoErrorRegistro>" +
                "<tikR:DescripcionErrorRegistro>Valor o tipo incorrecto del campo</tikR:DescripcionErrorRegistro>" +
            "</tikR:RespuestaLinea>" +
            "</tikR:RespuestaRegFactuSistemaFacturacion></env:Body></env:Envelope>";
        // The sample response has a status of partly correct, with one accepted line and one
        // rejected line that carries an error code and description, so both line shapes are
        // parsed.
        var sobre = respuestaEjemplo;
        // Takes the text from the first "tikR:" element up to the closing Body tag, so that only
        // the response element, without the SOAP wrapper, goes to the schema check.
        var contenido = sobre.Substring(sobre.IndexOf("<tikR:", StringComparison.Ordinal));
        contenido = contenido.Substring(0, contenido.IndexOf("</env:Body>", StringComparison.Ordinal));
        var errRespuesta = VerifactuXml.Validar(contenido);
        Comprobar("La respuesta de ejemplo es válida para RespuestaSuministro.xsd", errRespuesta.Count == 0, string.Join(" | ", errRespuesta));
        // LeerRespuesta gets the full envelope, unlike Validar above, so this checks that it finds
        // the response inside the SOAP Body itself.
        var leida = VerifactuXml.LeerRespuesta(respuestaEjemplo);
        Comprobar("Respuesta: CSV y estado del envío", leida.CSV == "A-ABCDEFGHIJKLMN" && leida.EstadoEnvio == "ParcialmenteCorrecto");
        Comprobar("Respuesta: tiempo de espera", leida.TiempoEsperaEnvio == "60");
        // The count test comes first, so the indexed reads that follow only run when both lines
        // exist; the ?. on IDFactura keeps a missing ID from throwing.
        Comprobar("Respuesta: dos líneas, una correcta y una incorrecta con su código",
            leida.RespuestaLinea.Count == 2 &&
            leida.RespuestaLinea[0].EstadoRegistro == "Correcto" &&
            leida.RespuestaLinea[1].EstadoRegistro == "Incorrecto" &&
            leida.RespuestaLinea[1].CodigoErrorRegistro == "1100" &&
            leida.RespuestaLinea[1].IDFactura?.NumSerieFactura == "12345679/G34");
        Comprobar("Respuesta: presentador", leida.DatosPresentacion?.NIFPresentador == NifEjemplo);

        // Summary line: either all correct, or the number of failed checks counted by Comprobar.
        _log(_fallos == 0 ? "TODAS LAS COMPROBACIONES CORRECTAS" : $"{_fallos} COMPROBACIONES FALLIDAS");
        return _fallos == 0;
    }
}
