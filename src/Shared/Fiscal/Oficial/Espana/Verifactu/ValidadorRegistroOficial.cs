/*
 * Checks a Spanish invoicing record, either an issuance or a cancellation, before it is sent to
 * the AEAT, and collects every problem it finds as a Spanish message instead of stopping at the
 * first one. Validar and ValidarAnulacion each start an empty list and run field checks through
 * shared private helpers that append to that list. Both then finish with the same chain,
 * fingerprint-and-timestamp and software-system checks. Validar also walks each breakdown line,
 * adds up bases and quotas to compare with the declared totals, and hands each line to
 * ClaveDeLaLinea for the rules tied to its operation key. The class keeps no state between calls
 * beyond its constant code lists.
 */
namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

using System.Globalization;
using System.Linq;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

/// <summary>
/// Comprobaciones del registro de facturación que se hacen <b>antes</b> de mandarlo a la AEAT: que traiga
/// lo que pide el diseño oficial y que la cadena cuadre.
/// </summary>
/// <remarks>
/// Se le pasa el registro <i>como quedará en la factura</i>: con la huella y con el momento del cálculo.
/// </remarks>
public static class ValidadorRegistroOficial
{
    /// <summary>El número máximo de líneas de desglose del diseño oficial.</summary>
    public const int MaxDetalleDesglose = 12;

    /// <summary>El número máximo de facturas rectificadas por una rectificativa.</summary>
    public const int MaxFacturasRectificadas = 1000;

    /// <summary>El número máximo de destinatarios de una factura.</summary>
    public const int MaxDestinatarios = 1000;

    /// <summary>Lista L1 (tipo de impuesto).</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> L1Impuestos
        = new[] { "01", "02", "03", "05" };

    /// <summary>Lista L2 (tipo de factura).</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> L2TiposFactura
        = new[] { "F1", "F2", "F3", "R1", "R2", "R3", "R4", "R5" };

    /// <summary>Lista L3 (tipo de rectificativa): sustitución o por diferencias.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> L3TiposRectificativa
        = new[] { "S", "I" };

    /// <summary>Lista L7 (tipo de identificación extranjera).</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> L7TiposId
        = new[] { "02", "03", "04", "05", "06", "07" };

    /// <summary>Lista L9 (calificación de la operación).</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> L9Calificaciones
        = new[] { "S1", "S2", "N1", "N2" };

    /// <summary>Lista L10 (causa de exención).</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> L10Exenciones
        = new[] { "E1", "E2", "E3", "E4", "E5", "E6" };

    /// <summary>Lista L6 (quién expide la factura).</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> L6ExpedidaPor
        = new[] { "D", "T" };

    /// <summary>Lista L17 (rechazo previo).</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> L17RechazoPrevio
        = new[] { "N", "S", "X" };

    /// <summary>
    /// The returned list is the verdict: empty means no check failed, and each entry is one
    /// ready-to-show message. ahora is the reference for rejecting future generation times.
    /// generacionAnterior, when given, is the generation time of the previous record in the chain
    /// and stops the chain from going backwards in time.
    /// </summary>
    public static System.Collections.Generic.List<string> Validar(RegistroFacturacionAltaType? alta,
        System.DateTimeOffset ahora, System.DateTimeOffset? generacionAnterior = null)
    {
        // Every helper below receives this same list and appends to it, so messages come out in
        // the order the checks run.
        var problemas = new System.Collections.Generic.List<string>();

        // Without a record nothing else can be read, so a single message is returned at once.
        if (alta is null)
        {
            problemas.Add("No hay registro que comprobar.");
            return problemas;
        }

        // The comparison is exact, so null or padded values such as " 1.0" also fail; a null
        // version shows as empty quotes in the message.
        if (alta.IDVersion != "1.0")
        {
            problemas.Add("La versión del registro tiene que ser \"1.0\" (lista L15) y es \"" + alta.IDVersion + "\".");
        }

        // La identificación de la factura: quién la expide, su número y cuándo.
        if (alta.IDFactura is null)
        {
            // When the identification block is missing, this one message stands in for its three
            // sub-checks, which would otherwise dereference null.
            problemas.Add("Al registro le falta la identificación de la factura.");
        }
        else
        {
            // Obligatorio treats null and whitespace-only as missing and then checks the untrimmed
            // length, here at most 9 characters.
            Obligatorio(problemas, alta.IDFactura.IDEmisorFactura, "el NIF de quien expide la factura", 9);
            Obligatorio(problemas, alta.IDFactura.NumSerieFactura, "el número de factura", 60);
            Fecha(problemas, alta.IDFactura.FechaExpedicionFactura, "la fecha de expedición de la factura");
        }

        Obligatorio(problemas, alta.NombreRazonEmisor, "el nombre fiscal de quien expide la factura", 120);
        // Largo is for optional fields: an empty value passes, and only an over-long one is
        // reported.
        Largo(problemas, alta.RefExterna, "la referencia externa", 60);
        Obligatorio(problemas, alta.DescripcionOperacion, "la descripción de la operación", 500);
        Largo(problemas, alta.NumRegistroAcuerdoFacturacion, "el número de registro del acuerdo de facturación", 15);
        Largo(problemas, alta.IdAcuerdoSistemaInformatico, "la identificación del acuerdo del sistema informático", 16);
        // DeLaLista skips null or empty values, so these flags are optional and only checked when
        // present.
        DeLaLista(problemas, alta.Subsanacion, new[] { "S", "N" }, "la marca de subsanación (lista L4)");
        DeLaLista(problemas, alta.RechazoPrevio, L17RechazoPrevio, "la marca de rechazo previo (lista L17)");
        // Any rejection mark other than "N" needs Subsanacion = "S". For example, RechazoPrevio
        // "X" with Subsanacion null is reported, while "X" with "S" passes. A value outside the
        // list, such as "Z", gets both the list message above and this one.
        if (!string.IsNullOrEmpty(alta.RechazoPrevio) && alta.RechazoPrevio != "N" && alta.Subsanacion != "S")
        {
            problemas.Add("El registro dice RechazoPrevio = \"" + alta.RechazoPrevio
                + "\" sin ser una subsanación. La AEAT solo lo admite con Subsanacion = \"S\" (lista L17).");
        }

        // A null type is turned into "", which is not in the list, so it is reported with empty
        // quotes.
        if (!L2TiposFactura.Contains(alta.TipoFactura ?? ""))
        {
            problemas.Add("El tipo de factura \"" + alta.TipoFactura + "\" no está en la lista L2.");
        }

        // Whether the record counts as a rectification depends only on an ordinal leading "R".
        // This choice decides which of the two branches below runs.
        var rectificativa = (alta.TipoFactura ?? "").StartsWith("R", System.StringComparison.Ordinal);
        // The code is checked against L3 whatever the invoice type. The branches below then decide
        // whether a type code should be present at all.
        DeLaLista(problemas, alta.TipoRectificativa, L3TiposRectificativa, "el tipo de rectificativa (lista L3)");
        if (rectificativa)
        {
            if (string.IsNullOrWhiteSpace(alta.TipoRectificativa))
            {
                problemas.Add("Es una factura rectificativa y no dice si es por sustitución o por diferencias (lista L3).");
            }
            // A missing FacturasRectificadas block and an empty list are both read as a count of
            // 0.
            if ((alta.FacturasRectificadas?.IDFacturaRectificada.Count ?? 0) == 0)
            {
                problemas.Add("Es una factura rectificativa y no dice qué factura rectifica.");
            }
            var rectificadas = alta.FacturasRectificadas?.IDFacturaRectificada.Count ?? 0;
            if (rectificadas > MaxFacturasRectificadas)
            {
                problemas.Add($"La rectificativa dice rectificar {rectificadas} facturas; el máximo es {MaxFacturasRectificadas}.");
            }
            // The empty fallback list lets a missing block iterate nothing. Each rectified invoice
            // then needs the same NIF, number and date as the invoice's own identification.
            foreach (var rectificada in alta.FacturasRectificadas?.IDFacturaRectificada ?? new System.Collections.Generic.List<IDFacturaARType>())
            {
                Obligatorio(problemas, rectificada.IDEmisorFactura, "el NIF de la factura rectificada", 9);
                Obligatorio(problemas, rectificada.NumSerieFactura, "el número de la factura rectificada", 60);
                Fecha(problemas, rectificada.FechaExpedicionFactura, "la fecha de la factura rectificada");
            }
        }
        else
        {
            // For non-rectifying types, both rectification fields must be absent. A blank type
            // code counts as absent.
            if (!string.IsNullOrWhiteSpace(alta.TipoRectificativa))
            {
                problemas.Add($"La factura es de tipo {alta.TipoFactura} y lleva tipo de rectificativa "
                    + $"(\"{alta.TipoRectificativa}\"): eso solo va en las rectificativas.");
            }
            if ((alta.FacturasRectificadas?.IDFacturaRectificada.Count ?? 0) > 0)
            {
                problemas.Add("La factura es de tipo " + alta.TipoFactura
                    + " y dice rectificar otra factura: eso solo va en las rectificativas.");
            }
        }

        // These flags are optional. When present, each must be exactly "S" or "N", or "D" or "T"
        // for the issuer flag.
        DeLaLista(problemas, alta.Macrodato, new[] { "S", "N" }, "la marca de macrodato (lista L14)");
        DeLaLista(problemas, alta.Cupon, new[] { "S", "N" }, "la marca de cupón (lista L4)");
        DeLaLista(problemas, alta.FacturaSimplificadaArt7273, new[] { "S", "N" }, "la marca de factura simplificada del art. 7.2/7.3 (lista L4)");
        DeLaLista(problemas, alta.FacturaSinIdentifDestinatarioArt61d, new[] { "S", "N" }, "la marca de factura sin destinatario del art. 6.1.d (lista L5)");
        DeLaLista(problemas, alta.EmitidaPorTerceroODestinatario, L6ExpedidaPor, "quién expide la factura (lista L6)");

        // El destinatario: si se identifica, sus datos; si no va marcado como simplificada (F2) o sin
        // destinatario por el art. 6.1.d, no puede ir faltando.
        var destinatariosRegistrados = alta.Destinatarios?.IDDestinatario.Count ?? 0;
        // Only type F2 or the explicit "S" flag lets an invoice go without recipients. For
        // example, F1 with no recipients and the flag "N" is reported.
        var admiteSinDestinatario = alta.TipoFactura == "F2"
            || alta.FacturaSinIdentifDestinatarioArt61d == "S";
        if (destinatariosRegistrados == 0 && !admiteSinDestinatario)
        {
            problemas.Add("La factura no lleva destinatario, y solo pueden ir sin él las "
                + "simplificadas (F2) y las del artículo 6.1.d.");
        }
        // The count is taken once, with a missing block counting as 0. It feeds the missing,
        // maximum and simplified-invoice checks.
        if (destinatariosRegistrados > MaxDestinatarios)
        {
            problemas.Add($"La factura lleva {destinatariosRegistrados} destinatarios; el máximo es {MaxDestinatarios}.");
        }
        // The reverse rule: types F2 and R5 must carry no recipient at all.
        if (destinatariosRegistrados > 0 && alta.TipoFactura is "F2" or "R5")
        {
            problemas.Add($"La factura es simplificada ({alta.TipoFactura}) y lleva destinatario; "
                + "la AEAT no lo admite (Validaciones, 3.1.3.13). Si el cliente da sus datos, la factura tiene que ser completa (F1).");
        }
        // Each recipient needs a name and exactly one of NIF or foreign identification; having
        // both or neither is reported.
        foreach (var destinatario in alta.Destinatarios?.IDDestinatario
                 ?? new System.Collections.Generic.List<PersonaFisicaJuridicaType>())
        {
            Obligatorio(problemas, destinatario.NombreRazon, "el nombre fiscal del cliente", 120);
            var conNif = !string.IsNullOrWhiteSpace(destinatario.NIF);
            var conIdExtranjero = destinatario.IDOtro is not null;
            if (conNif && conIdExtranjero)
            {
                problemas.Add("El cliente \"" + destinatario.NombreRazon + "\" lleva NIF y además "
                    + "identificación extranjera; es una cosa o la otra.");
            }
            if (!conNif && !conIdExtranjero)
            {
                problemas.Add("El cliente \"" + destinatario.NombreRazon + "\" no lleva ninguna "
                    + "identificación fiscal.");
            }
            if (destinatario.IDOtro is { } otro)
            {
                // A blank country code is not reported here. Only the trimmed length is checked,
                // so "ES" passes and "ESP" fails.
                if (!string.IsNullOrWhiteSpace(otro.CodigoPais) && otro.CodigoPais.Trim().Length != 2)
                {
                    problemas.Add("El código de país del cliente (\"" + otro.CodigoPais
                        + "\") tiene que ser el de dos letras de la ISO 3166-1.");
                }
                // A null type becomes "", which is not in L7, so a missing type is reported as not
                // in the list.
                if (!L7TiposId.Contains(otro.IDType ?? ""))
                {
                    problemas.Add("El tipo de identificación del cliente extranjero (\"" + otro.IDType
                        + "\") no está en la lista L7.");
                }
                Obligatorio(problemas, otro.ID, "la identificación del cliente extranjero", 20);
            }
        }
        // El desglose y sus cuadres
        var lineas = alta.Desglose?.DetalleDesglose ?? new System.Collections.Generic.List<DetalleType>();
        // The line count is checked at both ends: zero lines and more than MaxDetalleDesglose (12)
        // are each reported.
        if (lineas.Count == 0)
        {
            problemas.Add("El registro no lleva ninguna línea de desglose.");
        }
        if (lineas.Count > MaxDetalleDesglose)
        {
            problemas.Add($"El registro lleva {lineas.Count} líneas de desglose; "
                + $"el máximo del diseño oficial es {MaxDetalleDesglose}.");
        }

        // Running totals for the cross-checks after the loop. Bases come only from
        // BaseImponibleOimporteNoSujeto, and the cost-based base is validated but never summed.
        decimal cuotas = 0, recargos = 0, bases = 0;
        var numero = 0;
        foreach (var linea in lineas)
        {
            numero++;
            // Line numbers start at 1 and appear only when there is more than one line, so a
            // single line is called just "Desglose".
            var prefijo = lineas.Count > 1 ? $"Línea {numero} del desglose: " : "Desglose: ";

            // A blank tax defaults to "01", and the trimmed value is used for every later check of
            // this line, including ClaveDeLaLinea. The message quotes the raw value.
            var impuesto = string.IsNullOrWhiteSpace(linea.Impuesto) ? "01" : linea.Impuesto.Trim();
            if (!L1Impuestos.Contains(impuesto))
            {
                problemas.Add(prefijo + "el impuesto \"" + linea.Impuesto + "\" no está en la lista L1.");
            }

            // La clave de la línea se comprueba con la lista de su impuesto: L8A para el IVA, L8B para el IGIC.
            if (!string.IsNullOrWhiteSpace(linea.ClaveRegimen))
            {
                // For tax "03" the trimmed key is matched against the codes in TodasIgic. Every
                // other tax goes through ClaveOperacionVerifactu.EsValida. The message names L8B
                // or L8A to match.
                var claveDelLleno = impuesto == "03"
                    ? ClaveOperacionVerifactu.TodasIgic
                        .Any(c => c.Codigo == linea.ClaveRegimen.Trim())
                    : ClaveOperacionVerifactu.EsValida(linea.ClaveRegimen);

                if (!claveDelLleno)
                {
                    problemas.Add(prefijo + "la clave de operación \"" + linea.ClaveRegimen
                        + "\" no está en la lista " + (impuesto == "03" ? "L8B (IGIC)" : "L8A (IVA)") + ".");
                }
            }

            // "sujeta" here only means the line has a calificación filled in, which includes the
            // non-subject codes N1 and N2. Exactly one of the two fields must be filled.
            var sujeta = !string.IsNullOrWhiteSpace(linea.CalificacionOperacion);
            var exenta = !string.IsNullOrWhiteSpace(linea.OperacionExenta);

            // CalificacionOperacion y OperacionExenta se excluyen mutuamente.
            if (sujeta && exenta)
            {
                problemas.Add(prefijo + "lleva a la vez calificación de la operación y causa de "
                    + "exención; el diseño oficial admite una de las dos.");
            }
            if (!sujeta && !exenta)
            {
                problemas.Add(prefijo + "no dice si la operación está sujeta, no sujeta o exenta.");
            }
            // Both list checks compare the raw value without trimming, so " S1" is not in L9.
            if (sujeta && !L9Calificaciones.Contains(linea.CalificacionOperacion))
            {
                problemas.Add(prefijo + "la calificación \"" + linea.CalificacionOperacion
                    + "\" no está en la lista L9.");
            }
            if (exenta && !L10Exenciones.Contains(linea.OperacionExenta))
            {
                problemas.Add(prefijo + "la causa de exención \"" + linea.OperacionExenta
                    + "\" no está en la lista L10 (son de la E1 a la E6).");
            }

            // Importe reports missing or bad values and returns 0 for them, so the sums keep
            // going. Only the base is required. The cost-based base is checked for format, but its
            // value is discarded.
            var baseDeLaLinea = Importe(problemas, linea.BaseImponibleOimporteNoSujeto, prefijo + "la base imponible", true);
            bases += baseDeLaLinea;
            Importe(problemas, linea.BaseImponibleACoste, prefijo + "la base imponible a coste", false);
            cuotas += Importe(problemas, linea.CuotaRepercutida, prefijo + "la cuota repercutida", false);
            recargos += Importe(problemas, linea.CuotaRecargoEquivalencia, prefijo + "la cuota de recargo de equivalencia", false);
            // Percentages are optional; Porcentaje only checks their format and range when
            // present.
            Porcentaje(problemas, linea.TipoImpositivo, prefijo + "el tipo impositivo");
            Porcentaje(problemas, linea.TipoRecargoEquivalencia, prefijo + "el tipo de recargo de equivalencia");

            // Presence is judged by non-blank text, not by value. A TipoImpositivo of "0" counts
            // as present, so an exempt line carrying "0" is still reported.
            var conTipo = !string.IsNullOrWhiteSpace(linea.TipoImpositivo);
            var conCuota = !string.IsNullOrWhiteSpace(linea.CuotaRepercutida);
            var conRecargo = !string.IsNullOrWhiteSpace(linea.TipoRecargoEquivalencia)
                || !string.IsNullOrWhiteSpace(linea.CuotaRecargoEquivalencia);
            if (exenta && (conTipo || conCuota || conRecargo))
            {
                problemas.Add(prefijo + "está marcada como exenta y lleva tipo, cuota o recargo; "
                    + "una operación exenta no lleva ninguno (Validaciones de la AEAT, 15.5).");
            }
            // A non-subject line (N1 or N2) must carry no rate, quota or surcharge, the same rule
            // as for exempt lines.
            if (linea.CalificacionOperacion == "N1" || linea.CalificacionOperacion == "N2")
            {
                if (conTipo || conCuota || conRecargo)
                {
                    problemas.Add(prefijo + "está calificada como " + linea.CalificacionOperacion
                        + " y lleva tipo, cuota o recargo; una operación no sujeta no lleva ninguno "
                        + "(Validaciones de la AEAT, 15.4).");
                }
            }
            // La inversión del sujeto pasivo lleva el tipo y la cuota a 0, los dos informados.
            if (linea.CalificacionOperacion == "S2")
            {
                // Reverse charge requires both the rate and the quota to be present and equal to
                // zero. For example, "0.00" and "0" pass, but "21" and "0" fail. ValorImporte
                // reads unparsable text as 0, and that text is reported separately by Importe or
                // Porcentaje.
                if (!conTipo || ValorImporte(linea.TipoImpositivo) != 0m
                    || !conCuota || ValorImporte(linea.CuotaRepercutida) != 0m)
                {
                    problemas.Add(prefijo + "tiene inversión del sujeto pasivo (S2) y no lleva tipo impositivo 0 y cuota 0, "
                        + "los dos informados (Validaciones de la AEAT, 15.4).");
                }
                // A null invoice type matches none of the allowed codes, so it is reported here as
                // well.
                if (alta.TipoFactura is not ("F1" or "F3" or "R1" or "R2" or "R3" or "R4"))
                {
                    problemas.Add(prefijo + "tiene inversión del sujeto pasivo (S2) en una factura " + alta.TipoFactura
                        + "; la AEAT solo la admite en F1, F3 y R1 a R4 (15.4).");
                }
            }
            // Any line other than S1, including exempt lines with no calificación, must have a
            // zero or absent quota. An S2 line with quota "10.00" gets both this message and the
            // S2 message above.
            if (linea.CalificacionOperacion != "S1" && conCuota && ValorImporte(linea.CuotaRepercutida) != 0m)
            {
                problemas.Add(prefijo + "lleva cuota repercutida sin ser una operación S1; "
                    + "solo una S1 puede tenerla distinta de cero (Validaciones de la AEAT, 15.7).");
            }
            // Only one direction is checked: a surcharge quota needs its rate, but a rate without
            // a quota is not reported here.
            if (!string.IsNullOrWhiteSpace(linea.CuotaRecargoEquivalencia)
                && string.IsNullOrWhiteSpace(linea.TipoRecargoEquivalencia))
            {
                problemas.Add(prefijo + "lleva cuota de recargo de equivalencia sin su tipo.");
            }

            // The key rules run last for each line, using the defaulted and trimmed tax code
            // computed above.
            ClaveDeLaLinea(problemas, prefijo, alta, linea, impuesto);
        }

        // Both totals are required. A missing or unparsable total counts as 0 in the comparisons
        // below, so it usually produces a mismatch message too.
        var cuotaDeclarada = Importe(problemas, alta.CuotaTotal, "la cuota total", true);
        var totalDeclarado = Importe(problemas, alta.ImporteTotal, "el importe total", true);

        // La cuota total es el sumatorio de las cuotas repercutidas y de recargo del desglose.
        var cuotaCalculada = Redondear(cuotas + recargos);
        if (Redondear(cuotaDeclarada) != cuotaCalculada)
        {
            problemas.Add($"La cuota total declarada ({Texto(cuotaDeclarada)}) no es la suma de las cuotas "
                + $"del desglose ({Texto(cuotaCalculada)}). El diseño oficial la define como ese sumatorio.");
        }

        // The total must equal bases plus quotas plus surcharges, for example 100.00 + 21.00 +
        // 5.20 = 126.20.
        if (Redondear(bases + cuotas + recargos) != Redondear(totalDeclarado))
        {
            problemas.Add($"El importe total declarado ({Texto(totalDeclarado)}) no cuadra con bases + cuotas "
                + $"+ recargos del desglose ({Texto(Redondear(bases + cuotas + recargos))}).");
        }

        // This closing sequence is the same as in ValidarAnulacion, so chain, fingerprint and
        // system messages always come after the record-specific ones.
        Encadenamiento(problemas, alta.Encadenamiento);
        HuellaYMomento(problemas, alta.TipoHuella, alta.Huella, alta.FechaHoraHusoGenRegistro, ahora, generacionAnterior);
        SistemaInformatico(problemas, alta.SistemaInformatico);

        return problemas;
    }

    /// <summary>
    /// Lo mismo que <see cref="Validar"/> para el registro de <b>anulación</b>, que tiene menos campos:
    /// la identificación de la factura anulada, la de quien genera la anulación, el encadenamiento y
    /// los datos del sistema.
    /// </summary>
    public static System.Collections.Generic.List<string> ValidarAnulacion(RegistroFacturacionAnulacionType? anulacion,
        System.DateTimeOffset ahora, System.DateTimeOffset? generacionAnterior = null)
    {
        // Same contract as Validar: an empty list means the cancellation record passed.
        var problemas = new System.Collections.Generic.List<string>();

        if (anulacion is null)
        {
            problemas.Add("No hay registro de anulación que comprobar.");
            return problemas;
        }

        // The version is compared exactly with "1.0", as for issuance records.
        if (anulacion.IDVersion != "1.0")
        {
            problemas.Add("La versión del registro tiene que ser \"1.0\" (lista L15) y es \""
                + anulacion.IDVersion + "\".");
        }

        // A missing block is reported once and its three sub-checks are skipped.
        if (anulacion.IDFactura is null)
        {
            problemas.Add("Al registro de anulación le falta la identificación de la factura anulada.");
        }
        else
        {
            Obligatorio(problemas, anulacion.IDFactura.IDEmisorFacturaAnulada, "el NIF de la factura que se anula", 9);
            Obligatorio(problemas, anulacion.IDFactura.NumSerieFacturaAnulada, "el número de la factura que se anula", 60);
            Fecha(problemas, anulacion.IDFactura.FechaExpedicionFacturaAnulada, "la fecha de la factura que se anula");
        }

        Largo(problemas, anulacion.RefExterna, "la referencia externa", 60);
        // Cancellation accepts only "N" and "S" for the rejection mark, with no "X", and no
        // subsanation rule is tied to it here.
        DeLaLista(problemas, anulacion.SinRegistroPrevio, new[] { "S", "N" }, "la marca de anulación sin registro previo (lista L4)");
        DeLaLista(problemas, anulacion.RechazoPrevio, new[] { "N", "S" }, "la marca de rechazo previo de la anulación (lista L17)");
        DeLaLista(problemas, anulacion.GeneradoPor, new[] { "E", "D", "T" }, "quién genera la anulación (lista L16)");
        // Naming who generates the cancellation requires the Generador block. A Generador without
        // GeneradoPor is still checked below but not reported as inconsistent.
        if (!string.IsNullOrEmpty(anulacion.GeneradoPor) && anulacion.Generador is null)
        {
            problemas.Add("El registro dice que la anulación la genera \"" + anulacion.GeneradoPor
                + "\" y no dice quién es.");
        }
        if (anulacion.Generador is { } generador)
        {
            Obligatorio(problemas, generador.NombreRazon, "el nombre de quien genera la anulación", 120);
            // Unlike invoice recipients, this party may carry both NIF and foreign identification;
            // only having neither is reported.
            if (string.IsNullOrWhiteSpace(generador.NIF) && generador.IDOtro is null)
            {
                problemas.Add("Quien genera la anulación no lleva ninguna identificación fiscal.");
            }
            if (generador.IDOtro is { } otro)
            {
                // A null type becomes "", so a missing type is reported as not in L7.
                if (!L7TiposId.Contains(otro.IDType ?? ""))
                {
                    problemas.Add("El tipo de identificación de quien genera la anulación (\""
                        + otro.IDType + "\") no está en la lista L7.");
                }
                Obligatorio(problemas, otro.ID, "la identificación de quien genera la anulación", 20);
            }
        }

        Encadenamiento(problemas, anulacion.Encadenamiento);
        HuellaYMomento(problemas, anulacion.TipoHuella, anulacion.Huella,
            anulacion.FechaHoraHusoGenRegistro, ahora, generacionAnterior);
        SistemaInformatico(problemas, anulacion.SistemaInformatico);

        return problemas;
    }

    /// <summary>La cadena: cada registro la cierra apuntando al anterior, y el primero lo marca.</summary>
    private static void Encadenamiento(System.Collections.Generic.List<string> problemas,
        EncadenamientoType? encadenamiento)
    {
        // Without a chain block nothing else in the chain can be checked, so one message is
        // enough.
        if (encadenamiento is null)
        {
            problemas.Add("Al registro le falta el encadenamiento.");
            return;
        }

        // Only the exact value "S" marks the first record. Being first and pointing to a previous
        // record must exclude each other.
        var primero = encadenamiento.PrimerRegistro == "S";
        var conAnterior = encadenamiento.RegistroAnterior is not null;
        if (primero && conAnterior)
        {
            problemas.Add("El registro dice ser el primero de la cadena y a la vez apunta a un registro anterior.");
        }
        if (!primero && !conAnterior)
        {
            problemas.Add("El registro no dice ser el primero de la cadena y no apunta a ningún registro anterior.");
        }
        // Any other non-empty value is reported. A value of "N" with no previous record therefore
        // gets both this message and the one above.
        if (!primero && !string.IsNullOrEmpty(encadenamiento.PrimerRegistro))
        {
            problemas.Add("La marca de primer registro solo puede valer \"S\", y vale \""
                + encadenamiento.PrimerRegistro + "\".");
        }

        // The previous record must be fully identified, including a well-formed fingerprint, using
        // the same helpers as the record's own fields.
        if (encadenamiento.RegistroAnterior is { } anterior)
        {
            Obligatorio(problemas, anterior.IDEmisorFactura, "el NIF del registro anterior de la cadena", 9);
            Obligatorio(problemas, anterior.NumSerieFactura, "el número de factura del registro anterior de la cadena", 60);
            Fecha(problemas, anterior.FechaExpedicionFactura, "la fecha del registro anterior de la cadena");
            Huella(problemas, anterior.Huella, "la huella del registro anterior de la cadena");
        }
    }

    /// <summary>La huella y el momento en que dice haberse calculado.</summary>
    private static void HuellaYMomento(System.Collections.Generic.List<string> problemas,
        string? tipoHuella, string? huella, string? momento, System.DateTimeOffset ahora,
        System.DateTimeOffset? generacionAnterior)
    {
        // Only "01" is accepted; null or any other value is reported.
        if (tipoHuella != "01")
        {
            problemas.Add("El tipo de huella tiene que ser \"01\" (SHA-256, lista L12) y es \""
                + tipoHuella + "\".");
        }
        Huella(problemas, huella, "la huella del registro");

        // The generation time must parse as a date and time with the invariant culture. If it does
        // not, the time checks below are skipped because there is nothing to compare.
        if (!System.DateTimeOffset.TryParse(momento, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var fechaHora))
        {
            problemas.Add("La fecha y hora de generación del registro (\"" + momento
                + "\") no tiene el formato ISO 8601 con huso horario (ejemplo: 2026-09-27T19:20:30+02:00).");
            return;
        }

        // One minute of tolerance absorbs small clock differences. DateTimeOffset compares
        // instants, so different offsets still compare correctly. For example, with ahora at
        // 10:00:00+02:00, 10:00:45+02:00 passes and 10:01:30+02:00 is reported.
        if (fechaHora > ahora.AddMinutes(1))
        {
            problemas.Add($"La fecha y hora de generación del registro ({fechaHora:dd/MM/yyyy HH:mm}) está "
                + "en el futuro. Revisa la fecha y la hora del ordenador antes de emitir.");
        }

        // La cadena no puede ir hacia atrás en el tiempo.
        if (generacionAnterior is { } anterior && fechaHora < anterior)
        {
            problemas.Add($"La fecha y hora de generación de este registro ({fechaHora:dd/MM/yyyy HH:mm:ss}) es "
                + $"ANTERIOR a la del registro anterior de la cadena ({anterior:dd/MM/yyyy HH:mm:ss}). La "
                + "cadena quedaría con las fechas hacia atrás. Revisa el reloj del ordenador.");
        }
    }

    /// <summary>Los datos del productor del sistema informático.</summary>
    private static void SistemaInformatico(System.Collections.Generic.List<string> problemas,
        SistemaInformaticoType? sistema)
    {
        // Without the block none of the fields below can be read, so one message replaces them
        // all.
        if (sistema is null)
        {
            problemas.Add("Al registro le faltan los datos del sistema informático.");
            return;
        }
        var s = sistema;

        Obligatorio(problemas, s.NombreRazon, "el nombre fiscal del productor del programa", 120);
        // The producer needs at least one identification: NIF or foreign ID.
        if (string.IsNullOrWhiteSpace(s.NIF) && s.IDOtro is null)
        {
            problemas.Add("El productor del programa no lleva ninguna identificación fiscal.");
        }
        // Length limits per field; the program identifier allows at most 2 characters.
        Obligatorio(problemas, s.NombreSistemaInformatico, "el nombre del programa", 30);
        Obligatorio(problemas, s.IdSistemaInformatico, "el identificador del programa", 2);
        Obligatorio(problemas, s.Version, "la versión del programa", 50);
        Obligatorio(problemas, s.NumeroInstalacion, "el número de instalación", 100);
        // Las tres marcas de uso son obligatorias.
        foreach (var (valor, que) in new (string? Valor, string Que)[]
        {
            (s.TipoUsoPosibleSoloVerifactu, "la marca de uso solo VERI*FACTU"),
            (s.TipoUsoPosibleMultiOT, "la marca de uso por varios obligados"),
            (s.IndicadorMultiplesOT, "la marca de varios obligados a la vez"),
        })
        {
            // DeLaLista on its own would let a blank value pass, so blanks are reported as missing
            // here first. Only non-blank values go on to the S/N check.
            if (string.IsNullOrWhiteSpace(valor))
            {
                problemas.Add("Falta " + que + " del sistema informático.");
            }
            else
            {
                DeLaLista(problemas, valor, new[] { "S", "N" }, que + " del sistema informático");
            }
        }
    }

    /// <summary>El resumen de una lista de comprobaciones, para la ventana que avisa.</summary>
    public static string Mensaje(System.Collections.Generic.IReadOnlyList<string> problemas)
        => "No se ha podido emitir la factura: el registro para la AEAT no cuadra."
           + System.Environment.NewLine + System.Environment.NewLine
           + string.Join(System.Environment.NewLine, problemas.Select(x => "• " + x))
           + System.Environment.NewLine + System.Environment.NewLine
           + "No se ha emitido nada ni se ha mandado nada a la AEAT. Corrige lo de arriba y vuelve a intentarlo.";

    /// <summary>
    /// Whitespace-only counts as missing and stops there. The length is counted on the untrimmed
    /// value, so padding counts towards the limit.
    /// </summary>
    private static void Obligatorio(System.Collections.Generic.List<string> problemas, string? valor,
        string que, int largoMaximo)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            problemas.Add($"Falta {que}.");
            return;
        }
        if (valor.Length > largoMaximo)
        {
            problemas.Add($"{Mayuscula(que)} pasa de {largoMaximo} caracteres (tiene {valor.Length}).");
        }
    }

    /// <summary>
    /// Only null or empty skips the check. A whitespace-only value is still measured.
    /// </summary>
    private static void Largo(System.Collections.Generic.List<string> problemas, string? valor,
        string que, int largoMaximo)
    {
        if (!string.IsNullOrEmpty(valor) && valor.Length > largoMaximo)
        {
            problemas.Add($"{Mayuscula(que)} pasa de {largoMaximo} caracteres (tiene {valor.Length}).");
        }
    }

    /// <summary>
    /// Null or empty means the optional field is absent. Otherwise the match is exact and
    /// case-sensitive, and the message lists the allowed values.
    /// </summary>
    private static void DeLaLista(System.Collections.Generic.List<string> problemas, string? valor,
        System.Collections.Generic.IReadOnlyList<string> lista, string que)
    {
        if (string.IsNullOrEmpty(valor))
        {
            return;
        }
        if (!lista.Contains(valor))
        {
            problemas.Add($"{Mayuscula(que)} vale \"{valor}\", y solo admite {string.Join(", ", lista)}.");
        }
    }

    /// <summary>
    /// The format must match exactly and be a real date. "07-03-2025" passes, while "7-3-2025",
    /// "2025-03-07" and "31-02-2025" fail.
    /// </summary>
    private static void Fecha(System.Collections.Generic.List<string> problemas, string? valor, string que)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            problemas.Add("Falta " + que + ".");
            return;
        }
        if (!System.DateTime.TryParseExact(valor, "dd-MM-yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            problemas.Add(Mayuscula(que) + " (\"" + valor + "\") no tiene el formato dd-mm-aaaa que exige el diseño oficial.");
        }
    }

    /// <summary>SHA-256: 64 dígitos hexadecimales.</summary>
    private static void Huella(System.Collections.Generic.List<string> problemas, string? valor, string que)
    {
        // No trimming is done. The value must be exactly 64 characters, each 0-9, A-F or a-f, so a
        // leading space fails.
        if (string.IsNullOrWhiteSpace(valor))
        {
            problemas.Add("Falta " + que + ".");
        }
        else if (valor.Length != 64 || !valor.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f'))
        {
            problemas.Add(Mayuscula(que) + " no son 64 caracteres hexadecimales, que es lo que da un SHA-256.");
        }
    }

    /// <summary>
    /// Un importe son hasta 12 dígitos enteros y hasta 2 decimales, con el punto como separador
    /// decimal. No se admite coma, aunque se lea bien, ni más decimales, aunque se redondeen.
    /// </summary>
    private static decimal Importe(System.Collections.Generic.List<string> problemas, string? valor, string que,
        bool obligatorio)
    {
        // A blank value returns 0 so the callers' sums stay usable. It is only reported when the
        // field is required.
        if (string.IsNullOrWhiteSpace(valor))
        {
            if (obligatorio)
            {
                problemas.Add("Falta " + que + ".");
            }
            return 0m;
        }

        var bruto = valor.Trim();
        // NumberStyles.Number with the invariant culture accepts a comma as a thousands separator.
        // So "12,50" parses as 1250, and that value is still returned even though the comma is
        // reported below.
        if (!decimal.TryParse(bruto, NumberStyles.Number, CultureInfo.InvariantCulture, out var numero))
        {
            problemas.Add(Mayuscula(que) + " (\"" + bruto + "\") no es un número que la AEAT pueda leer.");
            return 0m;
        }

        // Decimals are counted as characters after the first dot. "10.505" has 3 and is reported,
        // but the unrounded value is still returned for the sums.
        var punto = bruto.IndexOf('.');
        if (punto >= 0 && bruto.Length - punto - 1 > 2)
        {
            problemas.Add(Mayuscula(que) + " (\"" + bruto + "\") lleva más de 2 decimales, y el "
                + "diseño oficial admite 2.");
        }
        if (bruto.Contains(',', System.StringComparison.Ordinal))
        {
            problemas.Add(Mayuscula(que) + " (\"" + bruto + "\") lleva coma decimal; la AEAT espera el punto.");
        }
        // 12 integer digits means the absolute value must stay below 10^12.
        if (System.Math.Abs(numero) >= 1_000_000_000_000m)
        {
            problemas.Add(Mayuscula(que) + " (\"" + bruto + "\") pasa de los 12 dígitos enteros que admite el "
                + "diseño oficial.");
        }

        return numero;
    }

    /// <summary>
    /// Un porcentaje: hasta 3 dígitos enteros y 2 decimales, positivo o cero.
    /// </summary>
    private static void Porcentaje(System.Collections.Generic.List<string> problemas, string? valor, string que)
    {
        // Percentages are optional, so a blank value adds no message.
        if (string.IsNullOrWhiteSpace(valor))
        {
            return;
        }

        var bruto = valor.Trim();
        if (!decimal.TryParse(bruto, NumberStyles.Number, CultureInfo.InvariantCulture, out var numero))
        {
            problemas.Add(Mayuscula(que) + " (\"" + bruto + "\") no es un número que la AEAT pueda leer.");
            return;
        }

        var punto = bruto.IndexOf('.');
        if (punto >= 0 && bruto.Length - punto - 1 > 2)
        {
            problemas.Add(Mayuscula(que) + " (\"" + bruto + "\") lleva más de 2 decimales, y el "
                + "diseño oficial admite 2.");
        }
        // Three integer digits means the absolute value must stay below 1000. "21.00" passes,
        // while "1000" and "-4" are each reported.
        if (System.Math.Abs(numero) >= 1000m)
        {
            problemas.Add(Mayuscula(que) + " (\"" + bruto + "\") pasa de los 3 dígitos enteros que admite el "
                + "diseño oficial.");
        }
        if (numero < 0m)
        {
            problemas.Add(Mayuscula(que) + " (\"" + bruto + "\") es negativo.");
        }
    }

    /// <summary>
    /// Capitalises only the first character so a label can start a sentence. An empty text is
    /// returned unchanged.
    /// </summary>
    private static string Mayuscula(string texto)
        => texto.Length == 0 ? texto : char.ToUpperInvariant(texto[0]) + texto[1..];

    /// <summary>
    /// Only a sign and a decimal point are allowed after trimming. Null or unparsable text gives 0,
    /// so this is used only for comparisons with 0 or 21, where format errors are reported
    /// elsewhere.
    /// </summary>
    private static decimal ValorImporte(string? texto) =>
        decimal.TryParse((texto ?? "").Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var numero) ? numero : 0m;

    /// <summary>
    /// Las comprobaciones de la clave de operación de una línea del desglose (IVA e IGIC).
    /// </summary>
    private static void ClaveDeLaLinea(System.Collections.Generic.List<string> problemas, string prefijo,
            RegistroFacturacionAltaType alta, DetalleType linea, string impuesto)
    {
        // Key rules apply only to the taxes "01" and "03"; lines with other taxes return without
        // checks.
        if (impuesto != "01" && impuesto != "03")
        {
            return;
        }

        // Trimmed copies are compared below, unlike the untrimmed list checks in Validar.
        var clave = (linea.ClaveRegimen ?? "").Trim();
        var calificacion = (linea.CalificacionOperacion ?? "").Trim();
        var exencion = (linea.OperacionExenta ?? "").Trim();
        var conBaseACoste = !string.IsNullOrWhiteSpace(linea.BaseImponibleACoste);
        // Builds the closing reference suffix shared by every message in this method.
        string Regla(string regla) => $" (Validaciones de la AEAT, {regla}).";

        // Key 01 combined with exemption E2 or E3 is reported.
        if (clave == "01" && (exencion == "E2" || exencion == "E3"))
        {
            problemas.Add(prefijo + "con la clave 01 (régimen general) no se admite la exención E2 o E3: eso es una "
                + "exportación y va con la clave 02" + Regla("15.5"));
        }
        // Outside key 06, a cost-based base is rejected, but only for tax "01"; for tax "03" it
        // passes this check.
        if (conBaseACoste && clave != "06" && impuesto == "01")
        {
            problemas.Add(prefijo + "lleva base imponible a coste, que solo se admite con la clave 06" + Regla("15.2"));
        }

        // Each case with a when guard only matches when its guard holds. A key whose guard fails,
        // or a key with no case, adds nothing.
        switch (clave)
        {
            // Key 02 requires an exemption cause to be present.
            case "02" when exencion.Length == 0:
                problemas.Add(prefijo + "con la clave 02 (exportación) la operación tiene que ser exenta" + Regla("15.6.1"));
                break;

            // Key 03 accepts a blank calificación, as on an exempt line; otherwise it must be S1.
            case "03" when calificacion is { Length: > 0 } && calificacion != "S1":
                problemas.Add(prefijo + "con la clave 03 (REBU) la calificación solo puede ser S1, y es " + calificacion + Regla("15.6.2"));
                break;

            // Key 04 passes with calificación S2 or with any exemption cause.
            case "04" when calificacion != "S2"
                && exencion.Length == 0:
                problemas.Add(prefijo + "con la clave 04 (oro de inversión) la operación tiene que ser S2 o exenta" + Regla("15.6.3"));
                break;

            // Key 06 has two independent rules: an allowed invoice type, and a cost-based base
            // that must be present.
            case "06":
                if (alta.TipoFactura is "F2" or "F3" or "R5")
                {
                    problemas.Add(prefijo + "la clave 06 (grupo de entidades) no se admite en una factura " + alta.TipoFactura + Regla("15.6.4"));
                }
                if (!conBaseACoste)
                {
                    problemas.Add(prefijo + "con la clave 06 (grupo de entidades) hay que declarar la base imponible a coste" + Regla("15.6.4"));
                }
                break;

            // Key 07 rules out some calificaciones and some exemption causes; a line may get both
            // messages.
            case "07":
                if (calificacion is "S2" or "N1" or "N2")
                {
                    problemas.Add(prefijo + "con la clave 07 (criterio de caja) la calificación no puede ser " + calificacion + Regla("15.6.5"));
                }
                if (exencion is "E2" or "E3" or "E4" or "E5")
                {
                    problemas.Add(prefijo + "con la clave 07 (criterio de caja) la exención no puede ser " + exencion + Regla("15.6.5"));
                }
                break;

            // A blank calificación, as on an exempt line, also fails here because it is not N2.
            case "08" when calificacion != "N2":
                problemas.Add(prefijo + "con la clave 08 (operaciones sujetas a IPSI/IGIC) la calificación tiene que ser N2" + Regla("15.6.6"));
                break;

            // Key 10 checks calificación N1, type F1 and that every recipient has a NIF. Any on an
            // empty list is false, so an invoice with no recipients passes the third check.
            case "10":
                if (calificacion != "N1")
                {
                    problemas.Add(prefijo + "con la clave 10 (cobros por cuenta de terceros) la calificación tiene que ser N1" + Regla("15.6.7"));
                }
                if (alta.TipoFactura != "F1")
                {
                    problemas.Add(prefijo + "con la clave 10 la factura tiene que ser F1" + Regla("15.6.7"));
                }
                if ((alta.Destinatarios?.IDDestinatario ?? new System.Collections.Generic.List<PersonaFisicaJuridicaType>())
                        .Any(d => string.IsNullOrWhiteSpace(d.NIF)))
                {
                    problemas.Add(prefijo + "con la clave 10 todos los destinatarios tienen que ir con NIF" + Regla("15.6.7"));
                }
                break;

            // Only applies to tax "01". The rate must be present and numerically 21, so "21.00"
            // passes and a blank rate fails.
            case "11" when impuesto == "01" && (string.IsNullOrWhiteSpace(linea.TipoImpositivo)
                || ValorImporte(linea.TipoImpositivo) != 21m):
                problemas.Add(prefijo + "con la clave 11 (arrendamiento de local de negocio) solo se admite el tipo del 21 %"
                    + Regla("15.6.8"));
                break;

            // Both dates must parse in dd-MM-yyyy format, and the operation date must be strictly
            // later. For example, invoice 01-03-2025 with operation 15-03-2025 passes, while the
            // same day fails.
            case "14":
                var fechaOperacion = System.DateTime.TryParseExact(alta.FechaOperacion ?? "",
                        "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fechaOp);
                var fechaFactura = System.DateTime.TryParseExact(alta.IDFactura?.FechaExpedicionFactura ?? "",
                        "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fechaFac);
                if (!fechaOperacion || !fechaFactura || fechaOp <= fechaFac)
                {
                    problemas.Add(prefijo + "con la clave 14 la fecha de operación es obligatoria y posterior a la de la factura"
                        + Regla("15.6.9"));
                }
                var destinatarios = alta.Destinatarios?.IDDestinatario
                    ?? new System.Collections.Generic.List<PersonaFisicaJuridicaType>();
                // The blank test runs first, so indexing the trimmed NIF always has a character.
                // The first letter is compared case-insensitively, and an empty recipient list is
                // reported too.
                if (destinatarios.Count == 0
                    || destinatarios.Any(d =>
                        string.IsNullOrWhiteSpace(d.NIF) || !"PQSV".Contains(char.ToUpperInvariant(d.NIF.Trim()[0]))))
                {
                    problemas.Add(prefijo + "con la clave 14 todos los destinatarios tienen que ir con un NIF que "
                        + "empiece por P, Q, S o V" + Regla("15.6.9"));
                }
                // A null invoice type matches none of the allowed codes and is reported.
                if (alta.TipoFactura is not ("F1" or "R1" or "R2" or "R3" or "R4"))
                {
                    problemas.Add(prefijo + "con la clave 14 no se admite una factura " + alta.TipoFactura + Regla("15.6.9"));
                }
                break;
        }
    }

    /// <summary>Redondea a céntimos, con los medios hacia fuera del cero.</summary>
    private static decimal Redondear(decimal valor)
        => System.Math.Round(valor, 2, System.MidpointRounding.AwayFromZero);

    /// <summary>
    /// Always two decimals with a dot and a trailing euro sign, so 16.2 prints as "16.20 €".
    /// </summary>
    private static string Texto(decimal valor) => valor.ToString("0.00", CultureInfo.InvariantCulture) + " €";
}
