/*
 * Builds and checks XAdES-EPES enveloped signatures for Facturae invoices on top of .NET's
 * SignedXml. Firmar vets the certificate with MotivoCertificadoNoSirve and parses the XML with
 * Leer. It then builds a KeyInfo and a ds:Object holding the output of
 * ConstruirQualifyingProperties, signs three references (whole document, SignedProperties,
 * KeyInfo), appends the Signature to the root and serialises with Escribir. Finally it runs
 * Comprobar on its own output and throws if any problem comes back. One IdsFirma value feeds every
 * Id, so Target, ObjectReference and the reference URIs stay consistent. FirmadorConContexto
 * resolves those Ids in a side copy of the document, since they live only inside the signature
 * being built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Documentos;

/// <summary>
/// Firma XAdES-EPES de las facturas en formato Facturae.
///
///  1) <see cref="Firmar"/> firma XML ya hecho.
///  2) <see cref="ConstruirQualifyingProperties"/> no firma nada: da el fragmento XAdES para meterlo en una firma.
///  3) <see cref="Comprobar"/> comprueba una firma.
/// </summary>
public static class FirmaFacturae
{
    /// <summary>
    /// Firmar and ConstruirQualifyingProperties write these URIs, and Comprobar compares against
    /// the same strings exactly, so editing one changes both what is produced and what is accepted.
    /// </summary>
    public const string EspacioDsig = "http://www.w3.org/2000/09/xmldsig#";
    public const string EspacioXades = "http://uri.etsi.org/01903/v1.3.2#";
    public const string TipoSignedProperties = "http://uri.etsi.org/01903#SignedProperties";
    public const string MetodoFirma = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
    public const string MetodoHuella = "http://www.w3.org/2001/04/xmlenc#sha256";
    public const string Canonicalizacion = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
    public const string TransformacionEnvuelta = "http://www.w3.org/2000/09/xmldsig#enveloped-signature";

    /// <summary>El espacio de nombres de Facturae 3.2.2.</summary>
    public const string EspacioFacturae322 = "http://www.facturae.gob.es/formato/Versiones/Facturaev3_2_2.xml";

    /// <summary>
    /// ¿Por qué no se puede firmar una factura con este certificado? Lo primero que comprobamos, para decir el motivo
    /// antes de fabricar una firma que después nadie acepta.
    /// </summary>
    public static string? MotivoCertificadoNoSirve(X509Certificate2 certificado, DateTime ahora)
    {
        // A null certificate is the only case that throws; every other reason the certificate
        // can't be used comes back as translated text.
        if (certificado == null) throw new ArgumentNullException(nameof(certificado));

        // The checks run in a fixed order and the first one that fails wins: a certificate that is
        // both expired and missing its private key reports only the missing key.
        if (!certificado.HasPrivateKey)
        {
            return T("Facturae.Firma.SinClavePrivada",
                "El certificado no lleva la clave privada, y sin ella no se puede firmar. " +
                "Hay que exportarlo otra vez como .pfx marcando «exportar la clave privada».");
        }
        // NotAfter and NotBefore are expressed in local time, which is why Firmar passes
        // momento.LocalDateTime rather than the raw offset value.
        if (ahora > certificado.NotAfter)
        {
            return string.Format(CultureInfo.CurrentCulture,
                T("Facturae.Firma.Caducado",
                  "El certificado caducó el {0:dd/MM/yyyy}. Una factura firmada con un certificado caducado no la " +
                  "acepta nadie: hay que renovarlo."), certificado.NotAfter);
        }
        if (ahora < certificado.NotBefore)
        {
            return string.Format(CultureInfo.CurrentCulture,
                T("Facturae.Firma.TodaviaNoVale",
                  "El certificado no empieza a valer hasta el {0:dd/MM/yyyy}."), certificado.NotBefore);
        }
        // Only the presence of an RSA key is checked here; the key object is disposed as soon as
        // the block ends.
        using (RSA? rsa = certificado.GetRSAPublicKey())
        {
            // un certificado de la FNMT y de todas las autoridades de España firma con RSA
            if (rsa is null)
                return T("Facturae.Firma.NoEsRsa",
                    "La clave de este certificado no es RSA. Los certificados de la FNMT y de las demás " +
                    "autoridades españolas lo son; con este no se puede firmar la Facturae.");
        }
        // Null means the certificate passed every check and can sign.
        return null;
    }

    /// <summary>
    /// Pone la firma del emisor dentro de una factura en formato Facturae: el <c>Signature</c> entra como último
    /// hijo del <c>Facturae</c>.
    ///
    /// El <paramref name="certificado"/> ha de llevar la clave privada (un .pfx; en Windows, uno importado así).
    /// </summary>
    public static string Firmar(string xmlSinFirmar, X509Certificate2 certificado, DateTimeOffset momento)
    {
        // The signing moment is converted to local time so it compares against the certificate's
        // local validity dates; 23:30 at +00:00 on a machine at UTC+1 is checked as 00:30 of the
        // next day.
        string? motivo = MotivoCertificadoNoSirve(certificado, momento.LocalDateTime);
        if (motivo != null) throw new InvalidOperationException(motivo);

        // Leer rejects any DTD, so a document that declares one fails here with an XmlException
        // that reaches the caller.
        XmlDocument doc = Leer(xmlSinFirmar);
        XmlElement raiz = doc.DocumentElement ?? throw new InvalidOperationException("XML vacío.");
        // Only the local name is compared, so a root element named Facturae is accepted whatever
        // its namespace.
        if (raiz.LocalName != "Facturae")
        {
            throw new InvalidOperationException(T("Facturae.Firma.NoEsFacturae",
                "Lo que se iba a firmar no es un XML de Facturae."));
        }
        // The search covers every descendant of the root, not just its direct children.
        if (raiz.GetElementsByTagName("Signature", EspacioDsig).Count > 0)
        {
            throw new InvalidOperationException(T("Facturae.Firma.YaFirmado",
                "Este XML ya va firmado: no se vuelve a firmar."));
        }
        // Twelve hex characters from a fresh GUID give per-call Ids such as
        // "Signature-3f2a9c01b7de", so two signatures never share an Id.
        string sufijo = Guid.NewGuid().ToString("N")[..12];
        IdsFirma ids = new IdsFirma("Signature-" + sufijo, "SignedProperties-" + sufijo, "KeyInfo-" + sufijo, "Reference-" + sufijo);

        using RSA rsa = certificado.GetRSAPrivateKey()
            ?? throw new InvalidOperationException(T("Facturae.Firma.SinClavePrivada",
                "El certificado no lleva la clave privada, y sin ella no se puede firmar. " +
                "Hay que exportarlo otra vez como .pfx marcando «exportar la clave privada»."));
        using RSA? publica = certificado.GetRSAPublicKey();

        // la clave pública con la que se firma, dentro: sin ella no se comprueba nada
        KeyInfo keyInfo = new KeyInfo { Id = ids.KeyInfo };
        // Comprobar reads the signing certificate from this X509Data; without it no verification
        // is possible.
        keyInfo.AddClause(new KeyInfoX509Data(certificado));
        // Comprobar requires the RSAKeyValue to be present as well as the certificate.
        keyInfo.AddClause(new RSAKeyValue(publica!));

        // El ds:Object con las propiedades XAdES
        XmlDocument contenedor = new XmlDocument { PreserveWhitespace = true };
        // The ds:Object is built in its own scratch document and later imported where it is
        // needed.
        XmlElement objeto = contenedor.CreateElement("Object", EspacioDsig);
        objeto.AppendChild(ConstruirQualifyingProperties(contenedor, certificado, momento, ids));
        DataObject datos = new DataObject();
        // Loading the element into a DataObject is what makes SignedXml write it as a ds:Object
        // inside the final Signature.
        datos.LoadXml(objeto);

        // Constructing over doc makes the URI="" reference digest this document; Contexto is set
        // further down, before ComputeSignature.
        FirmadorConContexto signedXml = new FirmadorConContexto(doc)
        {
            SigningKey = rsa,
            Signature =
            {
                Id = ids.Firma,
                SignedInfo =
                {
                    CanonicalizationMethod = Canonicalizacion,
                    SignatureMethod = MetodoFirma
                }
            },
            KeyInfo = keyInfo
        };
        signedXml.AddObject(datos);

        // Se firman el documento entero (sin la propia firma), las propiedades XAdES y el KeyInfo.
        Reference referenciaDocumento = new Reference("")
        {
            Id = ids.ReferenciaDocumento,
            DigestMethod = MetodoHuella
        };
        // The signature ends up inside the very document it covers. This transform removes the
        // Signature element from the whole-document digest; without it, appending the signature
        // would invalidate its own digest.
        referenciaDocumento.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        // The Id of this reference is what DataObjectFormat's ObjectReference points at.
        signedXml.AddReference(referenciaDocumento);
        // Comprobar demands both this URI and this Type on the reference that covers
        // SignedProperties.
        signedXml.AddReference(new Reference("#" + ids.SignedProperties)
        {
            DigestMethod = MetodoHuella,
            Type = TipoSignedProperties
        });
        // Signing the KeyInfo binds the embedded certificate to the signature, so it can't be
        // swapped afterwards.
        signedXml.AddReference(new Reference("#" + ids.KeyInfo)
        {
            DigestMethod = MetodoHuella
        });

        // Un documento aparte con el KeyInfo y las propiedades ya en su sitio, para que el firmador halle sus Id.
        XmlDocument sobre = Leer(doc.OuterXml);
        // The provisional Signature puts KeyInfo and the XAdES properties in their final place, a
        // dsig Signature under the root, so their digests see the same ancestors and inherited
        // namespace declarations as in the output; inclusive C14N includes those.
        XmlElement firmaProvisional = sobre.CreateElement("Signature", EspacioDsig);
        firmaProvisional.SetAttribute("Id", ids.Firma);
        firmaProvisional.AppendChild(sobre.ImportNode(keyInfo.GetXml(), true));
        firmaProvisional.AppendChild(sobre.ImportNode(objeto, true));
        sobre.DocumentElement!.AppendChild(firmaProvisional);
        // Reparsing yields an independent document that FirmadorConContexto searches first; it
        // must be set before ComputeSignature.
        signedXml.Contexto = Leer(sobre.OuterXml);

        // Digests the three references, resolving the # Ids through Contexto, then signs
        // SignedInfo with the private key.
        signedXml.ComputeSignature();
        XmlElement firmado = signedXml.GetXml();

        // The signature goes in as the last child of the root, which Comprobar requires.
        raiz.AppendChild(doc.ImportNode(firmado, true));
        string resultado = Escribir(doc);

        // No se devuelve nunca una firma que no se comprueba.
        ComprobacionFirmaFacturae comprobacion = Comprobar(resultado);
        // Any problem found in the self-check aborts signing; the messages are joined with "; "
        // after the translated lead-in.
        if (!comprobacion.Valida)
            throw new InvalidOperationException(T("Facturae.Firma.NoSeComprueba",
                "La firma recién hecha no se comprueba bien, así que no se da por firmada: ")
                + string.Join("; ", comprobacion.Problemas));
        return resultado;
    }

    /// <summary>
    /// Los elementos XAdES en su sitio, sin firmar nada, para meterlos dentro de una firma XMLDSig. El orden es el
    /// de la norma: SigningTime, SigningCertificate, SignaturePolicyIdentifier y SignerRole.
    /// </summary>
    public static XmlElement ConstruirQualifyingProperties(XmlDocument doc, X509Certificate2 certificado,
                                                           DateTimeOffset momento, IdsFirma ids)
    {
        // todos los elementos, prefijados siempre (con xmlns:xades, para que un nodo sin contenedor siga siendo válido)
        XmlElement X(string nombre) => doc.CreateElement("xades", nombre, EspacioXades);
        // XAdES reuses XMLDSig elements such as DigestMethod, DigestValue and the issuer and
        // serial fields, so those are created with the ds prefix in the dsig namespace.
        XmlElement Ds(string nombre) => doc.CreateElement("ds", nombre, EspacioDsig);
        // Sets the text and returns the same element, so creating and filling a leaf fits inside
        // one AppendChild.
        XmlElement ConTexto(XmlElement q, string texto) { q.InnerText = texto; return q; }

        XmlElement MetodoDeHuella(string algoritmo)
        {
            XmlElement m = Ds("DigestMethod");
            m.SetAttribute("Algorithm", algoritmo);
            return m;
        }

        XmlElement propiedades = X("QualifyingProperties");
        // Explicit xmlns attributes keep the prefixes declared on the fragment itself, wherever it
        // is serialised or imported.
        propiedades.SetAttribute("xmlns:xades", EspacioXades);
        propiedades.SetAttribute("xmlns:ds", EspacioDsig);
        // Comprobar compares this Target with "#" plus the Id attribute of the Signature element.
        propiedades.SetAttribute("Target", "#" + ids.Firma);

        XmlElement signedProperties = X("SignedProperties");
        // Firmar's second reference uses "#" plus this Id, so both must come from the same
        // IdsFirma.
        signedProperties.SetAttribute("Id", ids.SignedProperties);
        propiedades.AppendChild(signedProperties);

        // SigningTime goes in first; the zzz specifier writes the offset with a colon, as in
        // +01:00.
        XmlElement ssp = X("SignedSignatureProperties");
        signedProperties.AppendChild(ssp);

        // La fecha con su huso (XAdES exige un xsd:dateTime).
        ssp.AppendChild(ConTexto(X("SigningTime"), momento.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture)));

        XmlElement certificadoXades = X("SigningCertificate");
        XmlElement cert = X("Cert");
        XmlElement huella = X("CertDigest");
        huella.AppendChild(MetodoDeHuella(MetodoHuella));
        // The certificate digest is SHA-256 over the DER bytes in RawData, base64-encoded;
        // Comprobar recomputes it from the embedded certificate and compares the strings.
        huella.AppendChild(ConTexto(Ds("DigestValue"), Convert.ToBase64String(SHA256.HashData(certificado.RawData))));
        XmlElement emisor = X("IssuerSerial");
        // IssuerName.Name is .NET's formatting of the distinguished name, and Comprobar compares
        // against that same formatting.
        emisor.AppendChild(ConTexto(Ds("X509IssuerName"), certificado.IssuerName.Name));
        emisor.AppendChild(ConTexto(Ds("X509SerialNumber"), NumeroDeSerieDecimal(certificado)));
        cert.AppendChild(huella);
        cert.AppendChild(emisor);
        certificadoXades.AppendChild(cert);
        ssp.AppendChild(certificadoXades);

        XmlElement politica = X("SignaturePolicyIdentifier");
        XmlElement spi = X("SignaturePolicyId");
        XmlElement sigPolicyId = X("SigPolicyId");
        // The policy identifier and the policy hash below are fixed strings that Comprobar checks
        // literally, so a change here needs the matching change there.
        sigPolicyId.AppendChild(ConTexto(X("Identifier"), "http://www.facturae.es/politica_de_firma_formato_facturae/politica_de_firma_formato_facturae_v3_1.pdf"));
        sigPolicyId.AppendChild(ConTexto(X("Description"), "Política de Firma FacturaE v3.1"));
        XmlElement hash = X("SigPolicyHash");
        // The policy digest uses the SHA-1 method URI, unlike the SHA-256 used everywhere else,
        // and Comprobar expects exactly this algorithm.
        hash.AppendChild(MetodoDeHuella("http://www.w3.org/2000/09/xmldsig#sha1"));
        hash.AppendChild(ConTexto(Ds("DigestValue"), "Ohixl6upD6av8N7pEvDABhEL6hM="));
        spi.AppendChild(sigPolicyId);
        spi.AppendChild(hash);
        politica.AppendChild(spi);
        ssp.AppendChild(politica);

        XmlElement aceptacion = X("SignerRole");
        XmlElement ver = X("ClaimedRoles");
        // Comprobar only fails a ClaimedRole that is present and differs from "emisor".
        ver.AppendChild(ConTexto(X("ClaimedRole"), "emisor"));
        aceptacion.AppendChild(ver);
        ssp.AppendChild(aceptacion);

        XmlElement dataObject = X("SignedDataObjectProperties");
        XmlElement formatoObjeto = X("DataObjectFormat");
        // ObjectReference ties this description to the whole-document reference through its Id.
        formatoObjeto.SetAttribute("ObjectReference", "#" + ids.ReferenciaDocumento);
        formatoObjeto.AppendChild(ConTexto(X("Description"), "Factura electrónica"));
        formatoObjeto.AppendChild(ConTexto(X("MimeType"), "text/xml"));
        dataObject.AppendChild(formatoObjeto);
        // SignedDataObjectProperties is a sibling of SignedSignatureProperties inside
        // SignedProperties, so it too is covered by the SignedProperties digest.
        signedProperties.AppendChild(dataObject);

        // The element belongs to doc but is not attached anywhere; the caller must append or
        // import it.
        return propiedades;
    }

    /// <summary>El número de serie del certificado en decimal, que es el que pide XAdES (sin ceros a la izquierda).</summary>
    public static string NumeroDeSerieDecimal(X509Certificate2 certificado)
    {
        // GetSerialNumber returns the bytes least significant first, hence isBigEndian false;
        // isUnsigned stops a set high bit from making the value negative. For example, bytes
        // {0x01, 0x02} become 0x0201, written "513".
        return new BigInteger(certificado.GetSerialNumber(), isUnsigned: true, isBigEndian: false).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Comprueba la firma de una factura Facturae: una sola firma, último hijo del <c>Facturae</c>, con sus
    /// referencias, sus algoritmos y sus propiedades XAdES. Si se puede leer el certificado, da también quién firmó
    /// y cuándo.
    /// </summary>
    public static ComprobacionFirmaFacturae Comprobar(string xmlFirmado)
    {
        // Every failed rule adds a message, and the result is valid only when the list stays
        // empty.
        List<string> problemas = new List<string>();
        XmlDocument doc;
        // Only XmlException is turned into a result. With DTDs prohibited, a document that
        // declares one also lands here.
        try { doc = Leer(xmlFirmado); }
        catch (XmlException error)
        {
            return new ComprobacionFirmaFacturae(false, new[] { "XML ilegible: " + error.Message }, null);
        }

        XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("ds", EspacioDsig);
        ns.AddNamespace("xades", EspacioXades);

        XmlNodeList firmados = doc.GetElementsByTagName("Signature", EspacioDsig);
        // Signatures are counted across the whole document. Zero, or two or more, return at once
        // with no signer data.
        if (firmados.Count != 1)
            return new ComprobacionFirmaFacturae(false,
                new[] { "hay " + firmados.Count + " firmas (tiene que haber una)" }, null);
        XmlElement firma = (XmlElement)firmados[0]!;

        // Whitespace is preserved, so even a newline after the signature makes LastChild a text
        // node and fails this rule.
        if (firma.ParentNode != doc.DocumentElement || doc.DocumentElement!.LastChild != firma)
            problemas.Add("la firma no es el último hijo de <Facturae>");

        // El certificado que firma va en el KeyInfo; con él se comprueba la firma.
        X509Certificate2? certificado = null;
        string? b64 = firma.SelectSingleNode("ds:KeyInfo/ds:X509Data/ds:X509Certificate", ns)?.InnerText;
        if (string.IsNullOrWhiteSpace(b64))
        {
            problemas.Add("el KeyInfo no lleva el certificado (X509Certificate)");
        }
        else
        {
            // Any failure decoding the base64 or loading the certificate is recorded, and the
            // checks that need the certificate are skipped.
            try { certificado = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(b64.Trim())); }
            catch (Exception error) { problemas.Add("el certificado del KeyInfo no se lee: " + error.Message); }
        }
        // Only the presence of the RSAKeyValue is checked, not that it matches the certificate.
        if (firma.SelectSingleNode("ds:KeyInfo/ds:KeyValue/ds:RSAKeyValue", ns) == null)
            problemas.Add("el KeyInfo no lleva KeyValue");

        // ¿La firma está bien hecha y sigue cuadrando con el documento y las propiedades?
        if (certificado != null)
        {
            // A plain SignedXml resolves # Ids within doc itself, where the signed KeyInfo and
            // properties now sit.
            SignedXml comprobacionXml = new SignedXml(doc);
            comprobacionXml.LoadXml(firma);
            bool firmaValida;
            // With verifySignatureOnly true, this checks the signature value and the reference
            // digests but not the certificate's chain or validity dates.
            try { firmaValida = comprobacionXml.CheckSignature(certificado, verifySignatureOnly: true); }
            catch (CryptographicException error) { firmaValida = false; problemas.Add("la firma no se puede comprobar: " + error.Message); }
            if (!firmaValida) problemas.Add("la firma no es válida (el documento o sus propiedades han cambiado después de firmar)");
        }

        // Atributo, defined at the end of the method, resolves the path relative to the Signature
        // element and yields null when the node is missing.
        if (Atributo("ds:SignedInfo/ds:CanonicalizationMethod", "Algorithm") != Canonicalizacion)
            problemas.Add("canonicalización distinta de C14N");
        if (Atributo("ds:SignedInfo/ds:SignatureMethod", "Algorithm") != MetodoFirma)
            problemas.Add("el método de firma no es RSA-SHA256");

        // Lo firmado es el documento entero, sus propiedades y la llave
        string idFirma = firma.GetAttribute("Id");
        // Missing Ids become empty strings, which the Length checks below report.
        string idKeyInfo = (firma.SelectSingleNode("ds:KeyInfo", ns) as XmlElement)?.GetAttribute("Id") ?? "";
        XmlElement? signedProperties = firma.SelectSingleNode("ds:Object/xades:QualifyingProperties/xades:SignedProperties", ns) as XmlElement;
        string idProps = signedProperties?.GetAttribute("Id") ?? "";

        List<XmlElement> referencias = firma.SelectNodes("ds:SignedInfo/ds:Reference", ns)!.Cast<XmlElement>().ToList();
        if (referencias.Count != 3)
            problemas.Add("SignedInfo tiene " + referencias.Count + " referencias (tienen que ser 3)");
        // Exactly one reference must have URI=""; with none or several, referenciaDocumento stays
        // null and the DataObjectFormat check fails too.
        List<XmlElement> alDocumento = referencias.Where(r => r.GetAttribute("URI") == "").ToList();
        XmlElement? referenciaDocumento = alDocumento.Count == 1 ? alDocumento[0] : null;
        if (referenciaDocumento == null)
            problemas.Add("no hay una referencia al documento entero (URI=\"\")");
        else if (!referenciaDocumento.SelectNodes("ds:Transforms/ds:Transform", ns)!.Cast<XmlElement>()
                     .Any(t => t.GetAttribute("Algorithm") == TransformacionEnvuelta))
            problemas.Add("la referencia al documento no lleva la transformación enveloped-signature");
        // The SignedProperties reference is matched on both URI and Type.
        if (idProps.Length == 0) problemas.Add("no hay SignedProperties con Id");
        else if (!referencias.Any(r => r.GetAttribute("URI") == "#" + idProps && r.GetAttribute("Type") == TipoSignedProperties))
            problemas.Add("ninguna referencia firma las SignedProperties (con su Type)");
        if (idKeyInfo.Length == 0) problemas.Add("el KeyInfo no tiene Id");
        else if (!referencias.Any(r => r.GetAttribute("URI") == "#" + idKeyInfo)) problemas.Add("ninguna referencia firma el KeyInfo");
        // Every reference, including any beyond the expected three, must use SHA-256.
        foreach (XmlElement r in referencias)
        {
            if ((r.SelectSingleNode("ds:DigestMethod", ns) as XmlElement)?.GetAttribute("Algorithm") != MetodoHuella)
                problemas.Add("la referencia «" + r.GetAttribute("URI") + "» no usa SHA-256");
        }

        // Las propiedades: que apunten a esta firma, política y momento.
        XmlElement? qp = firma.SelectSingleNode("ds:Object/xades:QualifyingProperties", ns) as XmlElement;
        // Target must equal "#" plus the Signature's Id attribute.
        if (qp == null) problemas.Add("no hay QualifyingProperties (XAdES)");
        else if (qp.GetAttribute("Target") != "#" + idFirma) problemas.Add("QualifyingProperties no apunta a la firma (Target)");

        // Only that SigningTime parses is checked here, not its value.
        if (!DateTimeOffset.TryParse(Texto("xades:SignedSignatureProperties/xades:SigningTime"), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTimeOffset _)) problemas.Add("SigningTime falta o no es una fecha");
        if (Texto("xades:SignedSignatureProperties/xades:SignaturePolicyIdentifier/xades:SignaturePolicyId/xades:SigPolicyId/xades:Identifier")?.Trim()
            != "http://www.facturae.es/politica_de_firma_formato_facturae/politica_de_firma_formato_facturae_v3_1.pdf")
            problemas.Add("el identificador de la política no es el de Facturae 3.1");
        // Both the SHA-1 algorithm URI and the literal digest must match what
        // ConstruirQualifyingProperties writes.
        if ((signedProperties?.SelectSingleNode("xades:SignedSignatureProperties/xades:SignaturePolicyIdentifier/xades:SignaturePolicyId/xades:SigPolicyHash/ds:DigestMethod", ns) as XmlElement)?.GetAttribute("Algorithm") != "http://www.w3.org/2000/09/xmldsig#sha1"
            || Texto("xades:SignedSignatureProperties/xades:SignaturePolicyIdentifier/xades:SignaturePolicyId/xades:SigPolicyHash/ds:DigestValue")?.Trim() != "Ohixl6upD6av8N7pEvDABhEL6hM=")
            problemas.Add("la huella de la política no es la del documento oficial");
        // The SigningCertificate checks need the certificate from KeyInfo, so they run only if it
        // loaded.
        if (certificado != null)
        {
            if (Texto("xades:SignedSignatureProperties/xades:SigningCertificate/xades:Cert/xades:CertDigest/ds:DigestValue")?.Trim() != Convert.ToBase64String(SHA256.HashData(certificado.RawData))
                || (signedProperties?.SelectSingleNode("xades:SignedSignatureProperties/xades:SigningCertificate/xades:Cert/xades:CertDigest/ds:DigestMethod", ns) as XmlElement)?.GetAttribute("Algorithm") != MetodoHuella)
                problemas.Add("SigningCertificate no lleva la huella del certificado que firma");
            // The serial is compared in decimal form through NumeroDeSerieDecimal and the issuer
            // through .NET's name formatting, as Firmar writes them.
            if (Texto("xades:SignedSignatureProperties/xades:SigningCertificate/xades:Cert/xades:IssuerSerial/ds:X509SerialNumber")?.Trim() != NumeroDeSerieDecimal(certificado)
                || Texto("xades:SignedSignatureProperties/xades:SigningCertificate/xades:Cert/xades:IssuerSerial/ds:X509IssuerName")?.Trim() != certificado.IssuerName.Name)
                problemas.Add("SigningCertificate no lleva el emisor y el número de serie del certificado que firma");
        }
        string? rol = Texto("xades:SignedSignatureProperties/xades:SignerRole/xades:ClaimedRoles/xades:ClaimedRole");
        if (rol != null && rol != "emisor") problemas.Add("SignerRole no es «emisor»");

        // DataObjectFormat must point at the whole-document reference's Id and declare text/xml.
        XmlElement? formato = signedProperties?.SelectSingleNode("xades:SignedDataObjectProperties/xades:DataObjectFormat", ns) as XmlElement;
        if (formato == null || referenciaDocumento == null
            || formato.GetAttribute("ObjectReference") != "#" + referenciaDocumento.GetAttribute("Id")
            || formato.SelectSingleNode("xades:MimeType", ns)?.InnerText != "text/xml")
            problemas.Add("DataObjectFormat no describe el documento firmado como text/xml");

        // Quién firmó y cuándo, si el certificado se ha podido leer.
        DatosCertificado? descrito = certificado == null ? null : CertificadoCliente.Describir(certificado);
        // Signer data is returned whenever the certificate loads, even if the signature is
        // invalid. Momento is default when SigningTime does not parse.
        DatosFirmaFacturae? datos = certificado == null ? null : new DatosFirmaFacturae
        {
            Titular = descrito!.Titular,
            Nif = descrito.Nif,
            ValidoHasta = certificado.NotAfter,
            Momento = DateTimeOffset.TryParse(Texto("xades:SignedSignatureProperties/xades:SigningTime"), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTimeOffset momento) ? momento : default
        };
        // The certificate is disposed once its values have been copied into datos.
        certificado?.Dispose();
        return new ComprobacionFirmaFacturae(problemas.Count == 0, problemas, datos);

        // Atributo searches from the Signature element, Texto from SignedProperties; both yield
        // null when the node or SignedProperties is missing.
        string? Atributo(string xpath, string atributo) => (firma.SelectSingleNode(xpath, ns) as XmlElement)?.GetAttribute(atributo);
        string? Texto(string xpath) => signedProperties?.SelectSingleNode(xpath, ns)?.InnerText;
    }

    /// <summary>¿Lleva el documento alguna firma Facturae?</summary>
    public static bool EstaFirmado(string xml)
        => Leer(xml).GetElementsByTagName("Signature", EspacioDsig).Count > 0;

    // El XML se lee siempre sin DTD ni entidades externas.
    private static XmlDocument Leer(string xml)
    {
        // Whitespace is preserved so the digests are computed over the text exactly as given; both
        // resolvers are null and DTDs are prohibited.
        XmlDocument doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        using StringReader texto = new StringReader(xml);
        XmlReaderSettings reader = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using XmlReader lector = XmlReader.Create(texto, reader);
        doc.Load(lector);
        return doc;
    }

    /// <summary>
    /// Escribir serialises with a UTF-8 declaration and no added formatting, so the signed bytes
    /// are not altered on output.
    /// </summary>
    private static string Escribir(XmlDocument doc)
    {
        StringBuilder builder = new StringBuilder();
        using StringWriter texto = new Utf8StringWriter(builder);
        // Indentation or newline rewriting would add or change whitespace after signing and break
        // the whole-document digest.
        XmlWriterSettings settings = new XmlWriterSettings { Indent = false, Encoding = new UTF8Encoding(false), NewLineHandling = NewLineHandling.None };
        using (XmlWriter writer = XmlWriter.Create(texto, settings))
        {
            doc.Save(writer);
        }
        return builder.ToString();
    }

    private static string T(string clave, string enCastellano)
        => LanguageService.T(clave, enCastellano);

    /// <summary>Un StringWriter que declara UTF-8 (sin BOM) en lugar de UTF-16.</summary>
    private sealed class Utf8StringWriter : StringWriter
    {
        public Utf8StringWriter(StringBuilder sb) : base(sb, CultureInfo.InvariantCulture) { }
        /// <summary>
        /// XmlWriter takes the declared encoding from this property, so the declaration says utf-8
        /// instead of utf-16; the result is still a .NET string.
        /// </summary>
        public override Encoding Encoding => new UTF8Encoding(false);
    }

    /// <summary>
    /// Un SignedXml que busca los Id de lo firmado primero en un documento de contexto, donde ya están el KeyInfo
    /// y las propiedades XAdES de la firma, y si no, en el documento que se firma.
    /// </summary>
    private sealed class FirmadorConContexto : SignedXml
    {
        public FirmadorConContexto(XmlDocument doc) : base(doc) { }
        public XmlDocument? Contexto { get; set; }
        /// <summary>
        /// Looks first in Contexto, where the KeyInfo and properties already sit; only if the Id is
        /// missing there does it fall back to the document being signed.
        /// </summary>
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue)
        {
            XmlElement? encontrado = Contexto is null ? null : base.GetIdElement(Contexto, idValue);
            return encontrado ?? base.GetIdElement(document, idValue);
        }
    }
}
