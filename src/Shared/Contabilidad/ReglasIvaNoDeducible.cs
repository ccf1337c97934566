using System.Globalization;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// La regla pura de la marca "IVA no deducible". Tiene dos caras y las dos son el mismo
/// movimiento pensado al revés.
///
/// Dejar de deducir es quitar del asiento las líneas de IVA soportado (472) y sumar su importe
/// a las líneas de gasto o inmovilizado, de modo que el asiento siga cuadrando. La marca recuerda
/// cuánto había en cada cuenta de IVA, para que deducirlo después sea devolver exactamente eso.
///
/// Deducirlo es al contrario: se resta de las líneas de gasto lo que dice la marca y se vuelven a
/// poner las líneas del 472. Si una línea de gasto quedaría en negativo, el asiento se ha tocado
/// a mano y no se deduce.
/// </summary>
public static class ReglasIvaNoDeducible
{
    /// <summary>La cuenta de IVA soportado, cualquiera que sea su sujeto.</summary>
    public const string RaizIvaSoportado = "472";

    /// <summary>
    /// El largo máximo de la marca.
    /// </summary>
    public const int LargoDeLaMarca = 100;

    /// <summary>
    /// Gasto (6…) o inmovilizado (2…) con saldo deudor: el sitio al que se suma el IVA.
    /// </summary>
    public static bool EsDeGastoOBien(ApunteCalculado l)
    {
        // Only the first digit of the trimmed account code is checked, so any 6… or 2… account
        // qualifies.
        var raiz = (l.Cuenta ?? "").Trim();
        // A line only qualifies if its net debit is positive; credit or zero lines never receive
        // VAT.
        var neto = l.Debe - l.Haber;
        return (raiz.StartsWith("6", StringComparison.Ordinal)
                || raiz.StartsWith("2", StringComparison.Ordinal))
               && neto > 0m;
    }

    /// <summary>
    /// Si la línea es de IVA soportado (472) con saldo deudor.
    /// </summary>
    private static bool EsDel472(ApunteCalculado l)
    {
        var raiz = (l.Cuenta ?? "").Trim();
        var neto = l.Debe - l.Haber;
        return raiz.StartsWith(RaizIvaSoportado, StringComparison.Ordinal) && neto > 0m;
    }

    /// <summary>
    /// Las líneas como quedan tras quitarle el IVA al asiento, que es como se va a grabar, y la
    /// marca que las recuerda. <c>Motivo</c> dice por qué no se puede (vacío si se puede).
    ///
    /// El IVA se reparte entre las cuentas de gasto o inmovilizado en proporción a lo que cargue
    /// cada una; la diferencia de redondeo se la lleva la que más carga. Si no carga nada
    /// ninguna, se esquiva la división entre cero cargando todo a la primera.
    /// </summary>
    public static (IReadOnlyList<ApunteCalculado> Lineas, string Marca, string Motivo) SinDeducir(
        IEnumerable<ApunteCalculado> lineas)
    {
        // Null lines are dropped, and every returned line is a fresh object, so the caller's lines
        // are never modified.
        var todas = (lineas ?? []).Where(l => l is not null).ToList();
        var iva = todas.Where(EsDel472).ToList();
        var ivaTotal = iva.Sum(l => l.Debe - l.Haber);
        // Failures return an empty line list, and the reason is always non-empty.
        if (iva.Count == 0 || ivaTotal <= 0m)
        {
            return ([], "", "el asiento no lleva IVA soportado (472) que dejar de deducir");
        }
        var base_ = todas.Where(EsDeGastoOBien).ToList();
        if (base_.Count == 0)
        {
            return ([], "", "el asiento no tiene ninguna línea de gasto (6…) ni de inmovilizado (2…) a la que sumar el IVA");
        }
        // The shares come back in the same order as base_, and the loop below consumes them in
        // that order through i.
        var pesos = Repartir(ivaTotal, base_.Select(l => l.Debe - l.Haber).ToList());
        var nuevo = new List<ApunteCalculado>();
        var i = 0;
        foreach (var l in todas)
        {
            if (EsDel472(l)) continue; // se quita sin más, y su importe va a las líneas de gasto
            // Lines are matched by reference, so a line object appearing twice would consume two
            // shares.
            if (base_.Contains(l))
            {
                nuevo.Add(new ApunteCalculado
                {
                    Cuenta = l.Cuenta, Descripcion = l.Descripcion,
                    Debe = l.Debe + pesos[i++], Haber = l.Haber
                });
            }
            else nuevo.Add(Copia(l));
        }
        // The rebuilt entry must still balance before it is accepted.
        if (!ReglasAmortizacion.Cuadra(nuevo, out _, out _))
            return ([], "", ReglasAmortizacion.ExplicarDescuadre(nuevo));
        // One pair is stored for each distinct trimmed VAT account, with its net amounts summed,
        // so restoring gives back the same totals per account.
        var marca = LaMarca(iva
            .GroupBy(l => (l.Cuenta ?? "").Trim())
            .Select(g => (Cuenta: g.Key, Importe: g.Sum(x => x.Debe - x.Haber))));
        // The mark has a stored length limit, so too many VAT accounts are refused rather than cut
        // short.
        if (marca.Length > LargoDeLaMarca)
        {
            return ([], "",
                "el asiento lleva demasiadas cuentas de IVA distintas para recordarlas");
        }
        return (nuevo, marca, "");
    }

    /// <summary>
    /// Las líneas como quedan tras deducirlo, a partir de la marca. El IVA vuelve al 472 en el
    /// debe y se resta de las líneas de gasto o inmovilizado; si alguna quedaría en negativo,
    /// el asiento ya no es el que se grabó y no se toca.
    /// </summary>
    public static (IReadOnlyList<ApunteCalculado> Lineas, string Motivo) Deduciendo(
        IEnumerable<ApunteCalculado> lineas, string marca)
    {
        var todas = (lineas ?? []).Where(l => l is not null).ToList();
        var movidas = LeerLaMarca(marca);
        var ivaTotal = movidas.Sum(m => m.Importe);
        // An empty or unreadable mark gives a total of zero and is read as VAT that is already
        // deducted.
        if (movidas.Count == 0 || ivaTotal <= 0m)
        {
            return ([], "esta factura ya deduce su IVA");
        }
        if (todas.Any(EsDel472))
        {
            // Ya lleva 472: sumarle el de la marca lo duplicaría.
            return ([], "el asiento ya lleva IVA soportado (472)");
        }
        var base_ = todas.Where(EsDeGastoOBien).ToList();
        if (base_.Count == 0)
        {
            return ([], "el asiento no tiene ninguna línea de gasto ni de inmovilizado de la que quitar el IVA");
        }
        var pesos = Repartir(ivaTotal, base_.Select(l => l.Debe - l.Haber).ToList());
        var nuevo = new List<ApunteCalculado>();
        var i = 0;
        var recolocado = false;
        var titularPorDefecto = base_[0].Descripcion;
        foreach (var l in todas)
        {
            if (base_.Contains(l))
            {
                // This removes exactly the share that the same split gave before, provided the
                // expense lines and their amounts have not changed since.
                var debe = l.Debe - pesos[i++];
                if (debe - l.Haber < 0m)
                {
                    return ([], "una línea de gasto quedaría en negativo: el asiento se ha tocado a mano");
                }
                nuevo.Add(new ApunteCalculado
                {
                    Cuenta = l.Cuenta, Descripcion = l.Descripcion,
                    Debe = debe, Haber = l.Haber
                });
            }
            else
            {
                // Las líneas del 472 se ponen justo detrás de la última línea de gasto; si no
                // queda ninguna otra línea detrás, van al final.
                if (!recolocado && i == base_.Count)
                {
                    foreach (var (cuenta, importe) in movidas)
                        nuevo.Add(new ApunteCalculado { Cuenta = cuenta, Descripcion = titularPorDefecto, Debe = importe });
                    recolocado = true;
                }
                nuevo.Add(Copia(l));
            }
        }
        // If no line follows the last expense line, the VAT lines are appended at the end.
        if (!recolocado)
        {
            foreach (var (cuenta, importe) in movidas)
                nuevo.Add(new ApunteCalculado { Cuenta = cuenta, Descripcion = titularPorDefecto, Debe = importe });
        }
        if (!ReglasAmortizacion.Cuadra(nuevo, out _, out _))
            return ([], ReglasAmortizacion.ExplicarDescuadre(nuevo));
        return (nuevo, "");
    }

    /// <summary>Si el asiento recuerda IVA sin deducir.</summary>
    public static bool NoDeduce(string marca) => LeerLaMarca(marca).Sum(m => m.Importe) > 0m;

    /// <summary>Cuánto se apartó, para decirlo en la pantalla y en el botón.</summary>
    public static decimal ElIvaNoDeducido(string marca) => LeerLaMarca(marca).Sum(m => m.Importe);

    /// <summary>
    /// La marca: "cuenta=importe" separadas por ";", un par por cada cuenta de IVA soportado
    /// que se quitó del asiento.
    /// </summary>
    public static string LaMarca(IEnumerable<(string Cuenta, decimal Importe)> movidas)
        => string.Join(";", (movidas ?? [])
            .Where(m => (m.Cuenta ?? "").Trim().Length > 0 && m.Importe != 0m)
            .Select(m => m.Cuenta.Trim() + "=" + Math.Round(m.Importe, 2, MidpointRounding.AwayFromZero)
                .ToString("0.00", CultureInfo.InvariantCulture)));

    /// <summary>La marca leída. Invariante: el separador decimal no depende del idioma del equipo.</summary>
    public static List<(string Cuenta, decimal Importe)> LeerLaMarca(string marca)
    {
        var salida = new List<(string, decimal)>();
        // Empty and padded segments are skipped, so a trailing ";" is harmless.
        foreach (var pareja in (marca ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The split is limited to two parts, so only the first "=" separates the account from
            // the amount.
            var partes = pareja.Split('=', 2);
            if (partes.Length == 2 && partes[0].Trim().Length > 0
                && decimal.TryParse(partes[1].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var importe)
                && importe != 0m)
            {
                salida.Add((partes[0].Trim(), importe));
            }
        }
        return salida;
    }

    /// <summary>
    /// El IVA, repartido en céntimos en proporción a unos pesos. La suma se cuadra al céntimo
    /// llevándose la diferencia, si la hay, el de mayor peso (los empates al primero). Si los
    /// pesos suman cero, todo va al primero.
    /// </summary>
    public static List<decimal> Repartir(decimal total, IReadOnlyList<decimal> pesos)
    {
        var reparto = new List<decimal>();
        var suma = pesos.Sum();
        // With no weights, the result is an empty list, even though the sum was already taken.
        if (pesos.Count == 0) return reparto;
        if (suma == 0m)
        {
            // With weights that sum to zero, the whole total goes to index 0, which avoids
            // dividing by zero.
            reparto.AddRange(pesos.Select((_, i) => i == 0 ? total : 0m));
            return reparto;
        }
        foreach (var p in pesos)
            reparto.Add(Math.Round(total * p / suma, 2, MidpointRounding.AwayFromZero));
        var descuadre = total - reparto.Sum();
        if (descuadre != 0m)
        {
            var donde = 0;
            for (var i = 1; i < pesos.Count; i++)
                if (pesos[i] > pesos[donde]) donde = i;
            // The 0.01 left over goes to the first largest weight, so the example gives 3.34,
            // 3.33, 3.33.
            reparto[donde] += descuadre;
        }
        return reparto;
    }

    /// <summary>
    /// Copies are made so the output never shares instances with the input.
    /// </summary>
    private static ApunteCalculado Copia(ApunteCalculado l) => new()
    {
        Cuenta = l.Cuenta, Descripcion = l.Descripcion, Debe = l.Debe, Haber = l.Haber
    };
}
