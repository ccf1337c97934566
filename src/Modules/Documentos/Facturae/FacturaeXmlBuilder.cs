/*
 * Turns one invoice's data into a Facturae XML string plus a list of warnings for the user.
 * Generar first runs Cuadrar, which works out every base, quota, discount and total. It takes them
 * from the invoice's stored totals when there are any, and otherwise groups the lines by VAT and
 * surcharge. Cuadrar throws InvalidOperationException when the lines do not add up to the stored
 * figures. Its FacturaeCuadro then feeds the file header, the invoice totals, the tax blocks and
 * the lines, while the parties come straight from the seller and buyer data. One warnings list is
 * passed through every step and only grows.
 */
using System.Globalization;
using System.Xml.Linq;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Documentos.Facturae;

/// <summary>
/// Stateless static builder whose only public entry point is Generar; every other member is a
/// helper or a private record used during one call.
/// </summary>
public static class FacturaeXmlBuilder
{
    /// <summary>
    /// Written into FileHeader/SchemaVersion and kept next to the namespace URI below, which names
    /// the same 3.2.2 version.
    /// </summary>
    private const string SchemaVersion = "3.2.2";

    /// <summary>
    /// Only the root element is created in this namespace; the fe prefix declared on it makes it
    /// serialize as fe:Facturae.
    /// </summary>
    private static readonly XNamespace EspacioFacturae = "http://www.facturae.gob.es/formato/Versiones/Facturaev3_2_2.xml";
    /// <summary>
    /// Every child element is built with no namespace, so it serializes unqualified under the
    /// fe-qualified root.
    /// </summary>
    private static readonly XNamespace Fe = XNamespace.None;

    /// <summary>
    /// Runs Cuadrar before any XML is built, so a mismatch between lines and stored totals aborts
    /// with InvalidOperationException and no output is produced. Warnings come out in the order
    /// they were added: Cuadrar's, the currency one, then those from the parties.
    /// </summary>
    public static FacturaeGenerationResult Generar(FacturaeInvoiceData datos)
    {
        var avisos = new List<string>();
        FacturaeCuadro cuadro = Cuadrar(datos, avisos);

        // A non-null result only adds a warning: nothing here converts amounts, and both currency
        // codes in the XML stay fixed at EUR.
        string? monedaExtranjera = ReglasMonedaDeLaFactura.MonedaExtranjera(datos.CodigoMoneda);
        if (monedaExtranjera is not null)
        {
            avisos.Add(string.Format(CultureInfo.CurrentCulture, Texto(
                "Facturae.Aviso.MonedaNoEuro",
                "La ficha del cliente (o el documento) tiene la moneda {0}, pero DorneMex trabaja solo en euros: los importes de esta factura son euros y la Facturae se ha generado en euros (EUR). Si el cliente necesita la factura en {0}, este programa no la puede hacer."), monedaExtranjera));
        }

        // Children go in schema order: FileHeader, Parties, Invoices. Party warnings and the DIR3
        // length error occur here, while the XElement constructor walks the
        // ConstruirContenidoParte iterator.
        var root = new XElement(EspacioFacturae + "Facturae",
            new XAttribute(XNamespace.Xmlns + "fe", EspacioFacturae.NamespaceName),
            ConstruirFileHeader(datos, cuadro),
            ConstruirParties(datos, avisos),
            ConstruirInvoices(datos, cuadro));

        // The XDeclaration encoding is null because the writer supplies it: Save takes the
        // encoding named in the declaration from Utf8StringWriter.
        var documento = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            root);

        // A plain StringWriter would report UTF-16 and the declaration would say so; this writer
        // makes it say UTF-8.
        using var writer = new Utf8StringWriter();
        documento.Save(writer);
        return new FacturaeGenerationResult
        {
            Xml = writer.ToString(),
            Avisos = avisos
        };
    }

    /// <summary>
    /// Builds a single-invoice batch, so InvoicesCount is always 1. The outstanding amount equals
    /// InvoiceTotal, and the executable amount is InvoiceTotal less the guarantee retention.
    /// </summary>
    private static XElement ConstruirFileHeader(FacturaeInvoiceData datos, FacturaeCuadro cuadro)
    {
        // The batch identifier is always Serie and Numero, even when InvoiceHeader shows
        // NumeroOficial instead.
        string identificadorFactura = ConstruirIdentificadorFactura(datos);

        return new XElement(Fe + "FileHeader",
            new XElement(Fe + "SchemaVersion", SchemaVersion),
            new XElement(Fe + "Modality", "I"),
            new XElement(Fe + "InvoiceIssuerType", "EM"),
            new XElement(Fe + "Batch",
                new XElement(Fe + "BatchIdentifier", identificadorFactura),
                new XElement(Fe + "InvoicesCount", 1),
                new XElement(Fe + "TotalInvoicesAmount",
                    new XElement(Fe + "TotalAmount", Importe(cuadro.InvoiceTotal))),
                new XElement(Fe + "TotalOutstandingAmount",
                    new XElement(Fe + "TotalAmount", Importe(cuadro.InvoiceTotal))),
                new XElement(Fe + "TotalExecutableAmount",
                    new XElement(Fe + "TotalAmount", Importe(cuadro.TotalEjecutable))),
                new XElement(Fe + "InvoiceCurrencyCode", "EUR")));
    }

    /// <summary>
    /// Serie "A" with number 15 gives "A-15"; an empty or blank series gives just "15".
    /// </summary>
    private static string ConstruirIdentificadorFactura(FacturaeInvoiceData datos)
    {
        if (!string.IsNullOrWhiteSpace(datos.Serie))
        {
            return $"{datos.Serie}-{datos.Numero}";
        }

        return datos.Numero.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the buyer is checked for DIR3 administrative centres; the seller never gets that block.
    /// </summary>
    private static XElement ConstruirParties(FacturaeInvoiceData datos, List<string> avisos)
    {
        return new XElement(Fe + "Parties",
            new XElement(Fe + "SellerParty", ConstruirContenidoParte(datos.Emisor, "emisor", avisos, conDir3: false)),
            new XElement(Fe + "BuyerParty", ConstruirContenidoParte(datos.Receptor, "receptor", avisos, conDir3: true)));
    }

    /// <summary>
    /// An iterator, so its checks and warnings run only when the caller enumerates it. The yield
    /// order is the element order in the output: TaxIdentification, then AdministrativeCentres when
    /// present, then the Individual or LegalEntity block.
    /// </summary>
    private static IEnumerable<XElement> ConstruirContenidoParte(
        FacturaeParteData parte, string etiquetaAviso, List<string> avisos, bool conDir3)
    {
        // The NIF check only warns. PersonTypeCode and the choice between Individual and
        // LegalEntity always follow the EsPersonaFisica flag from the record, never the detected
        // type.
        FacturaePersonaResultado deteccion = FacturaePersonType.DetectarTipoPersona(parte.Nif);
        // A mismatch is reported only when the detection is marked as certain; an ambiguous NIF
        // produces no warning.
        if (deteccion.TipoDetectadoConSeguridad && deteccion.EsPersonaFisica != parte.EsPersonaFisica)
        {
            string marcado = parte.EsPersonaFisica ? "persona física" : "persona jurídica";
            string detectado = deteccion.EsPersonaFisica ? "persona física (DNI/NIE)" : "empresa/entidad (CIF)";
            avisos.Add($"El {etiquetaAviso} está marcado en su ficha como {marcado}, pero su NIF/CIF (\"{parte.Nif}\") tiene formato de {detectado} -- revisa cuál es el correcto antes de dar la factura por buena.");
        }

        // Whatever ResolverAlfa3 returns in CodigoAlfa3 is used for residence and address even
        // when Reconocido is false; the flag only decides whether the user is warned.
        FacturaePaisResultado pais = FacturaePaisCodigos.ResolverAlfa3(parte.CodigoPais);
        if (!pais.Reconocido)
        {
            avisos.Add($"El país del {etiquetaAviso} (\"{parte.CodigoPais}\") no está en la tabla de países conocidos -- se ha usado \"ESP\" por defecto, revísalo si ese cliente/proveedor es realmente extranjero.");
        }

        char residencia = FacturaePaisCodigos.ResolverResidencia(pais.CodigoAlfa3);

        // Built before the first yield, so the name-splitting warning is added ahead of any DIR3
        // warning for the same party.
        XElement bloqueIdentidad;
        if (parte.EsPersonaFisica)
        {
            // SecondSurname is left out when the split leaves it blank, while Name and
            // FirstSurname are always written, even when empty.
            FacturaeNombreSeparado nombre = ResolverNombreApellidos(parte, etiquetaAviso, avisos);
            bloqueIdentidad = new XElement(Fe + "Individual",
                new XElement(Fe + "Name", nombre.Nombre),
                new XElement(Fe + "FirstSurname", nombre.Apellido1),
                OpcionalNoVacio(Fe + "SecondSurname", nombre.Apellido2),
                ConstruirDireccion(parte, pais.CodigoAlfa3));
        }
        else
        {
            // A legal entity uses NombreORazonSocial unchanged as CorporateName; no splitting and
            // no warning.
            bloqueIdentidad = new XElement(Fe + "LegalEntity",
                new XElement(Fe + "CorporateName", parte.NombreORazonSocial),
                ConstruirDireccion(parte, pais.CodigoAlfa3));
        }

        yield return new XElement(Fe + "TaxIdentification",
            new XElement(Fe + "PersonTypeCode", parte.EsPersonaFisica ? "F" : "J"),
            new XElement(Fe + "ResidenceTypeCode", residencia.ToString()),
            new XElement(Fe + "TaxIdentificationNumber", parte.Nif));

        if (conDir3)
        {
            // Null means the buyer has no DIR3 code at all; the block is then omitted entirely.
            XElement? centros = ConstruirCentrosAdministrativos(parte, pais.CodigoAlfa3, avisos);
            if (centros is not null)
            {
                yield return centros;
            }
        }

        yield return bloqueIdentidad;
    }

    /// <summary>
    /// Parties &gt; BuyerParty &gt; AdministrativeCentres, con los códigos DIR3 del cliente.
    /// Sin DIR3 en la ficha no va el bloque entero: un cliente particular o una empresa
    /// privada no tiene Centros. Si falta alguno de los tres se genera con los que hay y
    /// se añade un aviso.
    /// </summary>
    private static XElement? ConstruirCentrosAdministrativos(FacturaeParteData parte, string codigoAlfa3, List<string> avisos)
    {
        // Whatever the analysis reports, this method produces one of three outcomes: no block, an
        // exception for an over-long code, or a block holding the codes present, plus a warning if
        // any are missing.
        AnalisisDir3 analisis = ReglasDir3.Analizar(parte.Dir3);
        if (!analisis.HayAlguno)
        {
            return null;
        }

        // Only the first over-long code appears in the message, even if several are too long.
        if (analisis.DemasiadoLargos.Count > 0)
        {
            // Truncarlo en silencio sacaría una factura con un código mal hecho sin enterarse nadie.
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Texto(
                "Facturae.Dir3.DemasiadoLargo",
                "El código DIR3 «{0}» de la ficha del cliente tiene más de {1} caracteres, y en la Facturae no cabe (un código DIR3 tiene 9). Corrígelo en la ficha del cliente, pestaña Otros datos, recuadro Factura electrónica."), analisis.DemasiadoLargos[0], 10));
        }

        // The warning message is filled with the number of codes present and the translated names
        // of the missing roles, joined with commas.
        if (!analisis.Completos)
        {
            avisos.Add(string.Format(CultureInfo.CurrentCulture, Texto(
                "Facturae.Aviso.Dir3Incompleto",
                "El cliente tiene {0} de los tres códigos DIR3; le falta: {1}. Una administración pública exige los tres (Oficina contable, Órgano gestor y Unidad tramitadora) y FACe rechazará la factura sin ellos. Se ha generado con los que hay: rellena el que falta en la ficha del cliente (Otros datos, Factura electrónica)."),
                analisis.Centros.Count,
                string.Join(", ", analisis.Faltan.Select(NombrePapelDir3))));
        }

        // Each centre repeats the buyer's own address, resolved with the same country code as the
        // buyer.
        return new XElement(Fe + "AdministrativeCentres",
            analisis.Centros.Select(c => new XElement(Fe + "AdministrativeCentre",
                new XElement(Fe + "CentreCode", c.Codigo),
                new XElement(Fe + "RoleTypeCode", c.Rol),
                ConstruirDireccion(parte, codigoAlfa3),
                new XElement(Fe + "CentreDescription", DescripcionCentroDir3(c.Papel)))));
    }

    /// <summary>
    /// Translated names for warning text. Any value other than the first two falls into the last
    /// branch, so an unexpected role name reads as Unidad tramitadora.
    /// </summary>
    private static string NombrePapelDir3(string papel) => papel switch
    {
        "OficinaContable" => Texto("Facturae.Dir3.OficinaContable", "Oficina contable"),
        "OrganoGestor" => Texto("Facturae.Dir3.OrganoGestor", "Órgano gestor"),
        _ => Texto("Facturae.Dir3.UnidadTramitadora", "Unidad tramitadora"),
    };

    /// <summary>
    /// Unlike NombrePapelDir3, this goes into the XML itself and is not passed through Texto, so it
    /// stays in Spanish whatever the interface language is.
    /// </summary>
    private static string DescripcionCentroDir3(string papel) => papel switch
    {
        "OficinaContable" => "Oficina contable",
        "OrganoGestor" => "Órgano gestor",
        _ => "Unidad tramitadora",
    };

    /// <summary>
    /// When Apellidos is filled, the surnames come from that field and the given name from Nombre.
    /// If Nombre is blank, the given name falls back to the full NombreORazonSocial. Aproximado is
    /// then false and no warning is given.
    /// </summary>
    private static FacturaeNombreSeparado ResolverNombreApellidos(FacturaeParteData parte, string etiquetaAviso, List<string> avisos)
    {
        if (!string.IsNullOrWhiteSpace(parte.Apellidos))
        {
            (string apel1, string apel2) = FacturaePersonType.SepararApellidos(parte.Apellidos);
            return new FacturaeNombreSeparado(
                string.IsNullOrWhiteSpace(parte.Nombre) ? parte.NombreORazonSocial.Trim() : parte.Nombre.Trim(),
                apel1,
                apel2,
                Aproximado: false);
        }

        // Without Apellidos, the full name is split; the user is warned only when the split
        // reports itself as approximate.
        FacturaeNombreSeparado repartido = FacturaePersonType.SepararNombreApellidos(parte.NombreORazonSocial);
        if (repartido.Aproximado)
        {
            avisos.Add($"El {etiquetaAviso} es persona física pero no tiene el campo Apellidos relleno en su ficha -- se ha repartido el nombre completo (\"{parte.NombreORazonSocial}\") de forma aproximada en Nombre/Apellidos (Nombre=\"{repartido.Nombre}\", Apellido1=\"{repartido.Apellido1}\", Apellido2=\"{repartido.Apellido2}\") -- revísalo, o mejor, rellena el campo Apellidos de este cliente para que no haga falta adivinar la próxima vez.");
        }

        return repartido;
    }

    /// <summary>
    /// Only the code "ESP", in any letter case, gives AddressInSpain with its separate postcode,
    /// town and province. Every other country gives OverseasAddress, which has no province.
    /// </summary>
    private static XElement ConstruirDireccion(FacturaeParteData parte, string codigoAlfa3)
    {
        if (string.Equals(codigoAlfa3, "ESP", StringComparison.OrdinalIgnoreCase))
        {
            return new XElement(Fe + "AddressInSpain",
                new XElement(Fe + "Address", parte.Direccion),
                new XElement(Fe + "PostCode", parte.CodigoPostal),
                new XElement(Fe + "Town", parte.Poblacion),
                new XElement(Fe + "Province", parte.Provincia),
                new XElement(Fe + "CountryCode", codigoAlfa3));
        }

        // Postcode and town share one element; Trim removes the joining space when one part is
        // empty, so "" and "Lyon" give "Lyon".
        return new XElement(Fe + "OverseasAddress",
            new XElement(Fe + "Address", parte.Direccion),
            new XElement(Fe + "PostCodeAndTown", (parte.CodigoPostal + " " + parte.Poblacion).Trim()),
            new XElement(Fe + "CountryCode", codigoAlfa3));
    }

    /// <summary>
    /// A null return is ignored as XElement content, so blank optional values leave no empty
    /// element behind.
    /// </summary>
    private static XElement? OpcionalNoVacio(XName nombre, string? valor)
    {
        return string.IsNullOrWhiteSpace(valor) ? null : new XElement(nombre, valor);
    }

    /// <summary>
    /// Null entries added to totalesFactura are skipped when the list becomes XElement content, so
    /// the optional blocks simply disappear. The Total* amounts are always written, even when zero.
    /// </summary>
    private static XElement ConstruirInvoices(FacturaeInvoiceData datos, FacturaeCuadro c)
    {
        var totalesFactura = new List<XElement>();
        totalesFactura.Add(new XElement(Fe + "TotalGrossAmount", Importe(c.TotalBrutoLineas)));
        // Cuadrar always creates general discounts with a null Porcentaje, so DiscountRate never
        // appears here; the rate only shows in DiscountReason text.
        totalesFactura.Add(c.DescuentosGenerales.Count > 0
            ? new XElement(Fe + "GeneralDiscounts",
                c.DescuentosGenerales.Select(d => new XElement(Fe + "Discount",
                    new XElement(Fe + "DiscountReason", d.Motivo),
                    d.Porcentaje is { } porcentaje ? new XElement(Fe + "DiscountRate", Importe(porcentaje)) : null,
                    new XElement(Fe + "DiscountAmount", Importe(d.Importe)))))
            : null);
        totalesFactura.Add(c.CargosGenerales.Count > 0
            ? new XElement(Fe + "GeneralSurcharges",
                c.CargosGenerales.Select(d => new XElement(Fe + "Charge",
                    new XElement(Fe + "ChargeReason", d.Motivo),
                    new XElement(Fe + "ChargeAmount", Importe(d.Importe)))))
            : null);
        totalesFactura.Add(new XElement(Fe + "TotalGeneralDiscounts", Importe(c.TotalDescuentosGenerales)));
        totalesFactura.Add(new XElement(Fe + "TotalGeneralSurcharges", Importe(c.TotalCargosGenerales)));
        totalesFactura.Add(new XElement(Fe + "TotalGrossAmountBeforeTaxes", Importe(c.BaseImponible)));
        totalesFactura.Add(new XElement(Fe + "TotalTaxOutputs", Importe(c.TotalImpuestos)));
        totalesFactura.Add(new XElement(Fe + "TotalTaxesWithheld", Importe(c.RetencionIrpf)));
        // InvoiceTotal is base plus taxes minus IRPF. For example, 1000.00 + 210.00 − 150.00 =
        // 1060.00; with a 50.00 guarantee retention the executable total below becomes 1010.00.
        totalesFactura.Add(new XElement(Fe + "InvoiceTotal", Importe(c.InvoiceTotal)));
        totalesFactura.Add(new XElement(Fe + "TotalOutstandingAmount", Importe(c.InvoiceTotal)));
        totalesFactura.Add(c.RetencionGarantia != 0m
            ? new XElement(Fe + "AmountsWithheld",
                new XElement(Fe + "WithholdingReason", "Retención de garantía"),
                c.PorcentajeRetencionGarantia != 0m ? new XElement(Fe + "WithholdingRate", Importe(c.PorcentajeRetencionGarantia)) : null,
                new XElement(Fe + "WithholdingAmount", Importe(c.RetencionGarantia)))
            : null);
        totalesFactura.Add(new XElement(Fe + "TotalExecutableAmount", Importe(c.TotalEjecutable)));

        // Con número oficial sale solo ese número, sin Serie.
        bool usarNumeroOficial = !string.IsNullOrWhiteSpace(datos.NumeroOficial);
        // The official number is trimmed and replaces Numero, and InvoiceSeriesCode is then left
        // out even if a series exists. Without it, the series goes in only when it is not blank.
        return new XElement(Fe + "Invoices",
            new XElement(Fe + "Invoice",
                new XElement(Fe + "InvoiceHeader",
                    new XElement(Fe + "InvoiceNumber", usarNumeroOficial
                        ? datos.NumeroOficial!.Trim()
                        : datos.Numero.ToString(CultureInfo.InvariantCulture)),
                    usarNumeroOficial ? null : OpcionalNoVacio(Fe + "InvoiceSeriesCode", datos.Serie),
                    new XElement(Fe + "InvoiceDocumentType", "FC"),
                    new XElement(Fe + "InvoiceClass", "OO")),
                new XElement(Fe + "InvoiceIssueData",
                    new XElement(Fe + "IssueDate", datos.FechaEmisionIso),
                    new XElement(Fe + "InvoiceCurrencyCode", "EUR"),
                    new XElement(Fe + "TaxCurrencyCode", "EUR"),
                    new XElement(Fe + "LanguageName", "es")),
                new XElement(Fe + "TaxesOutputs", c.Tramos.Select(ConstruirTax)),
                c.RetencionIrpf != 0m
                    ? new XElement(Fe + "TaxesWithheld",
                        new XElement(Fe + "Tax",
                            new XElement(Fe + "TaxTypeCode", "04"),
                            new XElement(Fe + "TaxRate", Importe(c.PorcentajeIrpf)),
                            new XElement(Fe + "TaxableBase", new XElement(Fe + "TotalAmount", Importe(c.BaseImponible))),
                            new XElement(Fe + "TaxAmount", new XElement(Fe + "TotalAmount", Importe(c.RetencionIrpf)))))
                    : null,
                new XElement(Fe + "InvoiceTotals", totalesFactura),
                new XElement(Fe + "Items", c.Lineas.Select(ConstruirLinea)),
                string.IsNullOrWhiteSpace(datos.UrlQrVerifactu)
                    ? null
                    : new XElement(Fe + "AdditionalData",
                        new XElement(Fe + "InvoiceAdditionalInformation", datos.UrlQrVerifactu.Trim()))));
    }

    /// <summary>
    /// One Tax element per band. The surcharge rate and amount are appended only for a positive
    /// surcharge, so a band at 21 % without surcharge has just the four base elements.
    /// </summary>
    private static XElement ConstruirTax(FacturaeTramoCuadrado tramo)
    {
        var elementos = new List<XElement>
        {
            new XElement(Fe + "TaxTypeCode", "01"),
            new XElement(Fe + "TaxRate", Importe(tramo.TipoIva)),
            new XElement(Fe + "TaxableBase", new XElement(Fe + "TotalAmount", Importe(tramo.BaseImponible))),
            new XElement(Fe + "TaxAmount", new XElement(Fe + "TotalAmount", Importe(tramo.CuotaIva)))
        };
        if (tramo.TipoRecargo > 0m)
        {
            elementos.Add(new XElement(Fe + "EquivalenceSurcharge", Importe(tramo.TipoRecargo)));
            elementos.Add(new XElement(Fe + "EquivalenceSurchargeAmount",
                new XElement(Fe + "TotalAmount", Importe(tramo.CuotaRecargo))));
        }
        return new XElement(Fe + "Tax", elementos);
    }

    /// <summary>
    /// Quantity and unit price use six decimals and money uses two, so 2.5 units at 12.345 give
    /// "2.500000", "12.345000" and a TotalCost of "30.86".
    /// </summary>
    private static XElement ConstruirLinea(FacturaeLineaCuadrada linea)
    {
        var elementos = new List<XElement>
        {
            new XElement(Fe + "ItemDescription", linea.Descripcion),
            new XElement(Fe + "Quantity", Cantidad(linea.Cantidad)),
            new XElement(Fe + "UnitOfMeasure", "01"),
            new XElement(Fe + "UnitPriceWithoutTax", Cantidad(linea.Precio)),
            new XElement(Fe + "TotalCost", Importe(linea.Bruto))
        };
        // Line discounts come from DescuentosDeLinea and exist only when the gross is above the
        // net.
        if (linea.Descuentos.Count > 0)
        {
            elementos.Add(new XElement(Fe + "DiscountsAndRebates",
                linea.Descuentos.Select(d => new XElement(Fe + "Discount",
                    new XElement(Fe + "DiscountReason", d.Motivo),
                    d.Porcentaje is { } porcentaje ? new XElement(Fe + "DiscountRate", Importe(porcentaje)) : null,
                    new XElement(Fe + "DiscountAmount", Importe(d.Importe))))));
        }
        // A net above the gross is written as one charge named "Cargo" for the difference.
        if (linea.Cargo != 0m)
        {
            elementos.Add(new XElement(Fe + "Charges",
                new XElement(Fe + "Charge",
                    new XElement(Fe + "ChargeReason", "Cargo"),
                    new XElement(Fe + "ChargeAmount", Importe(linea.Cargo)))));
        }
        // GrossAmount here carries the net after discounts and charges, which is also the line's
        // taxable base.
        elementos.Add(new XElement(Fe + "GrossAmount", Importe(linea.Neto)));
        // The line's quota is rounded from its own net rather than copied from the band. The band
        // quota comes from the summed base, so the line figures can differ from it by rounding
        // cents.
        var taxBase = new XElement(Fe + "Tax",
            new XElement(Fe + "TaxTypeCode", "01"),
            new XElement(Fe + "TaxRate", Importe(linea.TipoIva)),
            new XElement(Fe + "TaxableBase", new XElement(Fe + "TotalAmount", Importe(linea.Neto))),
            new XElement(Fe + "TaxAmount", new XElement(Fe + "TotalAmount",
                Importe(Redondear2(linea.Neto * linea.TipoIva / 100m)))));
        // Same rule as in ConstruirTax: surcharge elements appear only for a positive surcharge
        // rate.
        if (linea.TipoRecargo > 0m)
        {
            taxBase.Add(new XElement(Fe + "EquivalenceSurcharge", Importe(linea.TipoRecargo)));
            taxBase.Add(new XElement(Fe + "EquivalenceSurchargeAmount",
                new XElement(Fe + "TotalAmount", Importe(Redondear2(linea.Neto * linea.TipoRecargo / 100m)))));
        }
        elementos.Add(new XElement(Fe + "TaxesOutputs", taxBase));
        return new XElement(Fe + "InvoiceLine", elementos);
    }

    /// <summary>
    /// Calcula el cuadre de bases/cuotas y totales que va en el XML. Con totales y tramos
    /// grabados (<see cref="FacturaeInvoiceData.TotalesGuardados"/>) son exactamente los
    /// de la factura: se lanza un error si las líneas con sus descuentos y portes no salen
    /// igual, en vez de generar una Facturae que no cuadre con la factura. Sin totales
    /// grabados se calculan tramos por tipo de IVA y recargo, y los totales sumando sus
    /// partes ya redondeadas.
    /// </summary>
    private static FacturaeCuadro Cuadrar(FacturaeInvoiceData datos, List<string> avisos)
    {
        // A non-null value switches every later step to the stored-totals path, whose checks can
        // throw; null means everything is computed from the lines.
        FacturaeTotalesGuardados? guardados = datos.TotalesGuardados;
        // Holds the original (VAT, surcharge) pairs of stored bands that have a rate but no quota
        // charged. The line loop uses it to zero the same rates on the matching lines.
        var tiposIvaExentosMostrados = new HashSet<(decimal TipoIva, decimal TipoRecargo)>();

        List<FacturaeTramoCuadrado> tramos;
        if (guardados is not null)
        {
            tramos = new List<FacturaeTramoCuadrado>();
            // Bands with both base and quota at zero are dropped before anything else, so they
            // never appear in the XML nor make a line match.
            foreach (FacturaeTramoGuardado tramo in guardados.Tramos.Where(t => t.BaseImponible != 0m || t.CuotaIva != 0m))
            {
                // Flagged only when the rate would yield a nonzero quota. A base of 100.00 at 21 %
                // with a stored quota of 0 is flagged, since 21.00 ≠ 0. A base of 0.02 at 21 %
                // gives 0.0042, which rounds to 0.00, so that band keeps its rate.
                bool sinIvaRepercutido = tramo.TipoIva != 0m && tramo.CuotaIva == 0m
                                         && Redondear2(tramo.BaseImponible * tramo.TipoIva / 100m) != 0m;
                if (sinIvaRepercutido)
                {
                    tiposIvaExentosMostrados.Add((tramo.TipoIva, tramo.TipoRecargo));
                }
                // A flagged band goes out at 0 % VAT and 0 % surcharge with a zero surcharge
                // quota. Its base and its stored, already zero, VAT quota are kept.
                tramos.Add(new FacturaeTramoCuadrado(
                    sinIvaRepercutido ? 0m : tramo.TipoIva,
                    sinIvaRepercutido ? 0m : tramo.TipoRecargo,
                    tramo.BaseImponible,
                    tramo.CuotaIva,
                    sinIvaRepercutido ? 0m : tramo.CuotaRecargo));
            }
            // One warning covers all flagged bands, however many there are.
            if (tiposIvaExentosMostrados.Count > 0)
            {
                avisos.Add(Texto("Facturae.Aviso.SinIva", "Esta factura no lleva IVA repercutido (operación intracomunitaria, exportación o inversión del sujeto pasivo): en el XML los tramos van al 0 %. La mención legal que corresponda (artículo de exención o «inversión del sujeto pasivo») no va en el XML: revisa que el cliente la tenga en la factura en papel."));
            }
        }
        else
        {
            // Without stored totals, lines are grouped by (VAT, surcharge) pair. Each base is
            // the sum of the line nets, each already rounded, and each cuota is computed from
            // that base. Three lines of 33.333 at 21 % give a base of 99.99 and a cuota of 21.00.
            // General discounts, charges and withholdings stay at zero here.
            tramos = datos.Lineas
                .GroupBy(l => (l.TipoIva, l.TipoRecargo))
                .Select(grupo =>
                {
                    // Nets are rounded one by one before summing, as the example above shows, so
                    // the band base always equals the sum of the rounded line nets.
                    decimal baseTramo = Redondear2(grupo.Sum(l => Redondear2(l.BaseImponibleLinea)));
                    return new FacturaeTramoCuadrado(
                        grupo.Key.TipoIva,
                        grupo.Key.TipoRecargo,
                        baseTramo,
                        Redondear2(baseTramo * grupo.Key.TipoIva / 100m),
                        Redondear2(baseTramo * grupo.Key.TipoRecargo / 100m));
                })
                .OrderBy(t => t.TipoIva)
                .ToList();
        }

        var lineas = new List<FacturaeLineaCuadrada>();
        foreach (FacturaeLineaData l in datos.Lineas)
        {
            // A net of 99.995 is rounded to 100.00 away from zero; the same rounded net later
            // feeds totals and line taxes.
            decimal neto = Redondear2(l.BaseImponibleLinea);
            decimal bruto = Redondear2(l.Cantidad * l.PrecioUnitarioSinImpuestos);
            // A line whose quantity times price rounds to zero, such as one with no price, takes
            // its net as gross; the difference is then zero, so it gets no discount and no charge.
            if (bruto == 0m)
            {
                bruto = neto;
            }

            bool sinIvaRepercutido = tiposIvaExentosMostrados.Contains((l.TipoIva, l.TipoRecargo));
            decimal tipoIva = sinIvaRepercutido ? 0m : l.TipoIva;
            decimal tipoRecargo = sinIvaRepercutido ? 0m : l.TipoRecargo;
            // Applies only with stored bands. A line with a nonzero net whose possibly zeroed
            // rates match no kept band aborts generation; zero-net lines are let through.
            if (guardados is not null
                && !tramos.Any(t => t.TipoIva == tipoIva && t.TipoRecargo == tipoRecargo)
                && neto != 0m)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Texto(
                    "Facturae.NoCuadra.TipoSinTramo",
                    "La línea «{0}» va al {1:0.##} % de IVA y la factura no tiene ningún tramo grabado a ese tipo (como mucho caben tres tipos distintos). No se genera la Facturae: no coincidiría con la factura."), l.Descripcion, l.TipoIva));
            }

            // Gross 2 × 50.00 = 100.00 with net 90.00 gives a 10.00 discount; with net 105.00 it
            // gives a 5.00 charge instead.
            decimal diferencia = bruto - neto;
            List<FacturaeImporteConMotivo> descuentos = diferencia > 0m
                ? DescuentosDeLinea(bruto, diferencia, l.PorcentajesDescuento)
                : new List<FacturaeImporteConMotivo>();
            lineas.Add(new FacturaeLineaCuadrada(
                l.Descripcion,
                l.Cantidad,
                l.PrecioUnitarioSinImpuestos,
                bruto,
                descuentos,
                diferencia < 0m ? -diferencia : 0m,
                neto,
                tipoIva,
                tipoRecargo));
        }

        // Sums the line nets, not the raw quantity-times-price figures; this is what
        // TotalGrossAmount reports.
        decimal totalBrutoLineas = lineas.Sum(x => x.Neto);
        var descuentosGenerales = new List<FacturaeImporteConMotivo>();
        var cargosGenerales = new List<FacturaeImporteConMotivo>();
        decimal retencionIrpf = 0m, porcentajeIrpf = 0m;
        decimal retencionGarantia = 0m, porcentajeRetencionGarantia = 0m;

        decimal baseImponible;
        decimal totalImpuestos;
        if (guardados is not null)
        {
            // On this path the base and taxes come from the stored bands; the line figures are
            // used only to check them.
            baseImponible = Redondear2(tramos.Sum(t => t.BaseImponible));
            totalImpuestos = Redondear2(tramos.Sum(t => t.CuotaIva + t.CuotaRecargo));

            if (guardados.DescuentoComercial != 0m)
            {
                // Percentages [10, 5] give the reason "Descuento comercial 10 % + 5 %"; zero
                // percentages are skipped, and none at all leaves the bare label.
                string porcentajes = string.Join(" + ", guardados.PorcentajesDescuentoComercial
                    .Where(p => p != 0m)
                    .Select(p => p.ToString("0.##", CultureInfo.InvariantCulture) + " %"));
                descuentosGenerales.Add(new FacturaeImporteConMotivo(
                    porcentajes.Length == 0 ? "Descuento comercial" : "Descuento comercial " + porcentajes,
                    null,
                    guardados.DescuentoComercial));
            }
            if (guardados.DescuentoProntoPago != 0m)
            {
                descuentosGenerales.Add(new FacturaeImporteConMotivo(
                    guardados.PorcentajeProntoPago == 0m
                        ? "Descuento por pronto pago"
                        : "Descuento por pronto pago " + guardados.PorcentajeProntoPago.ToString("0.##", CultureInfo.InvariantCulture) + " %",
                    null,
                    guardados.DescuentoProntoPago));
            }
            // Positive shipping becomes a general charge; negative shipping becomes a general
            // discount of its absolute value; zero adds neither.
            if (guardados.Portes > 0m)
            {
                cargosGenerales.Add(new FacturaeImporteConMotivo("Portes", null, guardados.Portes));
            }
            else if (guardados.Portes < 0m)
            {
                descuentosGenerales.Add(new FacturaeImporteConMotivo("Portes", null, -guardados.Portes));
            }

            retencionIrpf = guardados.RetencionIrpf;
            porcentajeIrpf = guardados.PorcentajeIrpf;
            retencionGarantia = guardados.RetencionGarantia;
            porcentajeRetencionGarantia = guardados.PorcentajeRetencionGarantia;

            // For example, nets of 1000.00, a commercial discount of 50.00 and shipping of 20.00
            // give 970.00, which must equal the stored base exactly or generation stops.
            decimal esperado = Redondear2(totalBrutoLineas
                                          - descuentosGenerales.Sum(d => d.Importe)
                                          + cargosGenerales.Sum(d => d.Importe));
            if (esperado != baseImponible)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Texto(
                    "Facturae.NoCuadra.Bases",
                    "Las líneas de esta factura, con sus descuentos y portes, suman una base de {0:N2} € y la factura tiene grabada una base de {1:N2} €. No se genera la Facturae: no coincidiría con la factura."), esperado, baseImponible));
            }

            // The stored total is checked against base plus taxes minus IRPF; the guarantee
            // retention is not part of this check.
            decimal totalCalculado = Redondear2(baseImponible + totalImpuestos - retencionIrpf);
            if (totalCalculado != Redondear2(guardados.Total))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Texto(
                    "Facturae.NoCuadra.Total",
                    "Las bases, cuotas y retención grabadas de esta factura dan un total de {0:N2} € y la factura tiene grabado un total de {1:N2} €. No se genera la Facturae: no coincidiría con la factura."), totalCalculado, guardados.Total));
            }
        }
        else
        {
            // On this path there are no general discounts, charges or withholdings, so
            // InvoiceTotal and TotalEjecutable both equal base plus taxes.
            baseImponible = Redondear2(tramos.Sum(t => t.BaseImponible));
            totalImpuestos = Redondear2(tramos.Sum(t => t.CuotaIva + t.CuotaRecargo));
        }

        // Every total is rounded at each step. TotalEjecutable subtracts the guarantee retention
        // from the already rounded InvoiceTotal.
        return new FacturaeCuadro(
            lineas,
            tramos,
            totalBrutoLineas,
            descuentosGenerales,
            cargosGenerales,
            Redondear2(descuentosGenerales.Sum(d => d.Importe)),
            Redondear2(cargosGenerales.Sum(d => d.Importe)),
            baseImponible,
            totalImpuestos,
            porcentajeIrpf,
            retencionIrpf,
            Redondear2(baseImponible + totalImpuestos - retencionIrpf),
            porcentajeRetencionGarantia,
            retencionGarantia,
            Redondear2(Redondear2(baseImponible + totalImpuestos - retencionIrpf) - retencionGarantia));
    }

    /// <summary>
    /// Splits one line's total discount into reasons. The amounts always add up exactly to
    /// diferencia, so the gross minus the discounts equals the rounded net.
    /// </summary>
    private static List<FacturaeImporteConMotivo> DescuentosDeLinea(decimal bruto, decimal diferencia, IReadOnlyList<decimal>? porcentajes)
    {
        // A null list is treated as empty, and zero percentages are dropped before counting.
        List<decimal> descuentos = (porcentajes ?? Array.Empty<decimal>()).Where(p => p != 0m).ToList();
        var resultado = new List<FacturaeImporteConMotivo>();

        if (descuentos.Count == 0)
        {
            resultado.Add(new FacturaeImporteConMotivo("Descuento", null, diferencia));
            return resultado;
        }

        // With one percentage, the amount is the whole difference and is not recomputed from the
        // rate, so it cannot drift from the net by rounding.
        if (descuentos.Count == 1)
        {
            resultado.Add(new FacturaeImporteConMotivo("Descuento " + descuentos[0].ToString("0.##", CultureInfo.InvariantCulture) + " %", descuentos[0], diferencia));
            return resultado;
        }

        // The remaining base is kept unrounded while each amount is rounded. The last discount
        // takes whatever is left: gross 100.00 with 10 % and 5 % and a difference of 14.50 gives
        // 10.00 and then 14.50 − 10.00 = 4.50.
        decimal baseRestante = bruto;
        decimal acumulado = 0m;
        for (int i = 0; i < descuentos.Count; i++)
        {
            decimal importe;
            if (i == descuentos.Count - 1)
            {
                importe = diferencia - acumulado;
            }
            else
            {
                importe = Redondear2(baseRestante * descuentos[i] / 100m);
                baseRestante -= baseRestante * descuentos[i] / 100m;
            }
            acumulado += importe;
            string motivo = "Descuento " + descuentos[i].ToString("0.##", CultureInfo.InvariantCulture) + " %" + (i == 0 ? "" : " sobre lo que queda");
            // Only the first discount carries its rate. Later ones apply to what is left, not to
            // the gross, so they get a null Porcentaje and no DiscountRate in the XML.
            resultado.Add(new FacturaeImporteConMotivo(motivo, i == 0 ? descuentos[i] : null, importe));
        }

        return resultado;
    }

    /// <summary>
    /// Sends the key together with the Spanish text to LanguageService.T; only user-facing messages
    /// and role names go through here.
    /// </summary>
    private static string Texto(string clave, string enCastellano)
    {
        return LanguageService.T(clave, enCastellano);
    }

    /// <summary>
    /// Midpoints go away from zero: 2.345 becomes 2.35 and −2.345 becomes −2.35, where banker's
    /// rounding would give 2.34.
    /// </summary>
    private static decimal Redondear2(decimal valor)
    {
        return Math.Round(valor, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Always two decimals with a dot and no thousands separator, whatever the user's culture:
    /// 1234.5 becomes "1234.50". Rates use it too, so 21 becomes "21.00".
    /// </summary>
    private static string Importe(decimal valor)
    {
        return valor.ToString("F2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Six fixed decimals for quantities and unit prices: 3 becomes "3.000000".
    /// </summary>
    private static string Cantidad(decimal valor)
    {
        return valor.ToString("0.000000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A discount or charge with its reason text; a null Porcentaje leaves DiscountRate out of the
    /// XML.
    /// </summary>
    private sealed record FacturaeImporteConMotivo(string Motivo, decimal? Porcentaje, decimal Importe);

    /// <summary>
    /// One line after the cuadre. Bruto is quantity times price, or the net when that is zero. Neto
    /// is the rounded base, and Cargo holds any amount the net has over the gross. The rates are
    /// those written, which are zero for lines in a band shown without VAT.
    /// </summary>
    private sealed record FacturaeLineaCuadrada(
        string Descripcion,
        decimal Cantidad,
        decimal Precio,
        decimal Bruto,
        List<FacturaeImporteConMotivo> Descuentos,
        decimal Cargo,
        decimal Neto,
        decimal TipoIva,
        decimal TipoRecargo);

    /// <summary>
    /// One VAT band as written to TaxesOutputs, with amounts already rounded to two decimals.
    /// </summary>
    private sealed record FacturaeTramoCuadrado(
        decimal TipoIva,
        decimal TipoRecargo,
        decimal BaseImponible,
        decimal CuotaIva,
        decimal CuotaRecargo);

    /// <summary>
    /// Every figure the XML needs, computed once by Cuadrar and then only read by the header and
    /// invoice builders.
    /// </summary>
    private sealed record FacturaeCuadro(
        List<FacturaeLineaCuadrada> Lineas,
        List<FacturaeTramoCuadrado> Tramos,
        decimal TotalBrutoLineas,
        List<FacturaeImporteConMotivo> DescuentosGenerales,
        List<FacturaeImporteConMotivo> CargosGenerales,
        decimal TotalDescuentosGenerales,
        decimal TotalCargosGenerales,
        decimal BaseImponible,
        decimal TotalImpuestos,
        decimal PorcentajeIrpf,
        decimal RetencionIrpf,
        decimal InvoiceTotal,
        decimal PorcentajeRetencionGarantia,
        decimal RetencionGarantia,
        decimal TotalEjecutable);

    // UTF-8 sin BOM.
    private sealed class Utf8StringWriter : StringWriter
    {
        /// <summary>
        /// Gives the writer an invariant format provider, so nothing it formats depends on the
        /// user's culture.
        /// </summary>
        public Utf8StringWriter() : base(CultureInfo.InvariantCulture)
        {
        }

        /// <summary>
        /// The string itself holds no bytes; this value only sets the encoding named in the XML
        /// declaration that Save writes.
        /// </summary>
        public override System.Text.Encoding Encoding => new System.Text.UTF8Encoding(false);
    }
} // FacturaeXmlBuilder
