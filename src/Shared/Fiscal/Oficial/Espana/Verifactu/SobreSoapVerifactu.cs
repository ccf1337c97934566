using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// El <b>sobre</b> SOAP en el que la AEAT quiere recibir los registros de
/// VERI*FACTU, y la forma de sacarnos la respuesta.
///
/// <para>
/// El mensaje de alta que genera
/// <see cref="GeneradorRegistrosVerifactu"/> es solo el <b>cuerpo</b>; el
/// envío completo va así:
/// </para>
/// <code>
/// &lt;soapenv:Envelope xmlns:soapenv="http://schemas.xmlsoap.org/soap/envelope/"&gt;
/// &lt;soapenv:Header/&gt;
/// &lt;soapenv:Body&gt;
/// &lt;sum1:RegFactuSistemaFacturacion&gt;
/// …la cabecera y los registros…
/// &lt;/sum1:RegFactuSistemaFacturacion&gt;
/// &lt;/soapenv:Body&gt;
/// &lt;/soapenv:Envelope&gt;
/// </code>
/// <para>
/// Un envío puede llevar <b>varios registros</b> (hasta
/// <see cref="MaximoRegistrosPorEnvio"/>). Esta clase cose varios mensajes ya
/// guardados en uno solo, copiando tal cual sus <c>RegistroFactura</c>.
/// </para>
/// </summary>
public static class SobreSoapVerifactu
{
    public const string NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";

    /// <summary>Dirección de pruebas de la AEAT.</summary>
    public const string DireccionPruebas =
        "https://prewww1.aeat.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP";

    /// <summary>Dirección de producción de la AEAT.</summary>
    public const string DireccionProduccion =
        "https://www1.agenciatributaria.gob.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP";

    /// <summary>La misma dirección de pruebas, pero para los <b>certificados de sello</b>.</summary>
    public const string DireccionPruebasSello =
        "https://prewww10.aeat.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP";

    /// <summary>Y su producción.</summary>
    public const string DireccionProduccionSello =
        "https://www10.agenciatributaria.gob.es/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP";

    /// <summary>La dirección del servicio según el entorno y el tipo de certificado.</summary>
    public static string Direccion(bool entornoPruebas, bool certificadoDeSello)
    {
        // Four endpoints: the environment picks test or production, the certificate kind picks the
        // seal host.
        if (entornoPruebas)
        {
            return certificadoDeSello ? DireccionPruebasSello : DireccionPruebas;
        }

        return certificadoDeSello ? DireccionProduccionSello : DireccionProduccion;
    }

    /// <summary>Un envío lleva como mucho <b>1.000</b> registros.</summary>
    public const int MaximoRegistrosPorEnvio = 1000;

    /// <summary>
    /// Meter el cuerpo de VERI*FACTU en el sobre SOAP.
    /// </summary>
    public static string Envolver(string cuerpoXml)
    {
        // An empty body is rejected because an envelope with no content would still be sent as
        // valid XML.
        if (string.IsNullOrWhiteSpace(cuerpoXml))
        {
            throw new ArgumentException("El cuerpo del envío está vacío.", nameof(cuerpoXml));
        }

        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.Append("<soapenv:Envelope xmlns:soapenv=\"").Append(NsSoap).Append("\">");
        sb.Append("<soapenv:Header/>");
        sb.Append("<soapenv:Body>");
        // The body's own XML declaration must go, since it cannot appear after the envelope has
        // started.
        sb.Append(QuitarDeclaracion(cuerpoXml));
        sb.Append("</soapenv:Body>");
        sb.Append("</soapenv:Envelope>");
        return sb.ToString();
    }

    /// <summary>
    /// Del sobre que devuelve la AEAT, sacar el cuerpo que nos importa
    /// (el <c>RespuestaRegFactuSistemaFacturacion</c>).
    ///
    /// <para>
    /// Si la AEAT ha rechazado el envío entero, el cuerpo lleva un
    /// <c>Fault</c> de SOAP: se lanza una <see cref="FaultAeatException"/> con el
    /// código y la frase de la AEAT en texto.
    /// </para>
    /// </summary>
    public static string ExtraerCuerpo(string respuestaSoap)
    {
        if (string.IsNullOrWhiteSpace(respuestaSoap))
        {
            throw new InvalidOperationException("La AEAT no ha devuelto ninguna respuesta.");
        }

        // Null resolver stops the parser from fetching external DTDs or entities named in the
        // reply.
        var doc = new XmlDocument { XmlResolver = null };

        try
        {
            doc.LoadXml(respuestaSoap);
        }
        catch (XmlException ex)
        {
            throw new InvalidOperationException("La respuesta de la AEAT no es XML válido: " + ex.Message);
        }

        // Body is searched by SOAP namespace, so a Body element in another namespace does not
        // count.
        var body = PrimerElemento(doc.GetElementsByTagName("Body", NsSoap));

        if (body is null)
        {
            // Sin sobre, se admite la respuesta suelta a un alta o a una consulta.
            if (doc.DocumentElement is { } suelto
                && suelto.LocalName is "RespuestaRegFactuSistemaFacturacion"
                    or "RespuestaConsultaFactuSistemaFacturacion")
            {
                return suelto.OuterXml;
            }

            throw new InvalidOperationException(
                "La respuesta de la AEAT no lleva cuerpo SOAP.");
        }

        // A Fault anywhere in the document means the whole submission was rejected and no body is
        // returned.
        var fault = PrimerElemento(doc.GetElementsByTagName("Fault", NsSoap));

        if (fault is not null)
        {
            // A faultcode ending in "Client" (any prefix, any case) marks the problem as being in
            // our message.
            var esDelCliente = TextoHijo(fault, "faultcode").EndsWith("Client", StringComparison.OrdinalIgnoreCase);
            throw new FaultAeatException(
                "La AEAT ha rechazado el envío entero: " + TextoFault(fault),
                esDelCliente);
        }

        // The first element child of Body is returned; whitespace and comment nodes are skipped.
        foreach (XmlNode nodo in body.ChildNodes)
        {
            if (nodo.NodeType == XmlNodeType.Element)
            {
                return nodo.OuterXml;
            }
        }

        throw new InvalidOperationException("El cuerpo de la respuesta de la AEAT viene vacío.");
    }

    /// <summary>
    /// Ensamblar los <b>mensajes ya guardados</b> poniéndoles el nombre
    /// <b>actual</b> del obligado a emitir en la cabecera.
    /// </summary>
    public static string EnsamblarConCabeceraActual(
        IReadOnlyList<string> mensajesGuardados,
        string nombreActual)
        => EnsamblarConCabeceraActual(
            mensajesGuardados, nombreActual, "", "");

    /// <summary>
    /// Marcar la cabecera con <c>RemisionVoluntaria/Incidencia = S</c>.
    /// </summary>
    private static void MarcarIncidencia(XmlDocument doc)
    {
        var cabecera = PrimerElemento(doc.GetElementsByTagName(
            "Cabecera",
            "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd"));

        if (cabecera is null)
        {
            throw new InvalidOperationException("El mensaje no lleva Cabecera.");
        }

        // El RemisionVoluntaria va después de Representante, o de ObligadoEmision si no lo hay.
        XmlNode? obligado = null, representante = null, remision = null;

        foreach (XmlNode n in cabecera.ChildNodes)
        {
            if (n.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            if (n.LocalName == "ObligadoEmision")
            {
                obligado = n;
            }
            else if (n.LocalName == "Representante")
            {
                representante = n;
            }
            else if (n.LocalName == "RemisionVoluntaria")
            {
                remision = n;
            }
        }

        if (obligado is null)
        {
            throw new InvalidOperationException("La cabecera no lleva ObligadoEmision.");
        }

        string ns = obligado.NamespaceURI;
        // A missing RemisionVoluntaria is created with the ObligadoEmision prefix and namespace so
        // it matches its siblings.
        remision ??= doc.CreateElement(obligado.Prefix, "RemisionVoluntaria", ns);

        // Only a newly created node needs inserting; an existing one stays in place.
        if (remision.ParentNode is null)
        {
            // Placed after Representante when present, otherwise straight after ObligadoEmision,
            // keeping schema order.
            cabecera.InsertAfter(remision, representante ?? obligado);
        }

        // An existing Incidencia is overwritten rather than duplicated.
        foreach (XmlNode n in remision.ChildNodes)
        {
            if (n.LocalName == "Incidencia")
            {
                n.InnerText = "S";
                return;
            }
        }

        var incidencia = doc.CreateElement(obligado.Prefix, "Incidencia", ns);
        incidencia.InnerText = "S";
        remision.AppendChild(incidencia);
    }

    /// <summary>
    /// Ensamblar los mensajes guardados y ponerles los datos <b>actuales</b>:
    /// el nombre del obligado a emitir en la cabecera y, en los registros que
    /// se corrigen, el nombre del emisor y el del productor de software.
    ///
    /// <para>
    /// El <c>SistemaInformatico</c> de un registro solo se reescribe si lleva
    /// <b>el NIF</b> del productor; se busca por el NIF y no por el nombre.
    /// </para>
    /// <para>
    /// Si algo falla, sale el mensaje ensamblado sin tocar.
    /// </para>
    /// </summary>
    /// <param name="mensajesGuardados">
    /// El o los mensajes del registro guardado —<b>uno por registro</b>. El
    /// primero manda y los siguientes <b>solo aportan su RegistroFactura</b>.
    /// </param>
    /// <param name="nombreActual">El nombre del obligado a emitir tal como es <b>ahora</b>.</param>
    /// <param name="nifProductorActual">El NIF del productor de software.</param>
    /// <param name="nombreProductorActual">El nombre que se pone al productor de software.</param>
    /// <param name="corregirDentro">
    /// Por <b>cada</b> registro, si se le corrigen el nombre del emisor y el del
    /// sistema informático.
    /// </param>
    /// <param name="incidencia">Si se marca el envío como remitido por incidencia.</param>
    public static string EnsamblarConCabeceraActual(
        IReadOnlyList<string> mensajesGuardados,
        string nombreActual,
        string nifProductorActual,
        string nombreProductorActual,
        IReadOnlyList<bool>? corregirDentro = null,
        bool incidencia = false)
    {
        var ensamblado = Ensamblar(mensajesGuardados);

        string nombre0 = (nombreActual ?? "").Trim();
        string nif0 = (nifProductorActual ?? "").Trim();
        string productor0 = (nombreProductorActual ?? "").Trim();

        // Sin nada que cambiar, el mensaje sale tal cual se ensambló.
        if (nombre0.Length == 0
            && (nif0.Length == 0 || productor0.Length == 0)
            && !incidencia)
        {
            return ensamblado;
        }

        try
        {
            var doc = new XmlDocument { XmlResolver = null };
            // The assembled text has no declaration, but it is stripped again so LoadXml always
            // sees a bare root.
            doc.LoadXml(QuitarDeclaracion(ensamblado));

            if (incidencia)
            {
                MarcarIncidencia(doc);
            }

            var registros = doc.GetElementsByTagName("RegistroFactura", "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd");

            // Los registros que se corrigen, cada uno según lo que se dijo de él.
            var aQuienCorregir = new List<XmlNode>();

            for (int i = 0; i < registros.Count; i++)
            {
                // A missing or shorter flag list means the remaining records are left as stored.
                if (corregirDentro is not null && i < corregirDentro.Count && corregirDentro[i])
                {
                    aQuienCorregir.Add(registros[i]!);
                }
            }

            // El nombre del obligado a emitir en la cabecera.
            if (nombre0.Length > 0)
            {
                foreach (XmlNode nodo in doc.GetElementsByTagName(
                    "Cabecera", "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd"))
                {
                    foreach (XmlNode dentro in nodo.ChildNodes)
                    {
                        if (dentro.LocalName != "ObligadoEmision")
                        {
                            continue;
                        }

                        foreach (XmlNode n in dentro.ChildNodes)
                        {
                            if (n.LocalName == "NombreRazon")
                            {
                                // Names are cut to 120 characters, e.g. a 130-character name keeps
                                // its first 120.
                                n.InnerText = nombre0.Length <= 120 ? nombre0 : nombre0[..120];
                            }
                        }
                    }
                }
            }

            // El nombre del emisor, solo en los registros que se corrigen.
            if (nombre0.Length > 0)
            {
                foreach (XmlNode registro in aQuienCorregir)
                {
                    // Issuer names are changed only inside flagged records; others keep what was
                    // registered.
                    foreach (XmlNode n in ((XmlElement)registro).GetElementsByTagName(
                        "NombreRazonEmisor", "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd"))
                    {
                        n.InnerText = nombre0.Length <= 120 ? nombre0 : nombre0[..120];
                    }
                }
            }

            // Y el nombre del productor, solo en el sistema informático que lleva su NIF.
            if (nif0.Length > 0 && productor0.Length > 0)
            {
                foreach (XmlNode registro in aQuienCorregir)
                {
                    foreach (XmlNode sistema in ((XmlElement)registro).GetElementsByTagName(
                        "SistemaInformatico", "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd"))
                    {
                        XmlNode? nifNodo = null, nombreNodo = null;

                        foreach (XmlNode n in sistema.ChildNodes)
                        {
                            if (n.LocalName == "NIF")
                            {
                                nifNodo = n;
                            }
                            else if (n.LocalName == "NombreRazon")
                            {
                                nombreNodo = n;
                            }
                        }

                        if (nifNodo is not null
                            && nombreNodo is not null
                            && string.Equals(nifNodo.InnerText.Trim(), nif0, StringComparison.OrdinalIgnoreCase))
                        {
                            nombreNodo.InnerText = productor0.Length <= 120 ? productor0 : productor0[..120];
                        }
                    }
                }
            }

            // Output is the root without declaration, matching what Ensamblar returns.
            return doc.DocumentElement?.OuterXml ?? ensamblado;
        }
        catch (Exception)
        {
            return ensamblado;
        }
    }

    /// <param name="mensajesGuardados">
    /// Los mensajes guardados, <b>uno por registro</b>. El primero manda y los
    /// siguientes <b>solo aportan su <c>RegistroFactura</c></b>: un mismo XML no
    /// puede llevar dos cabeceras.
    /// </param>
    public static string Ensamblar(IReadOnlyList<string> mensajesGuardados)
    {
        if (mensajesGuardados is null)
        {
            throw new ArgumentNullException(nameof(mensajesGuardados));
        }

        if (mensajesGuardados.Count == 0)
        {
            throw new InvalidOperationException("No hay ningún registro que enviar.");
        }

        // Above 1,000 records the whole assembly is refused rather than split.
        if (mensajesGuardados.Count > MaximoRegistrosPorEnvio)
        {
            throw new InvalidOperationException(
                $"Un envío no puede llevar más de {MaximoRegistrosPorEnvio} registros (lleva {mensajesGuardados.Count}).");
        }

        var doc = new XmlDocument { XmlResolver = null };
        doc.LoadXml(QuitarDeclaracion(mensajesGuardados[0]));

        if (doc.DocumentElement is not XmlElement maestro)
        {
            throw new InvalidOperationException("El registro guardado no tiene contenido.");
        }

        // The first message supplies header and root, so it must be a RegFactuSistemaFacturacion.
        if (maestro.LocalName != "RegFactuSistemaFacturacion")
        {
            throw new InvalidOperationException(
                $"El registro guardado no es un mensaje de VERI*FACTU (raíz \"{maestro.LocalName}\").");
        }

        for (int i = 1; i < mensajesGuardados.Count; i++)
        {
            var otro = new XmlDocument { XmlResolver = null };
            otro.LoadXml(QuitarDeclaracion(mensajesGuardados[i]));

            var regs = otro.GetElementsByTagName(
                "RegistroFactura",
                "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd");

            // A later message with no record is an error instead of being silently dropped.
            if (regs.Count == 0)
            {
                throw new InvalidOperationException(
                    $"El registro guardado nº {i + 1} no lleva ningún RegistroFactura.");
            }

            // Every RegistroFactura of a later message is appended, so one stored message may
            // contribute several.
            foreach (XmlNode reg in regs)
            {
                // Copiados tal cual.
                maestro.AppendChild(doc.ImportNode(reg, deep: true));
            }
        }

        return maestro.OuterXml;
    }

    /// <summary>Los <c>RegistroFactura</c> de un mensaje, para llevar la cuenta.</summary>
    public static int ContarRegistros(string mensajeXml)
    {
        var doc = new XmlDocument { XmlResolver = null };
        doc.LoadXml(QuitarDeclaracion(mensajeXml));

        return doc.GetElementsByTagName(
            "RegistroFactura",
            "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd").Count;
    }

    /// <summary>La declaración <c>&lt;?xml …?&gt;</c> no puede ir en mitad de un documento.</summary>
    private static string QuitarDeclaracion(string xml)
    {
        // A leading BOM or whitespace would hide the declaration from the StartsWith check.
        string limpio = (xml ?? "").TrimStart('\uFEFF', ' ', '\t', '\r', '\n');

        if (!limpio.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
        {
            return limpio;
        }

        int fin = limpio.IndexOf("?>", StringComparison.Ordinal);
        // A declaration with no closing "?>" is left as is and lets the parser report it.
        return fin < 0 ? limpio : limpio[(fin + 2)..].TrimStart();
    }

    private static XmlNode? PrimerElemento(XmlNodeList lista)
    {
        foreach (XmlNode n in lista)
        {
            if (n.NodeType == XmlNodeType.Element)
            {
                return n;
            }
        }

        return null;
    }

    /// <summary>
    /// El código que viene dentro de un texto de la AEAT en la forma
    /// «<c>Codigo[4228]</c>»; vacío si no lo lleva.
    /// </summary>
    public static string CodigoDelFault(string? texto)
    {
        // Only digits inside "Codigo[...]" are taken, e.g. "Codigo[4228] ..." gives "4228".
        var m = Regex.Match(texto ?? "", @"Codigo\[(\d+)\]");
        return m.Success ? m.Groups[1].Value : "";
    }

    private static string TextoFault(XmlNode fault)
    {
        var codigo = TextoHijo(fault, "faultcode");
        var mensaje = TextoHijo(fault, "faultstring");
        var detalle = TextoHijo(fault, "detail");

        var partes = new List<string>();

        if (mensaje.Length > 0)
        {
            partes.Add(mensaje);
        }

        if (codigo.Length > 0)
        {
            partes.Add("(" + codigo + ")");
        }

        // Detail is added only when it adds something beyond the fault string.
        if (detalle.Length > 0 && detalle != mensaje)
        {
            partes.Add(detalle);
        }

        // With none of the three children present, the whole fault text is used so the message is
        // never empty.
        return partes.Count > 0 ? string.Join(" ", partes) : fault.InnerText.Trim();
    }

    private static string TextoHijo(XmlNode nodo, string nombre)
    {
        foreach (XmlNode n in nodo.ChildNodes)
        {
            if (n.NodeType == XmlNodeType.Element && string.Equals(n.LocalName, nombre, StringComparison.OrdinalIgnoreCase))
            {
                return n.InnerText.Trim();
            }
        }

        return "";
    }
}

/// <summary>
/// La AEAT ha rechazado el envío <b>entero</b> (un <c>soapenv:Fault</c>, a
/// diferencia del rechazo por registro, que viene dentro de la respuesta).
/// </summary>
public sealed class FaultAeatException(string mensaje, bool esDelCliente)
    : InvalidOperationException(mensaje)
{
    /// <summary>
    /// Si el <c>faultcode</c> de la AEAT acaba en «Client», es decir, si el
    /// problema es de <b>nuestro</b> mensaje.
    /// </summary>
    public bool EsDelCliente { get; } = esDelCliente;
}
