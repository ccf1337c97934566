/*
 * Builds the simplified balance-sheet and profit-and-loss report templates as lists of
 * LineaBalance rows, one list per title. Each template is a fixed list of Renglon rows whose
 * formulas are signed account prefixes (built by Cuentas) or signed references to other row codes
 * (built by Suma). Construir picks the row list for a title, and ConstruirLineas checks it for
 * duplicate codes. It then derives a calculation order from the references between rows by a
 * depth-first walk, and emits two header rows followed by the template rows, numbered for printing
 * in their listed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolvaDor.Modules.Contabilidad.Models;

namespace SolvaDor.Modules.Contabilidad.Services;

/// <summary>
/// Plantillas de balance del PGC simplificado recreadas desde las cuentas.
/// </summary>
public static class PlantillasBalancePgc
{
    /// <summary>
    /// Holds the same three strings as the constants below; Construir only accepts one of those
    /// exact strings, since a switch on string constants compares case-sensitively.
    /// </summary>
    public static IReadOnlyList<string> Titulos { get; } = new[]
    {
        "BALANCE DE PYMES (PGC 2007) - ACTIVO",
        "BALANCE DE PYMES (PGC 2007) - PATRIMONIO NETO Y PASIVO",
        "CUENTA DE PERDIDAS Y GANANCIAS DE PYMES (PGC 2007)",
    };

    public const string TituloActivo = "BALANCE DE PYMES (PGC 2007) - ACTIVO";
    public const string TituloPasivo = "BALANCE DE PYMES (PGC 2007) - PATRIMONIO NETO Y PASIVO";
    public const string TituloPyG = "CUENTA DE PERDIDAS Y GANANCIAS DE PYMES (PGC 2007)";

    /// <summary>
    /// Turns a comma-separated list into one formula string by stripping parentheses and asterisks
    /// and prefixing every entry with the same sign. For example, ('+', "20, (280), (290)") gives
    /// "+20+280+290" and ('-', "(6300)*, 6301*") gives "-6300-6301". Parentheses therefore do not
    /// change the sign, and suffix letters such as the D in "5523D" are kept. Entries that are
    /// empty after trimming or stripping are dropped.
    /// </summary>
    internal static string Cuentas(char signo, string listaDelModelo) =>
        string.Concat(listaDelModelo.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(c => c.Replace("(", "").Replace(")", "").Replace("*", "").Trim())
            .Where(c => c.Length > 0)
            .Select(c => $"{signo}{c}"));

    /// <summary>
    /// References other rows by code, always with a plus sign, e.g. ("A", "B") gives "+A+B".
    /// </summary>
    private static string Suma(params string[] codigos) => string.Concat(codigos.Select(c => $"+{c}"));

    /// <summary>
    /// Every row code here must be unique within this list, and every Suma reference must name a
    /// row of this same list, because ConstruirLineas resolves references per template.
    /// </summary>
    private static List<Renglon> RenglonesActivo() => new()
    {
        new("A", "A) ACTIVO NO CORRIENTE", 0, Suma("AI", "AII", "AIII", "AIV", "AV", "AVI")),
        new("AI", "I. Inmovilizado intangible", 1, Cuentas('+', "20, (280), (290)")),
        new("AII", "II. Inmovilizado material", 1, Cuentas('+', "21, (281), (291), 23")),
        new("AIII", "III. Inversiones inmobiliarias", 1, Cuentas('+', "22, (282), (292)")),
        new("AIV", "IV. Inversiones en empresas del grupo y asociadas a largo plazo", 1, Cuentas('+', "2403, 2404, 2413, 2414, 2423, 2424, (2493), (2494), (2933), (2934), (2943), (2944), (2953), (2954)")),
        new("AV", "V. Inversiones financieras a largo plazo", 1, Cuentas('+', "2405, 2415, 2425, (2495), 250, 251, 252, 253, 254, 255, 258, (259), 26, (2935), (2945), (2955), (296), (297), (298)")),
        new("AVI", "VI. Activos por impuesto diferido", 1, Cuentas('+', "474")),

        new("B", "B) ACTIVO CORRIENTE", 0, Suma("BI", "BII", "BIII", "BIV", "BV", "BVI")),
        new("BI", "I. Existencias", 1, Cuentas('+', "30, 31, 32, 33, 34, 35, 36, (39), 407")),
        new("BII", "II. Deudores comerciales y otras cuentas a cobrar", 1, Suma("BII1", "BII2", "BII3")),
        new("BII1", "1. Clientes por ventas y prestaciones de servicios", 2, Cuentas('+', "430, 431, 432, 433, 434, 435, 436, (437), (490), (493)")),
        new("BII2", "2. Accionistas (socios) por desembolsos exigidos", 2, Cuentas('+', "5580")),
        new("BII3", "3. Otros deudores", 2, Cuentas('+', "44, 460, 470, 471, 472, 544") + Cuentas('+', "473")),
        new("BIII", "III. Inversiones en empresas del grupo y asociadas a corto plazo", 1, Cuentas('+', "5303, 5304, 5313, 5314, 5323, 5324, 5333, 5334, 5343, 5344, 5353, 5354, (5393), (5394), 5523D, 5524D, (5933), (5934), (5943), (5944), (5953), (5954)")),
        new("BIV", "IV. Inversiones financieras a corto plazo", 1, Cuentas('+', "5305, 5315, 5325, 5335, 5345, 5355, (5395), 540, 541, 542, 543, 545, 546, 547, 548, (549), 551D, 5525D, 5590, 565, 566, (5935), (5945), (5955), (596), (597), (598)")),
        new("BV", "V. Periodificaciones a corto plazo", 1, Cuentas('+', "480, 567")),
        new("BVI", "VI. Efectivo y otros activos líquidos equivalentes", 1, Cuentas('+', "57")),

        new("TA", "TOTAL ACTIVO (A + B)", 0, Suma("A", "B")),
    };

    /// <summary>
    /// Account entries here are all built with a minus sign, the opposite of the asset template.
    /// Row codes such as A and B repeat codes of the asset template, which is allowed because each
    /// template is checked on its own.
    /// </summary>
    private static List<Renglon> RenglonesPasivo() => new()
    {
        new("A", "A) PATRIMONIO NETO", 0, Suma("A1", "A2")),
        new("A1", "A-1) Fondos propios", 1, Suma("A1I", "A1II", "A1III", "A1IV", "A1V", "A1VI", "A1VII", "A1VIII")),
        new("A1I", "I. Capital", 2, Suma("A1I1", "A1I2")),
        new("A1I1", "1. Capital escriturado", 3, Cuentas('-', "100, 101, 102") + Cuentas('-', "550")),
        new("A1I2", "2. (Capital no exigido)", 3, Cuentas('-', "(1030), (1040)")),
        new("A1II", "II. Prima de emisión", 2, Cuentas('-', "110")),
        new("A1III", "III. Reservas", 2, Cuentas('-', "112, 113, 114, 119")),
        new("A1IV", "IV. (Acciones y participaciones en patrimonio propias)", 2, Cuentas('-', "(108), (109)")),
        new("A1V", "V. Resultados de ejercicios anteriores", 2, Cuentas('-', "120, (121)")),
        new("A1VI", "VI. Otras aportaciones de socios", 2, Cuentas('-', "118")),
        new("A1VII", "VII. Resultado del ejercicio", 2, Cuentas('-', "129") + Cuentas('-', "6, 7")),
        new("A1VIII", "VIII. (Dividendo a cuenta)", 2, Cuentas('-', "(557)")),
        new("A2", "A-2) Subvenciones, donaciones y legados recibidos", 1, Cuentas('-', "130, 131, 132")),

        new("B", "B) PASIVO NO CORRIENTE", 0, Suma("BI", "BII", "BIII", "BIV", "BV")),
        new("BI", "I. Provisiones a largo plazo", 1, Cuentas('-', "14")),
        new("BII", "II. Deudas a largo plazo", 1, Suma("BII1", "BII2", "BII3")),
        new("BII1", "1. Deudas con entidades de crédito", 2, Cuentas('-', "1605, 170")),
        new("BII2", "2. Acreedores por arrendamiento financiero", 2, Cuentas('-', "1625, 174")),
        new("BII3", "3. Otras deudas a largo plazo", 2, Cuentas('-', "1615, 1635, 171, 172, 173, 175, 176, 177, 179, 180, 185")),
        new("BIII", "III. Deudas con empresas del grupo y asociadas a largo plazo", 1, Cuentas('-', "1603, 1604, 1613, 1614, 1623, 1624, 1633, 1634")),
        new("BIV", "IV. Pasivos por impuesto diferido", 1, Cuentas('-', "479")),
        new("BV", "V. Periodificaciones a largo plazo", 1, Cuentas('-', "181")),

        new("C", "C) PASIVO CORRIENTE", 0, Suma("CI", "CII", "CIII", "CIV", "CV")),
        new("CI", "I. Provisiones a corto plazo", 1, Cuentas('-', "499, 529")),
        new("CII", "II. Deudas a corto plazo", 1, Suma("CII1", "CII2", "CII3")),
        new("CII1", "1. Deudas con entidades de crédito", 2, Cuentas('-', "5105, 520, 527")),
        new("CII2", "2. Acreedores por arrendamiento financiero", 2, Cuentas('-', "5125, 524")),
        new("CII3", "3. Otras deudas a corto plazo", 2, Cuentas('-', "(1034), (1044), (190), (192), 194, 500, 505, 506, 509, 5115, 5135, 5145, 521, 522, 523, 525, 526, 528, 551H, 5525H, 555, 5565, 5566, 5595, 560, 561")),
        new("CIII", "III. Deudas con empresas del grupo y asociadas a corto plazo", 1, Cuentas('-', "5103, 5104, 5113, 5114, 5123, 5124, 5133, 5134, 5143, 5144, 5523H, 5524H, 5563, 5564")),
        new("CIV", "IV. Acreedores comerciales y otras cuentas a pagar", 1, Suma("CIV1", "CIV2")),
        new("CIV1", "1. Proveedores", 2, Cuentas('-', "400, 401, 403, 404, 405, (406)")),
        new("CIV2", "2. Otros acreedores", 2, Cuentas('-', "41, 438, 465, 475, 476, 477")),
        new("CV", "V. Periodificaciones a corto plazo", 1, Cuentas('-', "485, 568")),

        new("TP", "TOTAL PATRIMONIO NETO Y PASIVO (A + B + C)", 0, Suma("A", "B", "C")),
    };

    /// <summary>
    /// Subtotal rows RA, RB, RC and RD refer to earlier rows and to each other. RD depends on RC,
    /// which depends on RA and RB, so the calculation order must put them after all numbered rows
    /// they sum.
    /// </summary>
    private static List<Renglon> RenglonesPyG() => new()
    {
        new("P01", "1. Importe neto de la cifra de negocios", 0, Cuentas('-', "700, 701, 702, 703, 704, 705, (706), (708), (709)")),
        new("P02", "2. Variación de existencias de productos terminados y en curso de fabricación", 0, Cuentas('-', "(6930), 71*, 7930")),
        new("P03", "3. Trabajos realizados por la empresa para su activo", 0, Cuentas('-', "73")),
        new("P04", "4. Aprovisionamientos", 0, Cuentas('-', "(600), (601), (602), 606, (607), 608, 609, 61*, (6931), (6932), (6933), 7931, 7932, 7933")),
        new("P05", "5. Otros ingresos de explotación", 0, Cuentas('-', "740, 747, 75")),
        new("P06", "6. Gastos de personal", 0, Cuentas('-', "(64)")),
        new("P07", "7. Otros gastos de explotación", 0, Cuentas('-', "(62), (631), (634), 636, 639, (65), (694), (695), 794, 7954")),
        new("P08", "8. Amortización del inmovilizado", 0, Cuentas('-', "(68)")),
        new("P09", "9. Imputación de subvenciones de inmovilizado no financiero y otras", 0, Cuentas('-', "746")),
        new("P10", "10. Excesos de provisiones", 0, Cuentas('-', "7951, 7952, 7955")),
        new("P11", "11. Deterioro y resultado por enajenaciones del inmovilizado", 0, Cuentas('-', "(670), (671), (672), (690), (691), (692), 770, 771, 772, 790, 791, 792")),
        new("P12", "12. Otros resultados", 0, Cuentas('-', "(678), 778")),
        new("RA", "A) RESULTADO DE EXPLOTACIÓN (1+2+3+4+5+6+7+8+9+10+11+12)", 0, Suma("P01", "P02", "P03", "P04", "P05", "P06", "P07", "P08", "P09", "P10", "P11", "P12")),

        new("P13", "13. Ingresos financieros", 0, Cuentas('-', "760, 761, 762, 769")),
        new("P14", "14. Gastos financieros", 0, Cuentas('-', "(660), (661), (662), (664), (665), (669)")),
        new("P15", "15. Variación de valor razonable en instrumentos financieros", 0, Cuentas('-', "(663), 763")),
        new("P16", "16. Diferencias de cambio", 0, Cuentas('-', "(668), 768")),
        new("P17", "17. Deterioro y resultado por enajenaciones de instrumentos financieros", 0, Cuentas('-', "(666), (667), (673), (675), (696), (697), (698), (699), 766, 773, 775, 796, 797, 798, 799")),
        new("RB", "B) RESULTADO FINANCIERO (13+14+15+16+17)", 0, Suma("P13", "P14", "P15", "P16", "P17")),

        new("RC", "C) RESULTADO ANTES DE IMPUESTOS (A + B)", 0, Suma("RA", "RB")),
        new("P18", "18. Impuestos sobre beneficios", 0, Cuentas('-', "(6300)*, 6301*, (633), 638")),
        new("RD", "D) RESULTADO DEL EJERCICIO (C + 18)", 0, Suma("RC", "P18")),
    };

    /// <summary>
    /// Sangria is the indentation level copied to NumSangria, and Formula is copied verbatim to
    /// Operaciones.
    /// </summary>
    private sealed record Renglon(string Cod, string Texto, int Sangria, string Formula);

    /// <summary>Construye la plantilla entera, con el orden de cálculo resuelto según las dependencias entre líneas.</summary>
    public static List<LineaBalance> Construir(string titulo, int codBalance)
    {
        (List<Renglon> renglones, string cabecera, bool debeHaber) = titulo switch
        {
            TituloActivo => (RenglonesActivo(), "ACTIVO", true),
            TituloPasivo => (RenglonesPasivo(), "PATRIMONIO NETO Y PASIVO", false),
            TituloPyG => (RenglonesPyG(), "CUENTA DE PERDIDAS Y GANANCIAS", false),
            _ => throw new ArgumentException($"Plantilla desconocida: {titulo}", nameof(titulo)),
        };
        // Only the asset template gets DebeHaber true; the other two pass false for every row,
        // header rows included.
        return ConstruirLineas(codBalance, titulo, cabecera, debeHaber, renglones);
    }

    private static List<LineaBalance> ConstruirLineas(int codBalance, string titulo, string cabecera, bool debeHaber, List<Renglon> renglones)
    {
        // Compares codes case-insensitively, so "a1" and "A1" count as duplicates. A shorter set
        // than the list means a code appears twice.
        HashSet<string> codigos = new(renglones.Select(r => r.Cod), StringComparer.OrdinalIgnoreCase);
        if (codigos.Count != renglones.Count)
            throw new InvalidOperationException($"Código de línea repetido en la plantilla {titulo}");

        // The regex captures each token after a + or - sign. Only tokens that are row codes are
        // kept as dependencies, so account numbers like "280" or "5523D" are ignored. For
        // "+AI+AII" the greedy match yields AI and then AII.
        Dictionary<string, List<string>> dependencias = renglones.ToDictionary(
            r => r.Cod, r => Regex.Matches(r.Formula, @"[+-]([A-Za-z0-9#]+)")
                .Select(m => m.Groups[1].Value).Where(codigos.Contains).ToList(),
            StringComparer.OrdinalIgnoreCase);

        // Maps each row code to its position in the calculation order, assigned in post-order, so
        // a row is always numbered after every row it references.
        Dictionary<string, int> ordenCalculo = new(StringComparer.OrdinalIgnoreCase);
        // Starts at 1 because the two header rows use OrdenCalculo 0.
        int siguiente = 1;
        void Visitar(string cod, HashSet<string> enCurso)
        {
            // A row already numbered was fully resolved through another path, so shared subtotals
            // are numbered once.
            if (ordenCalculo.ContainsKey(cod)) return;
            // enCurso holds the rows on the current recursion path; meeting one again means a
            // reference loop such as A referring to B and B referring back to A.
            if (!enCurso.Add(cod)) throw new InvalidOperationException($"Referencia circular en la plantilla {titulo}: {cod}");
            foreach (string dep in dependencias[cod]) Visitar(dep, enCurso);
            enCurso.Remove(cod);
            // Numbered only after all dependencies return. In the asset template, visiting A
            // numbers AI through AVI as 1 to 6 and A as 7.
            ordenCalculo[cod] = siguiente++;
        }
        // Walks rows in template order, with a fresh path set per root, so rows without dependents
        // are still numbered once.
        foreach (Renglon r in renglones) Visitar(r.Cod, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        // siguiente - 1 equals the number of template rows, because each row is numbered exactly
        // once; the two header rows are not counted.
        if (siguiente - 1 > 99)
            throw new InvalidOperationException($"La plantilla {titulo} pasa de 99 líneas, el máximo que imprime BalancesOficiales.txt.");

        // Both header rows have empty Operaciones and OrdenCalculo 0. TIT carries the full title
        // with print key 0, and NP carries the short heading with print key 1.
        List<LineaBalance> lineas = new()
        {
            new() { CodBalance = codBalance, CodLinea = "TIT", ClaveImpresion = 0, OrdenCalculo = 0,
                    Descripcion = titulo, NumSangria = 0, Operaciones = "", DebeHaber = debeHaber },
            new() { CodBalance = codBalance, CodLinea = "NP", ClaveImpresion = 1, OrdenCalculo = 0,
                    Descripcion = cabecera, NumSangria = 0, Operaciones = "", DebeHaber = debeHaber },
        };
        // Template rows print from key 10 in steps of 10 (10, 20, 30...), in listed order rather
        // than calculation order, leaving gaps between keys.
        int clave = 10;
        foreach (Renglon r in renglones)
        {
            // ClaveImpresion fixes where the row prints, while OrdenCalculo fixes when its formula
            // is evaluated relative to the others.
            lineas.Add(new LineaBalance
            {
                CodBalance = codBalance, CodLinea = r.Cod, ClaveImpresion = clave,
                OrdenCalculo = ordenCalculo[r.Cod], Descripcion = r.Texto, NumSangria = r.Sangria,
                Operaciones = r.Formula, DebeHaber = debeHaber,
            });
            clave += 10;
        }
        // The returned list holds two header rows plus one row per Renglon, in print order.
        return lineas;
    }
}
