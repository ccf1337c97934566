using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using SolvaDor.Modules.Documentos.Facturae;

namespace SolvaDor.Modules.Documentos.Services;

/// <summary>
/// Lee una factura recibida (PDF o imagen escaneada/fotografiada) con Azure AI Document Intelligence
/// y la convierte en los mismos datos que un Facturae (<see cref="FacturaeImportadaData"/>), para que
/// la pantalla de importación la trate igual que un Facturae, sea cual sea el origen.
///
/// La petición se lanza directamente a «&lt;su-extremo&gt;.cognitiveservices.azure.com» con la clave
/// de acceso guardada en «Tablas &gt; Configuración de empresa» (pestaña «Importar Facturas (IA)»).
///
/// Se usa el modelo «prebuilt-invoice»: está pensado para facturas (proveedor, nº de factura, fecha,
/// bases, IVA, total, líneas e IBAN) y no requiere entrenar nada.
///
/// La llamada es asíncrona en dos pasos: se envía el archivo (la respuesta trae la URL donde
/// consultar el resultado) y se va consultando esa URL hasta que el análisis termina (o falla).
/// </summary>
public sealed class AzureDocumentIntelligenceService
{
    /// <summary>
    /// <see cref="HttpClient"/> compartido por todas las llamadas, con un tiempo de espera de dos minutos
    /// para que una llamada que se quede colgada no bloquee la pantalla indefinidamente.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>Versión fija de la API, para no adoptar cambios de esquema sin querer.</summary>
    private const string ApiVersion = "2024-11-30";

    /// <summary>Modelo prebuilt pensado para facturas, sin entrenamiento propio.</summary>
    private const string ModeloId = "prebuilt-invoice";

    /// <summary>Por debajo de esta confianza (0..1) Azure aún lee el campo, pero añadimos un aviso para que el usuario lo revise sin tener que comprobarlo campo a campo él mismo.</summary>
    private const double ConfianzaMinima = 0.6;

    /// <summary>
    /// Envía <paramref name="contenidoArchivo"/> a Azure y, una vez analizado, lo devuelve mapeado a
    /// <see cref="FacturaeImportadaData"/>. Lanza <see cref="InvalidOperationException"/> con un
    /// mensaje de usuario ya redactado si no hay endpoint/clave configurados, Azure rechaza la
    /// petición o el análisis no consigue reconocer ninguna factura en el archivo.
    /// </summary>
    public async Task<FacturaeImportadaData> AnalizarFacturaAsync(
        byte[] contenidoArchivo,
        string extensionArchivo,
        string endpoint,
        string clave,
        CancellationToken cancelacion = default)
    {
        // An empty array is rejected before any request is sent, so the service is never billed
        // for a call that cannot succeed.
        if (contenidoArchivo == null || contenidoArchivo.Length == 0)
        {
            throw new InvalidOperationException("El archivo seleccionado está vacío.");
        }
        // Both values come from company configuration. Without them the request could only fail
        // with a less helpful HTTP error.
        if (string.IsNullOrWhiteSpace(endpoint) || string.IsNullOrWhiteSpace(clave))
        {
            throw new InvalidOperationException(
                "Falta configurar el extremo y la clave de Azure Document Intelligence en " +
                "\"Tablas > Configuración de empresa\", pestaña \"Importar Facturas (IA)\".");
        }

        string baseUri = endpoint.Trim().TrimEnd('/');
        // An unknown extension is sent as application/octet-stream, which leaves format detection
        // to the service.
        string contentType = ResolverContentType(extensionArchivo);
        string urlAnalisis =
            $"{baseUri}/documentintelligence/documentModels/{ModeloId}:analyze?api-version={ApiVersion}";

        // — Paso 1: enviar el archivo y anotar dónde consultar el resultado ——————————————
        using HttpRequestMessage peticionAnalisis = new(HttpMethod.Post, urlAnalisis);
        // The key is trimmed here and again on each poll, so stray spaces pasted into the
        // configuration do not cause a 401.
        peticionAnalisis.Headers.Add("Ocp-Apim-Subscription-Key", clave.Trim());
        peticionAnalisis.Content = new ByteArrayContent(contenidoArchivo);
        peticionAnalisis.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);

        HttpResponseMessage respuesta;
        try
        {
            // Any exception from SendAsync becomes the connection message, including a
            // cancellation requested through the token. The caller therefore sees
            // InvalidOperationException, not OperationCanceledException, when cancelling during
            // this step.
            respuesta = await _http.SendAsync(peticionAnalisis, cancelacion);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "No se ha podido contactar con Azure Document Intelligence. Comprueba tu conexión a " +
                "internet y que el extremo esté bien escrito (debe terminar en \"cognitiveservices.azure.com\"). " +
                $"Detalle técnico: {ex.Message}");
        }

        if (!respuesta.IsSuccessStatusCode)
        {
            // The body is read before the status check so that the generic error message can
            // include it. A 401 or 403 discards it in favour of a key-specific message.
            string cuerpo = await LeerCuerpoSeguro(respuesta);
            if (respuesta.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new InvalidOperationException(
                    "Azure ha rechazado la clave de Document Intelligence. Revisa en " +
                    "\"Configuración de empresa\" que la clave esté bien copiada, sin espacios de más ni cortada.");
            }
            throw new InvalidOperationException(
                $"Azure Document Intelligence ha devuelto un error ({(int)respuesta.StatusCode}) al enviar el " +
                $"archivo. Detalle: {cuerpo}");
        }

        // The result is not in this response. Only this header says where to poll, so without it
        // there is nothing to wait for.
        if (!respuesta.Headers.TryGetValues("Operation-Location", out IEnumerable<string>? cabeceraUbicacion) ||
            cabeceraUbicacion == null ||
            !cabeceraUbicacion.Any())
        {
            throw new InvalidOperationException(
                "Azure ha aceptado el archivo pero no ha indicado dónde consultar el resultado (falta la " +
                "cabecera \"Operation-Location\"). Puede que la versión de la API ya no sea la vigente -- avisa " +
                "para revisarlo.");
        }
        // Only the first value is used. One header value is expected.
        string urlResultado = cabeceraUbicacion.First();

        // — Paso 2: consultar hasta que termine (o falle) ——————————————————————————————————
        // 60 intentos × 1,5 s ≈ 90 s máximos.
        const int maximoIntentos = 60;
        // The 90 s limit in the timeout message below is derived from these two values (60 × 1.5
        // s). If either changes, the message must change too.
        const int esperaMilisegundosEntreIntentos = 1500;

        for (int intento = 0; intento < maximoIntentos; intento++)
        {
            // The delay comes before the first GET, so the first poll happens 1.5 s after
            // submission rather than immediately. Cancellation here throws straight through,
            // without being wrapped.
            await Task.Delay(esperaMilisegundosEntreIntentos, cancelacion);

            using HttpRequestMessage peticionEstado = new(HttpMethod.Get, urlResultado);
            // Each poll needs the key again. The Operation-Location URL alone is not
            // authenticated.
            peticionEstado.Headers.Add("Ocp-Apim-Subscription-Key", clave.Trim());
            using HttpResponseMessage respuestaEstado = await _http.SendAsync(peticionEstado, cancelacion);
            // The body is read even on error so it can be shown in the message.
            string contenidoEstado = await respuestaEstado.Content.ReadAsStringAsync(cancelacion);
            if (!respuestaEstado.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"Azure Document Intelligence ha devuelto un error consultando el resultado " +
                    $"({(int)respuestaEstado.StatusCode}). Detalle: {contenidoEstado}");
            }

            using JsonDocument documento = JsonDocument.Parse(contenidoEstado);
            // A missing or null "status" becomes an empty string. That counts as an intermediate
            // state, so the loop keeps polling until it runs out of attempts.
            string estado = documento.RootElement.TryGetProperty("status", out JsonElement estadoElement)
                ? estadoElement.GetString() ?? string.Empty
                : string.Empty;

            // The comparison ignores case so "Succeeded" and "succeeded" are handled the same way.
            if (string.Equals(estado, "succeeded", StringComparison.OrdinalIgnoreCase))
            {
                // The JsonDocument is disposed when this iteration ends. MapearResultado must copy
                // everything it needs into strings and decimals before returning, which it does.
                return MapearResultado(documento.RootElement);
            }
            if (string.Equals(estado, "failed", StringComparison.OrdinalIgnoreCase))
            {
                // A "failed" status may arrive without error.message. The fallback text keeps the
                // message complete.
                string motivo = documento.RootElement.TryGetProperty("error", out JsonElement error) &&
                                error.TryGetProperty("message", out JsonElement mensaje)
                    ? mensaje.GetString() ?? "sin detalle"
                    : "sin detalle";
                throw new InvalidOperationException(
                    $"Azure Document Intelligence no ha podido leer este archivo. Motivo: {motivo}");
            }
            // Cualquier otro estado intermedio (p. ej. «running») sigue el bucle.
        }

        // Reached only after 60 polls that were neither succeeded nor failed.
        throw new InvalidOperationException(
            "Azure Document Intelligence está tardando demasiado en analizar este archivo (más de 90 " +
            "segundos). Inténtalo de nuevo más tarde.");
    }

    /// <summary>
    /// Lee el cuerpo de una respuesta de error; si no se puede leer, devuelve un texto fijo para que
    /// el mensaje con el código de estado se construya igualmente.
    /// </summary>
    private static async Task<string> LeerCuerpoSeguro(HttpResponseMessage respuesta)
    {
        // Reading may fail on a broken connection. This method must not throw, so that the status
        // code still reaches the user.
        try
        {
            return await respuesta.Content.ReadAsStringAsync();
        }
        catch
        {
            return "(sin detalle)";
        }
    }

    /// <summary>
    /// Tipo de contenido que se envía en la cabecera <c>Content-Type</c>, según la extensión del
    /// archivo (PDF, JPEG, PNG, TIFF, BMP); cualquier otra se envía como binario genérico.
    /// </summary>
    private static string ResolverContentType(string extension)
    {
        // The extension is accepted with or without a leading dot and in any case. Both ".PDF" and
        // "pdf" become "pdf".
        string extensionNormalizada = (extension ?? string.Empty).TrimStart('.').ToLowerInvariant();
        return extensionNormalizada switch
        {
            "pdf" => "application/pdf",
            "jpg" or "jpeg" => "image/jpeg",
            "png" => "image/png",
            "tif" or "tiff" => "image/tiff",
            "bmp" => "image/bmp",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Convierte la respuesta JSON de <c>prebuilt-invoice</c> en los mismos datos que un
    /// Facturae: datos del emisor + cabecera + líneas + IBAN. Si la base imponible no viene, se deduce
    /// del total (restando el IVA leído, si lo hay) y se anota en los avisos cuando faltaba en la respuesta.
    /// </summary>
    private static FacturaeImportadaData MapearResultado(JsonElement raiz)
    {
        // Warnings accumulate across all fields and are returned to the import screen, which shows
        // them to the user.
        List<string> avisos = new();

        // A successful analysis can still have an empty "documents" array, for example when the
        // file is not an invoice. That case is reported as an error rather than returning blank
        // data.
        if (!raiz.TryGetProperty("analyzeResult", out JsonElement analyzeResult) ||
            !analyzeResult.TryGetProperty("documents", out JsonElement documentos) ||
            documentos.ValueKind != JsonValueKind.Array ||
            documentos.GetArrayLength() == 0)
        {
            throw new InvalidOperationException(
                "Azure Document Intelligence no ha reconocido ninguna factura en este archivo. Comprueba " +
                "que el PDF/imagen se vea con nitidez y que sea realmente una factura.");
        }

        // Only the first detected document is mapped. Any further invoices in the same file are
        // ignored.
        JsonElement documento = documentos[0];
        // Field names are compared ignoring case. A missing "fields" object gives an empty
        // dictionary, so every field falls back to empty or zero with its warning.
        Dictionary<string, JsonElement> campos = documento.TryGetProperty("fields", out JsonElement fields) &&
                                                 fields.ValueKind == JsonValueKind.Object
            ? fields.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);

        // — Proveedor ——————————————————————————————————————————————
        string nifEmisor = LimpiarNif(ObtenerTexto(campos, "VendorTaxId", avisos, "NIF/CIF del proveedor"));
        // A missing name returns an empty string with no warning; only low confidence produces a
        // warning.
        string nombreEmisor = ObtenerTexto(campos, "VendorName", avisos, "nombre del proveedor");
        var (direccion, codigoPostal, poblacion, provincia, codigoPais) =
            ObtenerDireccion(campos, "VendorAddress", avisos, "dirección del proveedor");

        // — Cabecera —————————————————————————————————————————————
        string numeroFacturaProveedor = ObtenerTexto(campos, "InvoiceId", avisos, "número de factura");
        // A missing date warns here, whereas a date that is present but unparseable returns empty
        // silently.
        string fechaIso = ObtenerFechaIso(campos, "InvoiceDate", avisos);
        // The total is mandatory: if it is missing, a warning is added and the value is 0.
        var (total, codigoMoneda) = ObtenerImporteYMoneda(campos, "InvoiceTotal", avisos, "total de la factura");
        // Presence is checked separately because a SubTotal that is present but equal to 0 also
        // triggers the deduction below. Only a truly missing SubTotal adds the warning.
        bool sinSubtotal = !campos.ContainsKey("SubTotal");
        // SubTotal and TotalTax are optional, so their absence adds no warning of its own.
        decimal baseImponible = ObtenerImporteYMoneda(campos, "SubTotal", avisos, "base imponible", opcional: true).Importe;
        decimal ivaImporte = ObtenerImporteYMoneda(campos, "TotalTax", avisos, "IVA", opcional: true).Importe;

        // Si no viene la base, se deduce del total restando el IVA leído (o es el total entero si
        // tampoco viene el IVA); se anota el aviso cuando la base faltaba en la respuesta.
        if (baseImponible <= 0 && total > 0)
        {
            // Example: total 121.00 with VAT 21.00 gives a base of 100.00. With no VAT read, the
            // base is the full 121.00.
            baseImponible = ivaImporte > 0 ? total - ivaImporte : total;
            if (sinSubtotal)
            {
                avisos.Add("La base imponible no venía por separado en la factura leída por Azure; se ha calculado " +
                           "restando el IVA del total -- revísala.");
            }
        }

        // Passing no warning list or label means payment terms never produce warnings.
        string condicionesPagoTexto = ObtenerTexto(campos, "PaymentTerm");

        // — IBAN (a nivel de documento, no de línea) ———————————————————————————————————
        var (iban, bic) = ObtenerIbanYBic(campos);

        // — Líneas ————————————————————————————————————————————————
        List<FacturaeImportadaLinea> lineas = new();
        // Items is a field whose rows are inside valueArray. Each row holds its own fields inside
        // valueObject.
        if (campos.TryGetValue("Items", out JsonElement items) &&
            items.TryGetProperty("valueArray", out JsonElement itemsArray) &&
            itemsArray.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement fila in itemsArray.EnumerateArray())
            {
                // Rows without an object are skipped rather than added as blank lines.
                if (!fila.TryGetProperty("valueObject", out JsonElement objeto) || objeto.ValueKind != JsonValueKind.Object)
                {
                    // Skipping a row never stops the loop, so the remaining rows are still mapped.
                    continue;
                }
                var camposLinea = objeto.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
                // Line fields pass no warning list, so per-line problems do not fill the warnings
                // with noise.
                string descripcion = ObtenerTexto(camposLinea, "Description");
                // A missing quantity counts as 1, and the assignment below also turns 0 or
                // negatives into 1. A line therefore always has a positive quantity.
                decimal cantidad = ObtenerNumero(camposLinea, "Quantity", 1m);
                decimal precioUnitario = ObtenerNumero(camposLinea, "UnitPrice", 0m);
                // Only the amount is used; the line currency is discarded, and the document
                // currency applies.
                decimal totalLinea = ObtenerImporteYMoneda(camposLinea, "Amount", avisos: null, etiqueta: string.Empty, opcional: true).Importe;

                lineas.Add(new FacturaeImportadaLinea
                {
                    Descripcion = descripcion,
                    Cantidad = cantidad > 0 ? cantidad : 1m,
                    PrecioUnitario = precioUnitario,
                    Total = totalLinea
                });
            }
        }

        // When the service gives no currency, the currency defaults to "EUR".
        return new FacturaeImportadaData
        {
            NifEmisor = nifEmisor,
            NombreEmisor = nombreEmisor,
            Direccion = direccion,
            CodigoPostal = codigoPostal,
            Poblacion = poblacion,
            Provincia = provincia,
            CodigoPais = codigoPais,
            NumeroFacturaProveedor = numeroFacturaProveedor,
            FechaEmisionIso = fechaIso,
            CodigoMoneda = string.IsNullOrWhiteSpace(codigoMoneda) ? "EUR" : codigoMoneda,
            BaseImponible = baseImponible,
            ImporteIva = ivaImporte,
            Total = total,
            Lineas = lineas,
            Iban = iban,
            Bic = bic,
            CondicionesPagoTexto = condicionesPagoTexto,
            Avisos = avisos
        };
    }

    /// <summary>
    /// El campo <c>PaymentDetails</c> es un <c>array</c> de objetos; se toma el primero que tenga
    /// <c>IBAN</c> relleno junto con su <c>SWIFT</c> como el BIC de la misma entrada.
    /// </summary>
    private static (string Iban, string Bic) ObtenerIbanYBic(Dictionary<string, JsonElement> campos)
    {
        // Each level that is missing or of the wrong type returns an empty IBAN and BIC. The
        // caller never receives null.
        if (!campos.TryGetValue("PaymentDetails", out JsonElement detalles))
        {
            return (string.Empty, string.Empty);
        }
        if (!detalles.TryGetProperty("valueArray", out JsonElement array) || array.ValueKind != JsonValueKind.Array)
        {
            return (string.Empty, string.Empty);
        }

        foreach (JsonElement entrada in array.EnumerateArray())
        {
            if (!entrada.TryGetProperty("valueObject", out JsonElement objeto) || objeto.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // Keys inside each entry are matched ignoring case, the same as for the document
            // fields.
            var camposEntrada = objeto.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
            string iban = ObtenerTexto(camposEntrada, "IBAN");
            // Entries with an empty IBAN are skipped, so a BIC is never returned without an IBAN.
            if (!string.IsNullOrWhiteSpace(iban))
            {
                string bic = ObtenerTexto(camposEntrada, "SWIFT");
                // Spaces are removed from the IBAN and it is uppercased, so "es12 3456" becomes
                // "ES123456". The BIC is kept exactly as read.
                return (iban.Replace(" ", string.Empty).ToUpperInvariant(), bic);
            }
        }
        return (string.Empty, string.Empty);
    }

    /// <summary>
    /// Texto (<c>valueString</c>, o el fragmento del documento en bruto si el campo no se interpretó
    /// del todo) de un campo tipo «cadena»; vacío si el campo no viene en la respuesta.
    /// </summary>
    private static string ObtenerTexto(Dictionary<string, JsonElement> campos, string clave, List<string>? avisos = null, string etiqueta = "")
    {
        // A missing field returns an empty string and adds no warning, even when a label is given.
        if (!campos.TryGetValue(clave, out JsonElement campo))
        {
            return string.Empty;
        }
        // The confidence check runs before the value is read, so a field with low confidence but
        // no readable value still warns.
        AvisarSiConfianzaBaja(campo, avisos, etiqueta);

        if (campo.TryGetProperty("valueString", out JsonElement valor) && valor.ValueKind == JsonValueKind.String)
        {
            return (valor.GetString() ?? string.Empty).Trim();
        }
        // If valueString is absent, the raw text the service located is used instead.
        if (campo.TryGetProperty("content", out JsonElement contenido) && contenido.ValueKind == JsonValueKind.String)
        {
            return (contenido.GetString() ?? string.Empty).Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// Dirección del proveedor como campo tipo «dirección» del modelo (<c>valueAddress</c> con
    /// <c>streetAddress</c>/<c>postalCode</c>/<c>city</c>/<c>state</c>/<c>countryRegion</c> por
    /// separado); si Azure solo lee el bloque de texto sin subcampos, se usa el fragmento entero
    /// como «calle» y se deja el resto vacío para rellenarlo a mano.
    /// </summary>
    private static (string Direccion, string CodigoPostal, string Poblacion, string Provincia, string CodigoPais)
        ObtenerDireccion(Dictionary<string, JsonElement> campos, string clave, List<string> avisos, string etiqueta)
    {
        if (!campos.TryGetValue(clave, out JsonElement campo))
        {
            return (string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        }
        // The confidence warning applies to the whole address, not to each subfield.
        AvisarSiConfianzaBaja(campo, avisos, etiqueta);

        if (campo.TryGetProperty("valueAddress", out JsonElement direccion) && direccion.ValueKind == JsonValueKind.Object)
        {
            string calle = TextoDeSubcampo(direccion, "streetAddress");
            if (string.IsNullOrWhiteSpace(calle))
            {
                // "road" is a fallback for when the service separates the street from the number
                // and leaves streetAddress empty.
                calle = TextoDeSubcampo(direccion, "road");
            }
            string cp = TextoDeSubcampo(direccion, "postalCode");
            string ciudad = TextoDeSubcampo(direccion, "city");
            string provincia = TextoDeSubcampo(direccion, "state");
            string pais = TextoDeSubcampo(direccion, "countryRegion");

            // If there are subfields but no street, the whole raw text is used as the street. The
            // postal code, city and other parts are still kept.
            if (string.IsNullOrWhiteSpace(calle) && campo.TryGetProperty("content", out JsonElement contenido) && contenido.ValueKind == JsonValueKind.String)
            {
                calle = (contenido.GetString() ?? string.Empty).Trim();
            }
            return (calle, cp, ciudad, provincia, pais);
        }
        if (campo.TryGetProperty("content", out JsonElement contenidoSolo) && contenidoSolo.ValueKind == JsonValueKind.String)
        {
            return ((contenidoSolo.GetString() ?? string.Empty).Trim(), string.Empty, string.Empty, string.Empty, string.Empty);
        }
        return (string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// A subfield that is absent or not a string becomes an empty string.
    /// </summary>
    private static string TextoDeSubcampo(JsonElement objetoDireccion, string propiedad)
    {
        if (!objetoDireccion.TryGetProperty(propiedad, out JsonElement valor) || valor.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }
        return (valor.GetString() ?? string.Empty).Trim();
    }

    /// <summary>
    /// Fecha de la factura en formato aaaa-MM-dd, leída del campo tipo «fecha» (<c>valueDate</c>);
    /// vacía si no se puede leer.
    /// </summary>
    private static string ObtenerFechaIso(Dictionary<string, JsonElement> campos, string clave, List<string> avisos)
    {
        // This is the only field that warns when missing without a "mandatory" parameter: the date
        // is always required.
        if (!campos.TryGetValue(clave, out JsonElement campo))
        {
            avisos.Add("No se ha podido leer la fecha de la factura -- revísala en la pantalla siguiente.");
            return string.Empty;
        }
        AvisarSiConfianzaBaja(campo, avisos, "fecha de la factura");

        // valueDate arrives as aaaa-MM-dd. Parsing with the invariant culture and reformatting
        // guarantees that format regardless of the machine's culture.
        if (campo.TryGetProperty("valueDate", out JsonElement valorFecha) && valorFecha.ValueKind == JsonValueKind.String
            && DateTime.TryParse(valorFecha.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha))
        {
            return fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        // A date that exists but cannot be parsed returns empty without any extra warning.
        return string.Empty;
    }

    /// <summary>
    /// Un campo tipo «moneda» (<c>valueCurrency.amount</c> + <c>currencyCode</c>) aporta importe y
    /// divisa en un solo objeto; si viene como número suelto <c>valueNumber</c>, se devuelve ese
    /// importe con la divisa en blanco.
    /// </summary>
    private static (decimal Importe, string Moneda) ObtenerImporteYMoneda(
        Dictionary<string, JsonElement> campos, string clave, List<string>? avisos, string etiqueta, bool opcional = false)
    {
        if (!campos.TryGetValue(clave, out JsonElement campo))
        {
            if (!opcional)
            {
                // With avisos null, as for lines, a missing field adds no warning even when it is
                // not optional.
                avisos?.Add($"No se ha podido leer el {etiqueta} -- revísalo en la pantalla siguiente.");
            }
            return (0m, string.Empty);
        }
        AvisarSiConfianzaBaja(campo, avisos, etiqueta);

        if (campo.TryGetProperty("valueCurrency", out JsonElement moneda) && moneda.ValueKind == JsonValueKind.Object)
        {
            // A missing or non-numeric amount counts as 0. To callers, that is indistinguishable
            // from a field that was not read.
            decimal importe = moneda.TryGetProperty("amount", out JsonElement importeElement) && importeElement.TryGetDecimal(out decimal importeLeido)
                ? importeLeido
                : 0m;
            string codigoMoneda = moneda.TryGetProperty("currencyCode", out JsonElement monedaElement) && monedaElement.ValueKind == JsonValueKind.String
                ? monedaElement.GetString() ?? string.Empty
                : string.Empty;
            return (importe, codigoMoneda);
        }
        // A plain number has no currency. The caller then falls back to EUR.
        if (campo.TryGetProperty("valueNumber", out JsonElement numero) && numero.TryGetDecimal(out decimal valorNumero))
        {
            return (valorNumero, string.Empty);
        }
        return (0m, string.Empty);
    }

    /// <summary>
    /// The default covers both a missing field and a non-numeric one.
    /// </summary>
    private static decimal ObtenerNumero(Dictionary<string, JsonElement> campos, string clave, decimal porDefecto)
    {
        if (!campos.TryGetValue(clave, out JsonElement campo))
        {
            return porDefecto;
        }
        if (campo.TryGetProperty("valueNumber", out JsonElement numero) && numero.TryGetDecimal(out decimal valorNumero))
        {
            return valorNumero;
        }
        return porDefecto;
    }

    /// <summary>
    /// Añade un aviso, con el porcentaje de confianza que ha dado Azure, cuando uno de los campos
    /// extraídos viene con baja seguridad, para que el usuario lo revise sin tener que comprobar
    /// todos los campos él mismo.
    /// </summary>
    private static void AvisarSiConfianzaBaja(JsonElement campo, List<string>? avisos, string etiqueta)
    {
        // Callers without a label opt out of confidence warnings, as the line fields do.
        if (avisos == null || string.IsNullOrEmpty(etiqueta))
        {
            return;
        }
        if (campo.TryGetProperty("confidence", out JsonElement confianzaElement)
            && confianzaElement.ValueKind == JsonValueKind.Number
            && confianzaElement.TryGetDouble(out double confianza)
            && confianza < ConfianzaMinima)
        {
            // P0 formats the fraction as a whole-number percentage, so 0.45 is shown as "45 %" in
            // the user's culture.
            avisos.Add($"Azure tiene poca confianza leyendo el campo \"{etiqueta}\" ({confianza:P0}) -- revísalo con atención.");
        }
    }

    /// <summary>
    /// Deja el NIF/CIF leído solo con letras y dígitos, en mayúsculas, y le quita el prefijo «ES»
    /// cuando queda con 11 caracteres que empiezan por «ES» (p. ej. «ESB12345678»).
    /// </summary>
    private static string LimpiarNif(string nifBruto)
    {
        if (string.IsNullOrWhiteSpace(nifBruto))
        {
            return string.Empty;
        }
        // Spaces, dashes and dots are removed first, so "ES-B12.345.678" becomes "ESB12345678".
        string soloAlfanumerico = new(nifBruto.Where(char.IsLetterOrDigit).ToArray());
        string sinPrefijo = soloAlfanumerico.ToUpperInvariant();
        // The length is checked so a NIF that is already 9 characters and happens to start with
        // "ES" is not cut short. Only "ES" plus 9 characters loses the prefix.
        if (sinPrefijo.Length == 11 && sinPrefijo.StartsWith("ES", StringComparison.Ordinal))
        {
            sinPrefijo = sinPrefijo[2..];
        }
        return sinPrefijo;
    }
}
