using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Serializa los mensajes y valida los XML contra los esquemas oficiales,
/// sin mandar nada a la AEAT.
///
/// Los XSD de la AEAT hacen <c>xs:import</c> de los de la firma XML; se
/// satisfacen con la versión pequeña vendorizada (xmldsig-stub.xsd) a la que
/// apunta el Resolver.
/// </summary>
public static class VerifactuXml
{
    /// <summary>
    /// Resource names are the default namespace plus folder; every embedded schema is looked up as
    /// this prefix plus its file name.
    /// </summary>
    private const string PrefijoRecurso = "Verifactu.Esquemas.";
    /// <summary>
    /// Fake base URI given to each embedded schema so that relative imports resolve through
    /// ResolverEsquemas instead of the network or disk.
    /// </summary>
    private const string BaseUriEsquemas = "http://esquemas.verifactu.local/";

    /// <summary>
    /// Built once under _bloqueo and then shared; callers must not add to or recompile the returned
    /// set.
    /// </summary>
    private static XmlSchemaSet? _esquemas;
    private static readonly object _bloqueo = new();

    /// <summary>
    /// Fixed prefixes so the output uses sum and sum1 rather than generated ones like q1; the URIs
    /// must match the namespaces the model types serialize into.
    /// </summary>
    private static XmlSerializerNamespaces Prefijos()
    {
        var ns = new XmlSerializerNamespaces();
        ns.Add("sum", "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd");
        ns.Add("sum1", "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd");
        return ns;
    }

    // =============================================================================
    // Serialización
    // =============================================================================

    /// <summary>
    /// Serializa el mensaje a XML. No incluye la declaración <c>&lt;?xml ...?&gt;</c>.
    /// </summary>
    public static string Serializar(RegFactuSistemaFacturacion mensaje)
    {
        var serializador = new XmlSerializer(typeof(RegFactuSistemaFacturacion));
        var ajustes = new XmlWriterSettings
        {
            OmitXmlDeclaration = true,
            Encoding = new System.Text.UTF8Encoding(false),
            Indent = true,
        };

        // Writing to a StringBuilder makes the writer report UTF-16, but since the declaration is
        // omitted the Encoding setting never appears in the output.
        var salida = new System.Text.StringBuilder();
        using (var escritor = XmlWriter.Create(salida, ajustes))
        {
            // The writer must be disposed before ToString, or the last buffered content is
            // missing.
            serializador.Serialize(escritor, mensaje, Prefijos());
        }

        return salida.ToString();
    }

    /// <summary>
    /// Lee la respuesta <c>RespuestaRegFactuSistemaFacturacion</c> de la AEAT.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// El XML no contiene la respuesta esperada (típico de un error SOAP).
    /// </exception>
    public static RespuestaRegFactuSistemaFacturacion LeerRespuesta(string xml)
    {
        // No resolver, so external entities or DTDs in a reply are never fetched.
        var doc = new XmlDocument { XmlResolver = null };
        doc.LoadXml(xml);

        // Searched by name anywhere in the document, so a reply wrapped in a SOAP envelope and
        // body still works; only the first match is read.
        var nodo = doc.GetElementsByTagName(
            nameof(RespuestaRegFactuSistemaFacturacion),
            "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/RespuestaSuministro.xsd").Item(0);
        if (nodo is null)
        {
            throw new InvalidOperationException(
                "La respuesta no contiene RespuestaRegFactuSistemaFacturacion.");
        }

        var serializador = new XmlSerializer(typeof(RespuestaRegFactuSistemaFacturacion));
        using var lector = new XmlNodeReader(nodo);
        var respuesta = serializador.Deserialize(lector) as RespuestaRegFactuSistemaFacturacion;

        return respuesta ?? throw new InvalidOperationException(
            "No se ha podido leer la respuesta de la AEAT.");
    }

    // =============================================================================
    // Validación
    // =============================================================================

    /// <summary>
    /// Valida un XML contra los esquemas oficiales. Devuelve la lista de
    /// errores; vacía si es válido.
    /// </summary>
    public static List<string> Validar(string xml)
    {
        var errores = new List<string>();

        var ajustes = new XmlReaderSettings
        {
            ValidationType = ValidationType.Schema,
            Schemas = Esquemas(),
            XmlResolver = null,
            DtdProcessing = DtdProcessing.Prohibit,
        };
        // Warnings are collected too, so a non-empty list does not always mean the XML is invalid;
        // each entry starts with Error or Aviso.
        ajustes.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
        ajustes.ValidationEventHandler += (_, e) => errores.Add(
            $"{(e.Severity == XmlSeverityType.Error ? "Error" : "Aviso")} (línea {e.Exception?.LineNumber}, posición {e.Exception?.LinePosition}): {e.Message}");

        // Malformed XML throws XmlException here instead of being added to the list.
        using var lector = XmlReader.Create(new StringReader(xml), ajustes);
        // Validation happens only as the reader advances, so the whole document must be read.
        while (lector.Read()) { }

        return errores;
    }

    /// <summary>
    /// Carga los cinco esquemas oficiales y la firma XML vendorizada en un
    /// conjunto de esquemas. Se cachea: se carga una vez.
    /// </summary>
    public static XmlSchemaSet Esquemas()
    {
        lock (_bloqueo)
        {
            if (_esquemas is not null)
            {
                return _esquemas;
            }

            var conjunto = new XmlSchemaSet
            {
                XmlResolver = new ResolverEsquemas(),
            };

            // Shared types come first, ahead of the schemas that import them; Compile then fails
            // on any missing import or conflicting definition.
            conjunto.Add("https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd", CrearLector("SuministroInformacion.xsd"));
            conjunto.Add("https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd", CrearLector("SuministroLR.xsd"));
            conjunto.Add("https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/RespuestaSuministro.xsd", CrearLector("RespuestaSuministro.xsd"));
            conjunto.Add("https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/ConsultaLR.xsd", CrearLector("ConsultaLR.xsd"));
            conjunto.Add("https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/RespuestaConsultaLR.xsd", CrearLector("RespuestaConsultaLR.xsd"));

            conjunto.Compile();

            _esquemas = conjunto;
            return conjunto;
        }
    }

    /// <summary>
    /// The base URI gives relative schemaLocation values a root that ResolverEsquemas can map back
    /// to a resource name.
    /// </summary>
    private static XmlReader CrearLector(string fichero)
        => XmlReader.Create(AbrirRecurso(fichero), new XmlReaderSettings
        {
            XmlResolver = new ResolverEsquemas(),
            DtdProcessing = DtdProcessing.Prohibit,
        }, BaseUriEsquemas + fichero);

    private static Stream AbrirRecurso(string fichero)
    {
        var asm = typeof(VerifactuXml).Assembly;
        var stream = asm.GetManifestResourceStream(PrefijoRecurso + fichero);
        // A missing resource is a build setup error, so this throws instead of skipping the
        // schema.
        if (stream is null)
        {
            throw new FileNotFoundException(
                "No se encuentra el esquema incrustado de VERI*FACTU: " + fichero +
                ". Revisa el EmbeddedResource de SolvaDor.csproj.");
        }
        return stream;
    }

    /// <summary>
    /// Resuelve las importaciones de los esquemas de la AEAT. Las de la firma
    /// XML se sirven con la versión pequeña propia; el resto, con el esquema
    /// incrustado del mismo nombre.
    /// </summary>
    private sealed class ResolverEsquemas : XmlResolver
    {
        public override object GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn)
        {
            // Only the file name is used, so any host or folder that ends in a known schema name
            // gets the embedded copy.
            var nombre = Path.GetFileName(absoluteUri.AbsolutePath);
            // Anything from w3.org or named xmldsig gets the small local signature schema, so no
            // schema is ever downloaded.
            if (absoluteUri.Host.Contains("w3.org", StringComparison.OrdinalIgnoreCase)
                || nombre.StartsWith("xmldsig", StringComparison.OrdinalIgnoreCase))
            {
                return AbrirRecurso("xmldsig-stub.xsd");
            }

            return AbrirRecurso(nombre);
        }

        public override Uri ResolveUri(Uri? baseUri, string? relativeUri)
        {
            // Absolute references pass through unchanged, and GetEntity maps them by file name;
            // relative ones hang off BaseUriEsquemas.
            if (relativeUri is not null && Uri.TryCreate(relativeUri, UriKind.Absolute, out var absoluta))
            {
                return absoluta;
            }
            return new Uri(new Uri(BaseUriEsquemas), relativeUri ?? "");
        }
    }
}
