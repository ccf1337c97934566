/*
 * Checks a FacturaVerifactu locally before any XML is built, signed or sent, and collects every
 * problem in one ResultadoValidacion: errors block the invoice and warnings (Aviso) only inform.
 * Validar runs its sections in a fixed order (issuer, invoice number, simplified invoice,
 * recipient, VAT breakdown lines, total, corrective invoice, operation date, substitute invoice)
 * and never returns early, so one call reports all failures. The rate and surcharge checks depend
 * on the date returned by FechaOperacionVerifactu.FechaDeLosTipos. Several checks are handed to
 * helper classes (FacturaSimplificada, DestinatarioFactura, RecargoDeEquivalencia,
 * ClaveOperacionVerifactu, FacturaSustitutiva), and their messages go into the same result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu
{
    /// <summary>
    /// Comprueba que una <see cref="FacturaVerifactu"/> cabe en el modelo de registro
    /// de la AEAT. NO llama a la AEAT: todo en local, antes de firmar o enviar nada.
    ///
    /// Lo que se comprueba aquí es lo que cualquier factura debe cumplir para que
    /// el XML salga bien formado y tenga sentido.
    ///
    /// Los errores dicen, donde se puede, el sitio de la ficha a donde hay que ir
    /// a corregirlo.
    /// </summary>
    public static class VerifactuValidador
    {
        /// <summary>Número máximo de líneas de desglose de IVA.</summary>
        public const int MaxLineasDesglose = 12;
        /// <summary>Longitud máxima de los nombres.</summary>
        public const int MaxNombre = 120;

        /// <summary>Tolerancia para comparar importes.</summary>
        public const decimal Tolerancia = 0.02m;

        /// <summary>Tipos de IVA que se admiten.</summary>
        public static readonly IReadOnlyList<decimal> TiposIva = new[] { 0m, 2m, 4m, 5m, 7.5m, 10m, 21m };

        /// <summary>
        /// Tipos que valieron hasta el 31 de diciembre de 2012 (7, 8, 16 y 18 %): solo
        /// se admiten en operaciones de esa fecha o anteriores.
        /// </summary>
        public static readonly IReadOnlyList<decimal> TiposIvaHasta2012 =
            new[] { 7m, 8m, 16m, 18m };

        /// <summary>Hasta cuándo son admisibles los tipos antiguos.</summary>
        public static readonly DateTime UltimoDiaTiposAntiguos = new DateTime(2012, 12, 31);

        /// <summary>Tipos de recargo de equivalencia vigentes.</summary>
        public static IReadOnlyList<decimal> TiposRecargo => RecargoDeEquivalencia.TiposVigentes;

        /// <summary>
        /// Tipos que solo son admisibles en operaciones dentro de un tramo de fechas.
        /// </summary>
        private static readonly Dictionary<decimal, (DateTime Desde, DateTime Hasta)>
            TiposIvaTemporales = new Dictionary<decimal, (DateTime, DateTime)>
            {
                // Each rate maps to an inclusive date range, compared against the date from
                // FechaDeLosTipos. A rate is only looked up here after it has passed TiposIva, so
                // every key must also be in that list, or its range is never checked.
                [5m]     = (new DateTime(2022, 7, 1), new DateTime(2024, 9, 30)),
                [2m]     = (new DateTime(2024, 10, 1), new DateTime(2024, 12, 31)),
                [7.5m]   = (new DateTime(2024, 10, 1), new DateTime(2024, 12, 31)),
            };

        /// <summary>
        /// Only these exemption codes pass the check on lines marked Exenta. E2, E3 and E5 also
        /// have named constants at the end of the class for the cross-checks.
        /// </summary>
        public static readonly IReadOnlyList<string> CausasExencion =
            new[] { "E1", "E2", "E3", "E4", "E5", "E6" };

        /// <summary>
        /// Invoice types accepted for TipoFactura. The comparison is exact and case-sensitive, so
        /// "f1" is rejected.
        /// </summary>
        public static readonly IReadOnlyList<string> TiposFactura =
            new[] { "F1", "F2", "F3", "R1", "R2", "R3", "R4", "R5" };

        /// <summary>
        /// Expedition dates before this one are rejected, whatever the other data.
        /// </summary>
        public static readonly DateTime PrimeraFechaAdmitida = new DateTime(2024, 10, 28);

        /// <summary>
        /// Caracteres en el número de factura que la AEAT no admite.
        /// </summary>
        public static readonly IReadOnlyList<char> CaracteresProhibidosNumSerie =
            new[] { '"', '\'', '<', '>', '=' };

        /// <summary>
        /// Two-letter codes compared case-insensitively, so "de" and "DE" both match.
        /// </summary>
        private static readonly HashSet<string> PaisesUe = new(StringComparer.OrdinalIgnoreCase)
        {
            "AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "ES", "FI", "FR", "GR", "EL",
            "HR", "HU", "IE", "IT", "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK",
        };

        /// <summary>
        /// Trims the code before the lookup and turns null into an empty string, so null, "" or "
        /// " return false, while " es " returns true.
        /// </summary>
        public static bool EsPaisDeLaUe(string? codigoPais) =>
            PaisesUe.Contains((codigoPais ?? "").Trim());

        /// <param name="esNifValido">
        /// Quien llama decide si un identificador es bueno.
        /// </param>
        public static ResultadoValidacion Validar(
            FacturaVerifactu f, DateTime hoy, Func<string, bool> esNifValido) =>
            Validar(f, hoy, esNifValido, null);

        /// <summary>
        /// <paramref name="topeFacturaSimplificada"/> es el importe máximo de una
        /// factura simplificada, si se conoce.
        /// </summary>
        public static ResultadoValidacion Validar(
            FacturaVerifactu f, DateTime hoy, Func<string, bool> esNifValido,
            decimal? topeFacturaSimplificada)
        {
            // Collects errors and warnings. Each check adds to it and continues, so later checks
            // still run after an earlier failure.
            var r = new ResultadoValidacion();
            // Spanish number formatting for messages: comma decimals, dot groups, two decimals.
            var fmt = new System.Globalization.NumberFormatInfo
            { NumberDecimalSeparator = ",", NumberGroupSeparator = ".", NumberDecimalDigits = 2 };
            // Eur(1234.5m) gives "1.234,50 €".
            string Eur(decimal m) => m.ToString("N2", fmt) + " €";
            // Pct(7.5m) gives "7,5 %" and Pct(21m) gives "21 %", because "0.##" drops trailing
            // zeros.
            string Pct(decimal q) => q.ToString("0.##", fmt) + " %";

            // ---------- el emisor ----------
            if (string.IsNullOrWhiteSpace(f.NombreEmisor))
                r.Error("Falta el Nombre Fiscal de la empresa (Tablas → Empresas).");
            else if (f.NombreEmisor.Length > MaxNombre)
                r.Error($"El Nombre Fiscal de la empresa pasa de {MaxNombre} caracteres.");
            // The caller's predicate alone decides validity. It is called even when the NIF is
            // null or blank, so it must handle those.
            if (!esNifValido(f.NifEmisor))
                r.Error($"El NIF de la empresa ({f.NifEmisor}) no es válido.");
            // Checked independently of the issuer name, so both errors can appear together.
            if (!TiposFactura.Contains(f.TipoFactura))
                r.Error($"Tipo de factura no válido: {f.TipoFactura}.");

            // ---------- la factura ----------
            if (f.FechaExpedicion.Date > hoy.Date)
                r.Error($"La fecha de la factura ({f.FechaExpedicion:dd/MM/yyyy}) es posterior a hoy.");
            // Together with the future-date check above, this keeps the expedition date between
            // PrimeraFechaAdmitida and today, both inclusive, comparing dates only.
            if (f.FechaExpedicion.Date < PrimeraFechaAdmitida)
                r.Error($"La fecha de la factura ({f.FechaExpedicion:dd/MM/yyyy}) es anterior al " +
                        $"{PrimeraFechaAdmitida:dd/MM/yyyy}, que es cuando entró en vigor VERI*FACTU. " +
                        $"La AEAT no admite registros anteriores a esa fecha.");

            // A null number is treated as empty, and an empty number skips all the number checks
            // below.
            string num = f.NumSerieFactura ?? "";
            if (num.Length > 0)
            {
                // 60 characters pass; 61 fail.
                if (num.Length > 60)
                    r.Error($"El número de factura ({num}) pasa de 60 caracteres.");
                // Distinct lists each forbidden character once: "A<1<2" reports only "<".
                var prohibidos = num.Where(CaracteresProhibidosNumSerie.Contains)
                                    .Distinct().ToArray();
                // A forbidden character is also printable ASCII, so only this error is added for
                // it, not the next one.
                if (prohibidos.Length > 0)
                    r.Error($"El número de factura ({num}) lleva caracteres que la AEAT no admite: " +
                            string.Join(" ", prohibidos));
                // Solo ASCII imprimible.
                if (num.Any(c => c < ' ' || c > '~'))
                    r.Error($"El número de factura ({num}) lleva caracteres que no son ASCII imprimible.");
            }

            // ---------- la factura simplificada (F2) ----------
            bool simplificada = f.TipoFactura == "F2";
            // Only type F2 goes through the simplified-invoice rules.
            if (simplificada)
            {
                // A null result means the invoice may be simplified; any other string is the error
                // text. The optional ceiling is passed through unchanged, and the three-argument
                // overload passes null.
                string porque =
                    FacturaSimplificada.PorQueNoSePuede(f, topeFacturaSimplificada);
                // When the helper rejects the invoice, its text becomes the error as it stands.
                if (porque != null) r.Error(porque);
            }

            // ---------- el destinatario ----------
            bool sinDestinatario = FacturaSimplificada.SeRegistraSinDestinatario(
                f.TipoFactura, f.NifDestinatario);

            // The result's Error and Aviso methods are passed as callbacks, so the recipient
            // checks write into this same result. sinDestinatario and simplificada tell the helper
            // whether a missing recipient is acceptable.
            DestinatarioFactura.Comprobar(
                DestinatarioFactura.DeLaFactura(f),
                f.FechaExpedicion,
                simplificada,
                sinDestinatario,
                MaxNombre,
                esNifValido,
                r.Error,
                r.Aviso);

            // Un destinatario extranjero sin exención ni inversión del sujeto pasivo
            // lleva IVA español: seguramente falta marcar la casilla en su ficha.
            if (f.DestinatarioExtranjero)
            {
                // Counts as no Spanish VAT if any line carries exemption E2 or E5
                // (case-insensitive) or reverse-charge S2. A single such line is enough to silence
                // the warning.
                bool inversion = f.Desglose.Any(l =>
                    string.Equals(l.CausaExencion, CausasExencion_E5, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(l.CausaExencion, CausasExencion_E2, StringComparison.OrdinalIgnoreCase)
                    || l.Calificacion == CalificacionIva.S2);

                // Only a warning, and only when a country code is present, so a foreign recipient
                // with an empty code and taxed lines gets no notice here.
                if (!inversion && f.CodigoPaisDestinatario.Length > 0)
                    r.Aviso(
                        $"El cliente es de {f.CodigoPaisDestinatario} pero en su ficha no " +
                        $"está marcado como Comunitario ni Extracomunitario, así que esta " +
                        $"factura lleva IVA español. Si tenía que ir exenta, marca la " +
                        $"casilla en su ficha y vuelve a facturar.");
            }

            // Una exención por salir de España (E2/E5) no cabe con un destinatario
            // que no es extranjero ni de un territorio sin IVA.
            if (f.Desglose.Any(l =>
                    string.Equals(l.CausaExencion, CausasExencion_E5, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(l.CausaExencion, CausasExencion_E2, StringComparison.OrdinalIgnoreCase))
                && !f.DestinatarioExtranjero
                && !f.ClienteTerritorioSinIva)
            {
                // Picks the message. If the country is recognised as Spain, the flags contradict
                // the country; otherwise the country could not be worked out.
                bool espanaSeguro = MapeoFacturaVerifactu.EsPaisEspana(f.CodigoPaisDestinatario);
                // An error either way, because an export exemption needs a foreign recipient or
                // one in a territory without VAT.
                r.Error(espanaSeguro
                    ? "El cliente está marcado como Comunitario o Extracomunitario en su " +
                      "ficha, pero su país es ESPAÑA. Una entrega intracomunitaria o una " +
                      "exportación a un cliente español no existe: la AEAT lo rechaza. " +
                      "Arréglalo en la ficha del cliente -- o le quitas la casilla (y " +
                      "entonces la factura lleva IVA), o le pones su país de verdad."
                    : "El cliente está marcado como Comunitario o Extracomunitario en su " +
                      "ficha, pero no se ha podido determinar su país, así que la factura " +
                      "sale como si fuera nacional y a la vez exenta por salir de España. " +
                      "Pon el país en la ficha del cliente.");
            }

            // Emisor y cliente no pueden ser la misma persona fiscal.
            if (!string.IsNullOrWhiteSpace(f.NifEmisor) && !f.DestinatarioExtranjero &&
                string.Equals((f.NifEmisor ?? "").Trim(), (f.NifDestinatario ?? "").Trim(),
                              StringComparison.OrdinalIgnoreCase))
            {
                // Comparison is trimmed and case-insensitive, so " b12345678" equals "B12345678".
                // It is skipped for foreign recipients and when the issuer NIF is blank.
                r.Error("El cliente tiene el mismo NIF que la empresa que factura: una " +
                        "factura no se emite a uno mismo. Revisa la ficha del cliente.");
            }

            // ---------- el desglose de IVA ----------
            if (f.Desglose.Count == 0) r.Error("La factura no tiene ningún importe (desglose de IVA vacío).");
            // An empty breakdown and one with too many lines exclude each other, so at most one of
            // these two errors is added.
            if (f.Desglose.Count > MaxLineasDesglose)
                r.Error($"La factura tiene {f.Desglose.Count} líneas de desglose de IVA; el máximo es {MaxLineasDesglose}.");

            // 1-based counter for the per-line message prefix.
            int n = 0;
            // Every line is checked on its own; cross-line checks happen after the loop.
            foreach (var l in f.Desglose)
            {
                // Incremented first, so the first line is "Tramo 1".
                n++;
                // With one line, messages have no prefix; with three lines, the second line's
                // messages start with "Tramo 2: ".
                string que = f.Desglose.Count > 1 ? $"Tramo {n}: " : "";

                // Any qualification not listed in the cases gets no qualification check, but still
                // goes through the surcharge, key, decimal and sign checks below.
                switch (l.Calificacion)
                {
                    case CalificacionIva.S1:   // operación sujeta y no exenta
                        // Rate 0 with cuota 0 is treated as a missing exemption. Rate 0 with a
                        // nonzero cuota goes to the else branch, where the cuota check catches it.
                        if (l.TipoIva == 0m && l.Cuota == 0m)
                        {
                            r.Error($"{que}IVA al 0 % sin causa de exención. " +
                                    $"Si la operación está exenta, indica la causa en Tablas → Empresas → VERI*FACTU; " +
                                    $"si el cliente es extranjero o con inversión del sujeto pasivo, márcalo en su ficha.");
                        }
                        else
                        {
                            // El tipo se juzga por la fecha de la operación, no por la de la
                            // factura. Ver FechaOperacionVerifactu.
                            var fechaTipo = FechaOperacionVerifactu.FechaDeLosTipos(f);
                            // Only changes the wording of the date in rate messages. The check
                            // itself always uses fechaTipo.
                            string cuando = f.FechaOperacion == null
                                ? $"esta factura es del {f.FechaExpedicion:dd/MM/yyyy}"
                                : $"la operación es del {fechaTipo:dd/MM/yyyy}";

                            // A rate outside the current list passes only if it is an old rate and
                            // fechaTipo is on or before UltimoDiaTiposAntiguos. For example, 16 %
                            // is accepted for an old operation and rejected for a recent one.
                            if (!TiposIva.Contains(l.TipoIva))
                            {
                                // Old rates never go through the time-range check below, because
                                // this is an if/else-if.
                                if (!TiposIvaHasta2012.Contains(l.TipoIva) ||
                                    fechaTipo > UltimoDiaTiposAntiguos)
                                    r.Error($"{que}el tipo de IVA {Pct(l.TipoIva)} no es ninguno de los que admite la AEAT " +
                                            $"(0, 2, 4, 5, 7,5, 10 y 21 %; o 7, 8, 16 y 18 % en operaciones de 2012 o antes), " +
                                            $"y {cuando}.");
                            }
                            else if (TiposIvaTemporales.TryGetValue(l.TipoIva, out var tramo))
                            {
                                // Both ends are inclusive. A rate used the day after Hasta, or the
                                // day before Desde, is rejected.
                                if (fechaTipo < tramo.Desde || fechaTipo > tramo.Hasta)
                                {
                                    r.Error($"{que}el tipo de IVA {Pct(l.TipoIva)} solo estuvo vigente entre el " +
                                            $"{tramo.Desde:dd/MM/yyyy} y el {tramo.Hasta:dd/MM/yyyy}, y {cuando}.");
                                }
                            }

                            // Example: base 100, rate 21, gives 21.00. A cuota of 21.02 passes
                            // (difference 0.02, not above Tolerancia), and 21.03 fails.
                            decimal cuotaCalculada = Redondear(l.Base * l.TipoIva / 100m);
                            // The absolute difference allows for rounding per item on the invoice,
                            // in either direction.
                            if (Math.Abs(cuotaCalculada - l.Cuota) > Tolerancia)
                                r.Error($"{que}la cuota de IVA ({Eur(l.Cuota)}) no corresponde a la base ({Eur(l.Base)}) al {Pct(l.TipoIva)}: " +
                                        $"debería ser {Eur(cuotaCalculada)}.");

                            // Base y cuota con signos distintos no tienen sentido fiscal.
                            if (l.Base != 0m && l.Cuota != 0m && Math.Sign(l.Base) != Math.Sign(l.Cuota))
                                r.Error($"{que}la base ({Eur(l.Base)}) y la cuota ({Eur(l.Cuota)}) tienen signos distintos.");
                        }
                        // Signs are only compared on S1 lines; a zero base or zero cuota skips
                        // that check.
                        break;

                    // Reverse charge: only the cuota must be zero. Rate and base are not checked
                    // here.
                    case CalificacionIva.S2:
                        // Any nonzero cuota, positive or negative, is an error.
                        if (l.Cuota != 0m) r.Error($"{que}con inversión del sujeto pasivo la factura no lleva cuota de IVA, y lleva {Eur(l.Cuota)}.");
                        break;

                    // N1 and N2 share the same rule.
                    case CalificacionIva.N1:
                    case CalificacionIva.N2:
                        // Only the cuota is checked. A surcharge on these lines is caught by the
                        // branch after the switch.
                        if (l.Cuota != 0m) r.Error($"{que}una operación no sujeta no lleva cuota de IVA, y lleva {Eur(l.Cuota)}.");
                        break;

                    // An exempt line needs a listed cause and zero cuota. Both errors can appear
                    // on the same line.
                    case CalificacionIva.Exenta:
                        // The cause is matched exactly against CausasExencion, so "e1" or " E1" is
                        // rejected as invalid.
                        if (string.IsNullOrWhiteSpace(l.CausaExencion) || !CausasExencion.Contains(l.CausaExencion))
                            r.Error($"{que}causa de exención no válida ({l.CausaExencion}).");
                        // Any nonzero cuota is an error, whatever the cause.
                        if (l.Cuota != 0m)
                            r.Error($"{que}una operación exenta no lleva cuota de IVA, y lleva {Eur(l.Cuota)}.");
                        // A blank regime key counts as "01", so E2 or E3 with no key is rejected
                        // the same way as with an explicit "01".
                        if ((string.IsNullOrWhiteSpace(l.ClaveRegimen) ? "01" : l.ClaveRegimen.Trim()) == "01" &&
                            (l.CausaExencion == CausasExencion_E2 || l.CausaExencion == CausasExencion_E3))
                        {
                            // Rejects the pair; the message points to key 02.
                            r.Error($"{que}la exención {l.CausaExencion} no se puede usar con la clave de " +
                                    $"régimen general (01): una exportación va con la clave de régimen 02.");
                        }
                        // Lines exempt with E2 or E5 are also used above to decide the
                        // foreign-recipient warning and the Spain contradiction.
                        break;
                }

                // Recargo de equivalencia: solo tiene sentido en operaciones sujetas y
                // no exentas (S1).
                if (l.Calificacion == CalificacionIva.S1 && l.TipoRecargo != 0m)
                {
                    // The same date as for the VAT rate, so the rate and the surcharge are judged
                    // on the same day.
                    var fechaIva = FechaOperacionVerifactu.FechaDeLosTipos(f);
                    // The rate checks are skipped only when an old VAT rate is used on or before
                    // UltimoDiaTiposAntiguos. The amount check below still runs in that case.
                    if (fechaIva > UltimoDiaTiposAntiguos ||
                        !TiposIvaHasta2012.Contains(l.TipoIva))
                    {
                        // The first failing condition in this chain reports, and the later ones
                        // are not tried.
                        if (!TiposRecargo.Contains(l.TipoRecargo))
                        {
                            // A surcharge rate not in the current list is always an error, even on
                            // corrective invoices.
                            r.Error($"{que}el tipo de recargo de equivalencia {Pct(l.TipoRecargo)} no es un tipo vigente.");
                        }
                        else if (l.TipoIva == 5m && l.TipoRecargo == 0.5m && fechaIva >= new DateTime(2023, 1, 1))
                        {
                            // With 5 % VAT, 0.5 % is rejected from the switch date coded in this
                            // condition onwards.
                            r.Error($"{que}al 5 % de IVA le correspondía un recargo del 0,5 % hasta el 31/12/2022, " +
                                    $"y desde 2023 del 0,62 %; la operación es del {fechaIva:dd/MM/yyyy}.");
                        }
                        else if (l.TipoIva == 5m && l.TipoRecargo == 0.62m && fechaIva <= new DateTime(2022, 12, 31))
                        {
                            // The reverse case: 0.62 % with 5 % VAT is rejected up to the day
                            // before that switch.
                            r.Error($"{que}el recargo del 0,62 % con el 5 % de IVA empezó el 1/1/2023 (antes era del 0,5 %); " +
                                    $"la operación es del {fechaIva:dd/MM/yyyy}.");
                        }
                        else if (!RecargoDeEquivalencia.Corresponde(l.TipoIva, l.TipoRecargo))
                        {
                            // En una rectificativa se avisa; en las demás es un error.
                            string cuentaArreglo = RecargoDeEquivalencia.ExplicacionDelDesajuste(l.TipoIva, l.TipoRecargo);
                            // When the pair does not match, the text comes from
                            // RecargoDeEquivalencia; a corrective invoice gets only a warning,
                            // with an extra sentence added.
                            if (f.EsRectificativa)
                                r.Aviso($"{que}{cuentaArreglo} Se admite porque es una rectificativa.");
                            else
                                r.Error($"{que}{cuentaArreglo}");
                        }
                    }

                    // El recargo se calcula sobre la misma base.
                    decimal recargoCalculado = Redondear(l.Base * l.TipoRecargo / 100m);
                    // Example: base 200 at 5.2 % gives 10.40; a CuotaRecargo of 10.43 fails.
                    if (Math.Abs(recargoCalculado - l.CuotaRecargo) > Tolerancia)
                        r.Error($"{que}el recargo de equivalencia ({Eur(l.CuotaRecargo)}) no corresponde a la base " +
                                $"({Eur(l.Base)}) al {Pct(l.TipoRecargo)}: debería ser {Eur(recargoCalculado)}.");
                }
                else if (l.CuotaRecargo != 0m)
                {
                    // Reached when the line is not S1 or has no surcharge rate but carries a
                    // surcharge amount. For non-S1 lines the message adds that surcharge only
                    // exists on taxed, non-exempt operations.
                    r.Error($"{que}lleva recargo de equivalencia ({Eur(l.CuotaRecargo)}) sin tipo de recargo" +
                            $"{(l.Calificacion == CalificacionIva.S1 ? "." : ", y el recargo solo existe en operaciones sujetas y no exentas.")}");
                }

                // ---------- la clave de operación ----------
                if (!string.IsNullOrWhiteSpace(l.ClaveRegimen) && !ClaveOperacionVerifactu.EsValida(l.ClaveRegimen))
                    r.Error($"{que}la clave de operación \"{l.ClaveRegimen}\" no existe en la lista oficial del IVA (L8A). " +
                            $"Se elige en Tablas → Empresas, pestaña VERI*FACTU.");

                // Called even when ClaveRegimen is blank. An empty string means the key may be
                // used; any other text is the reason it may not.
                string porQueNoClave = ClaveOperacionVerifactu.PorQueNoSePuedeUsar(l.ClaveRegimen);
                // This can add a second error for the same key, after the L8A list check above.
                if (porQueNoClave.Length > 0)
                    r.Error($"{que}{porQueNoClave} Cambia la clave de operación en Tablas → Empresas, pestaña VERI*FACTU, " +
                            $"o habla con el asesor.");

                // El registro de la AEAT solo admite dos decimales en importes y tipos.
                foreach (var (valor, campo) in new (decimal, string)[]
                    {
                        (l.Base, "la base"), (l.Cuota, "la cuota de IVA"),
                        (l.CuotaRecargo, "la cuota de recargo"),
                        (l.TipoIva, "el tipo de IVA"), (l.TipoRecargo, "el tipo de recargo"),
                    })
                {
                    // Example: 10.005 rounds to 10.01 and differs, so it fails; 10.50 equals its
                    // rounding and passes.
                    if (PasaDeDosDecimales(valor))
                        r.Error($"{que}{campo} ({valor.ToString(System.Globalization.CultureInfo.InvariantCulture)}) tiene más de dos decimales, y el registro de la AEAT solo admite dos.");
                }

                // Redundant with the S1 cuota check for taxed lines, but it also covers lines with
                // other qualifications.
                if (l.Base == 0m && l.Cuota != 0m)
                    r.Error($"{que}lleva cuota de IVA con base cero.");

                // Only a warning: negative bases are expected on corrective invoices.
                if (!f.EsRectificativa && l.Base < 0m)
                    r.Aviso($"{que}base negativa en una factura que no es rectificativa. Si es una devolución, lo correcto es una factura rectificativa.");
            }

            // El total de la factura se compara sin retención.
            decimal totalLineas = f.SumaBases + f.SumaCuotas + f.SumaRecargos;
            // Skipped when the breakdown is empty, which is already an error. Example: bases 100,
            // VAT 21, surcharge 5.20 give 126.20; an ImporteTotal of 126.23 fails.
            if (f.Desglose.Count > 0 && Math.Abs(totalLineas - f.ImporteTotal) > Tolerancia)
                r.Error($"El total de la factura sin retención ({Eur(f.ImporteTotal)}) no coincide con bases + IVA + recargo ({Eur(totalLineas)}).");

            // The same two-decimal rule as for the line amounts.
            if (PasaDeDosDecimales(f.ImporteTotal))
            {
                // The message uses the invariant culture, so the full value shows with a dot, such
                // as 126.205.
                r.Error($"El total de la factura ({f.ImporteTotal.ToString(System.Globalization.CultureInfo.InvariantCulture)}) tiene más de dos decimales, y el registro de la AEAT solo admite dos.");
            }
            // Up to 12 integer digits are accepted; 1,000,000,000,000 (13 digits) and above,
            // positive or negative, are rejected.
            if (Math.Abs(f.ImporteTotal) >= 1_000_000_000_000m)
                r.Error($"El total de la factura pasa de los doce dígitos que admite el registro de la AEAT.");

            // ---------- la rectificativa ----------
            if (f.EsRectificativa)
            {
                // A blank rectified number also skips the missing-date error below.
                if (string.IsNullOrWhiteSpace(f.FacturaRectificadaNumero))
                    r.Error("La rectificativa no indica qué factura rectifica.");
                // Compares dates only; a rectified invoice dated the same day is accepted.
                if (f.FacturaRectificadaFecha != null && f.FacturaRectificadaFecha.Value.Date > f.FechaExpedicion.Date)
                    r.Error($"La factura rectificada ({f.FacturaRectificadaFecha:dd/MM/yyyy}) es posterior a la rectificativa ({f.FechaExpedicion:dd/MM/yyyy}).");
                // The date is required only once a number is present, so a missing number gives
                // only the first error.
                if (f.FacturaRectificadaFecha == null && !string.IsNullOrWhiteSpace(f.FacturaRectificadaNumero))
                    r.Error($"La rectificativa no dice la fecha de la factura que rectifica ({f.FacturaRectificadaNumero}), y el registro de la AEAT la necesita.");
            }

            // ---------- la fecha de la operación ----------
            if (f.FechaOperacion is DateTime fo)
            {
                // La fecha de la operación no puede ser posterior a la de la factura
                // (la sustitutiva se comprueba más abajo), ni a hoy, ni de hace más
                // de veinte años.
                if (!f.EsSustitutiva && fo.Date > f.FechaExpedicion.Date)
                    r.Error($"La fecha de la operación ({fo:dd/MM/yyyy}) es posterior a la de la factura ({f.FechaExpedicion:dd/MM/yyyy}).");
                // Applies to substitute invoices too; only the comparison with the invoice date is
                // left for the F3 block.
                if (fo.Date > hoy.Date)
                    r.Error($"La fecha de la operación ({fo:dd/MM/yyyy}) es posterior a hoy.");
                // Today's date minus twenty years is still accepted; one day earlier is rejected.
                if (fo.Date < hoy.Date.AddYears(-20))
                    r.Error($"La fecha de la operación ({fo:dd/MM/yyyy}) es de hace más de veinte años, y la AEAT no la admite.");
            }

            // ---------- la factura sustitutiva (F3) ----------
            if (f.EsSustitutiva)
            {
                // A substitute invoice needs between 1 and 1000 replaced invoices.
                if (f.FacturasSustituidas.Count == 0)
                    r.Error("Una factura sustitutiva (F3) tiene que decir a qué facturas simplificadas sustituye, y esta no dice ninguna.");
                // 1000 passes, 1001 fails.
                if (f.FacturasSustituidas.Count > 1000)
                    r.Error($"Una factura sustitutiva admite hasta {1000} " +
                            $"facturas sustituidas y esta lleva {f.FacturasSustituidas.Count}.");

                // Trimmed and case-insensitive, so "a-1" and " A-1 " count as the same invoice.
                var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Each replaced invoice is checked; errors for one do not stop the next.
                foreach (var s in f.FacturasSustituidas)
                {
                    // A blank number is reported but not added to the set, so several blank ones
                    // are not reported as duplicates.
                    if (string.IsNullOrWhiteSpace(s.NumSerieFactura))
                        r.Error("Una de las facturas sustituidas no tiene número.");
                    else if (!vistas.Add(s.NumSerieFactura.Trim()))
                        r.Error($"La factura sustituida {s.NumSerieFactura} está repetida: se estaría declarando la misma venta dos veces.");

                    // The same day as the substitute invoice is accepted.
                    if (s.FechaExpedicion.Date > f.FechaExpedicion.Date)
                        r.Error($"La factura sustituida {s.NumSerieFactura} es del {s.FechaExpedicion:dd/MM/yyyy}, " +
                                $"posterior a la sustitutiva ({f.FechaExpedicion:dd/MM/yyyy}).");
                    // Solo se admiten facturas expedidas dentro del plazo anterior a la sustitutiva.
                    if (!FacturaSustitutiva.DentroDePlazo(s.FechaExpedicion, f.FechaExpedicion))
                        r.Error($"La factura sustituida {s.NumSerieFactura} es del {s.FechaExpedicion:dd/MM/yyyy} " +
                                $"y han pasado más de {4} años.");
                }

                // For substitute invoices the operation date is required, and it must not be after
                // the invoice date. This replaces the comparison skipped for them above.
                if (f.FechaOperacion is null)
                    r.Error("Una factura sustitutiva tiene que llevar la fecha de la operación (el día de la venta), y esta no la lleva.");
                else if (f.FechaOperacion.Value.Date > f.FechaExpedicion.Date)
                    r.Error($"La fecha de la operación ({f.FechaOperacion.Value:dd/MM/yyyy}) es posterior a la " +
                            $"de la factura ({f.FechaExpedicion:dd/MM/yyyy}).");

                // A foreign recipient is exempt from this rule even without a NIF.
                if (string.IsNullOrWhiteSpace(f.NifDestinatario) && !f.DestinatarioExtranjero)
                    r.Error("Una factura sustitutiva se emite a nombre de un cliente concreto, con su NIF: " +
                            "es justo lo que el ticket no tenía. Sin NIF no hay nada que sustituir.");
            }
            else if (f.FacturasSustituidas.Count > 0)
            {
                // Replaced invoices are only allowed when EsSustitutiva is set.
                r.Error($"Esta factura es de tipo {f.TipoFactura} y lleva facturas sustituidas, que solo " +
                        $"admite una {"F3"}.");
            }

            // Holds every error and warning found; the caller decides what to do with them.
            return r;
        }

        /// <summary>
        /// Midpoints round away from zero: 0.125 gives 0.13 and -0.125 gives -0.13.
        /// </summary>
        private static decimal Redondear(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

        // El valor se compara con el redondeado a dos decimales.
        private static bool PasaDeDosDecimales(decimal v) => v != Math.Round(v, 2, MidpointRounding.AwayFromZero);

        // Literales de las causas de exención que se comparan en el código.
        private const string CausasExencion_E2 = "E2";
        /// <summary>
        /// E3 is only used in the regime-key rule for exempt lines.
        /// </summary>
        private const string CausasExencion_E3 = "E3";
        /// <summary>
        /// E5 and E2 drive the foreign-recipient warning and the Spain contradiction check.
        /// </summary>
        private const string CausasExencion_E5 = "E5";
    }
}
