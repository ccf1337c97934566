using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Contabilidad;

// Un bien es del proveedor del que se compra: su propia subcuenta 523.
// El asiento de la compra lleva el bien (21…) al debe y esa 523 al haber.
public sealed class CompraDeInmovilizado
{
    public string CuentaDelBien { get; init; } = "";
    public string CuentaDelProveedor { get; init; } = "";
    public string CodProveedor { get; init; } = "";
    public string NombreProveedor { get; init; } = "";
    public string NumFactura { get; init; } = "";
    public decimal Importe { get; init; }

    // Cuándo se hizo la compra. Si viene vacía, el asiento no se pasa.
    public DateTime? FechaCompra { get; init; }

    public string Descripcion { get; init; } = "";
    public string Seccion { get; init; } = "0";
}

public static class ReglasCompraDeInmovilizado
{
    public const string Raiz523 = "523";
    public const int LargoDeLaSubcuenta = 10;
    public const int LargoDelConcepto = 100;
    public const int LargoDelTitulo = 50;

    // Tesorería es el 57, gasto es el 6: lo usan las dos partes de esto, la del
    // pago y la del traslado al inmovilizado.
    public const string RaizTesoreria = "57";
    public const string RaizGastos = "6";

    // La de ese proveedor, si ya se le abrió una en el plan: reutilizarla, no abrir otra.
    public static string La523DelProveedor(IEnumerable<(string Codigo, string Nombre)> subcuentas, string nombreProveedor)
    {
        var nombre = ElTituloDeLaSubcuenta(nombreProveedor);
        if (nombre.Length == 0) return null;
        return (subcuentas ?? Enumerable.Empty<(string, string)>())
            .Where(s => EsUna523((s.Codigo ?? "").Trim())
                && string.Equals((s.Nombre ?? "").Trim(), nombre, StringComparison.OrdinalIgnoreCase))
            .Select(s => s.Codigo.Trim())
            .OrderBy(c => c, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    // La siguiente 523 libre: la más alta que haya, a la de detrás, rellenando con
    // ceros por la izquierda hasta diez posiciones. No se busca «la más baja libre»:
    // las cuentas que de verdad están en uso son las que hay que respetar, y no es
    // cuestión de volver a usar un hueco que estuvo usado y ya no está.
    public static string LaSiguiente523Libre(IEnumerable<string> codigos)
    {
        // The floor is 5230000000. Codes at or below it are ignored, so with no 523 accounts at
        // all the first one returned is 5230000001.
        var mayor = long.Parse(Raiz523 + new string('0', LargoDeLaSubcuenta - Raiz523.Length),
            System.Globalization.CultureInfo.InvariantCulture);
        foreach (var codigo in codigos ?? Enumerable.Empty<string>())
        {
            var limpio = (codigo ?? "").Trim();
            // NumberStyles.None rejects signs and spaces. EsUna523 already requires exactly ten
            // digits.
            if (EsUna523(limpio) && long.TryParse(limpio, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var n) && n > mayor)
                mayor = n;
        }
        var siguiente = (mayor + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // For example, after 5239999999 the next value would be 5240000000, which is no longer a
        // 523, so this throws instead of handing out another account's code.
        if (siguiente.Length != LargoDeLaSubcuenta || !siguiente.StartsWith(Raiz523, StringComparison.Ordinal))
            throw new InvalidOperationException("No queda ninguna subcuenta 523 libre.");
        return siguiente;
    }

    // El título de la subcuenta. Cincuenta posiciones y ni una más.
    public static string ElTituloDeLaSubcuenta(string nombreProveedor)
    {
        var t = (nombreProveedor ?? "").Trim();
        // The cut text is trimmed again so a cut that lands on a space leaves no trailing blank.
        return t.Length > LargoDelTitulo ? t.Substring(0, LargoDelTitulo).TrimEnd() : t;
    }

    // El concepto del asiento: factura, proveedor y, después, lo que se haya escrito,
    // a cien posiciones como mucho.
    public static string ElConcepto(string numFactura, string nombreProveedor, string descripcion)
    {
        // Empty parts are left out, so a missing invoice number never produces a double space.
        var pico = string.Join(" ", new[] { "Fra.", (numFactura ?? "").Trim(), (nombreProveedor ?? "").Trim() }
            .Where(x => x.Length > 0));
        var extra = (descripcion ?? "").Trim();
        // Example: "Fra. 12 ACME – Torno" is built, then cut to 100 characters. The description is
        // what gets lost first.
        var texto = extra.Length > 0 ? pico + " – " + extra : pico;
        return texto.Length > LargoDelConcepto ? texto.Substring(0, LargoDelConcepto).TrimEnd() : texto;
    }

    /// <summary>
    /// An empty list means the purchase can be posted. The texts are the missing fields, meant to
    /// be shown to the user.
    /// </summary>
    public static IReadOnlyList<string> LoQueFalta(CompraDeInmovilizado c)
    {
        var falta = new List<string>();
        if (c == null) { falta.Add("no hay ficha"); return falta; }
        if (c.Importe <= 0m) falta.Add("el importe de compra");
        if (c.FechaCompra == null) falta.Add("la fecha de compra");
        if ((c.CuentaDelBien ?? "").Trim().Length == 0) falta.Add("la cuenta del inmovilizado (21x)");
        if ((c.CodProveedor ?? "").Trim().Length == 0) falta.Add("el proveedor");
        if ((c.CuentaDelProveedor ?? "").Trim().Length == 0) falta.Add("la subcuenta 523 del proveedor");
        return falta;
    }

    // Dos apuntes: el bien al debe y la 523 del proveedor al haber.
    public static IReadOnlyList<ApunteCalculado> LosApuntes(CompraDeInmovilizado c)
    {
        // Nothing is posted unless every required field is present, so no half-built entry is
        // produced.
        if (c == null || LoQueFalta(c).Count > 0) return Array.Empty<ApunteCalculado>();
        var concepto = ElConcepto(c.NumFactura, c.NombreProveedor, c.Descripcion);
        // Both lines use the same rounded amount, so the entry always balances. For example,
        // 10.005 becomes 10.01 on both sides.
        var importe = Math.Round(c.Importe, 2, MidpointRounding.AwayFromZero);
        return new[]
        {
            new ApunteCalculado { Cuenta = c.CuentaDelBien.Trim(),      Descripcion = concepto, Debe  = importe },
            new ApunteCalculado { Cuenta = c.CuentaDelProveedor.Trim(), Descripcion = concepto, Haber = importe },
        };
    }

    // La rehechura automática al cambiar una ficha.
    //
    // Un centro o una foto no cambian nada de los apuntes. El importe, la fecha, la
    // cuenta, el proveedor, la factura, la descripción y la sección, sí. Si alguien
    // pone los mismos datos, no se hace nada.
    public static bool HayQueRehacerlo(CompraDeInmovilizado antes, CompraDeInmovilizado ahora)
    {
        // A missing side means there is nothing to compare, and never triggers a rebuild.
        if (antes == null || ahora == null) return false;
        // Only the date part of the purchase date counts. Account and supplier codes are compared
        // without case, while invoice number, description and section are compared with case.
        // Supplier name and supplier account are not compared.
        return antes.Importe != ahora.Importe
            || antes.FechaCompra?.Date != ahora.FechaCompra?.Date
            || !string.Equals(SinEspacios(antes.CuentaDelBien), SinEspacios(ahora.CuentaDelBien), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(SinEspacios(antes.CodProveedor), SinEspacios(ahora.CodProveedor), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(SinEspacios(antes.NumFactura), SinEspacios(ahora.NumFactura), StringComparison.Ordinal)
            || !string.Equals(SinEspacios(antes.Descripcion), SinEspacios(ahora.Descripcion), StringComparison.Ordinal)
            || !string.Equals(SinEspacios(antes.Seccion), SinEspacios(ahora.Seccion), StringComparison.Ordinal);
    }

    // El asiento del pago de una compra.
    //
    // La factura de compra ya viene a su 523, y solo le falta un movimiento que la
    // cierre con el banco.
    public static string ElConceptoDelPago(string numFactura, string nombreProveedor)
    {
        var concepto = string.Join(" ", new[] { "Pago Fra.", (numFactura ?? "").Trim(), (nombreProveedor ?? "").Trim() }
            .Where(x => x.Length > 0));
        return concepto.Length > LargoDelConcepto ? concepto.Substring(0, LargoDelConcepto).TrimEnd() : concepto;
    }

    /// <summary>
    /// The bank account must start with 57, which limits it to cash or bank accounts.
    /// </summary>
    public static IReadOnlyList<string> LoQueFaltaParaElPago(string cuenta523, string cuentaDelBanco, DateTime? fecha, decimal importe)
    {
        var falta = new List<string>();
        if (importe <= 0m) falta.Add("el importe del pago");
        if (fecha == null) falta.Add("la fecha del pago");
        if ((cuenta523 ?? "").Trim().Length == 0) falta.Add("la subcuenta 523 del proveedor");
        var banco = (cuentaDelBanco ?? "").Trim();
        if (banco.Length == 0) falta.Add("la cuenta del banco o la caja");
        else if (!banco.StartsWith(RaizTesoreria, StringComparison.Ordinal))
            falta.Add("una cuenta de banco o caja (57…): «" + banco + "» no lo es");
        return falta;
    }

    public static IReadOnlyList<ApunteCalculado> LosApuntesDelPago(
        string cuenta523, string cuentaDelBanco, DateTime? fecha, decimal importe, string concepto)
    {
        // An invalid payment returns no lines, never a partial entry.
        if (LoQueFaltaParaElPago(cuenta523, cuentaDelBanco, fecha, importe).Count > 0) return Array.Empty<ApunteCalculado>();
        var imp = Math.Round(importe, 2, MidpointRounding.AwayFromZero);
        var texto = (concepto ?? "").Trim();
        return new[]
        {
            new ApunteCalculado { Cuenta = cuenta523.Trim(),      Descripcion = texto, Debe  = imp },
            new ApunteCalculado { Cuenta = cuentaDelBanco.Trim(), Descripcion = texto, Haber = imp },
        };
    }

    // La 523 de un asiento: la primera línea al haber de una 523.
    public static string La523DelAsientoDeCompra(IEnumerable<(string Cuenta, decimal Debe, decimal Haber)> apuntes)
    {
        // Only credit lines are considered, since in the purchase entry the 523 account is on the
        // credit side.
        return (apuntes ?? Enumerable.Empty<(string, decimal, decimal)>())
            .Where(a => a.Haber > 0m && EsUna523((a.Cuenta ?? "").Trim()))
            .Select(a => a.Cuenta.Trim())
            .FirstOrDefault();
    }

    // A un asiento al que se le ha dicho «esto es un inmovilizado», se le vuelven esas
    // líneas: la de gasto, a la cuenta del bien, y la del proveedor normal, a su 523.
    public static (IReadOnlyList<ApunteCalculado> Apuntes, string PorQueNo) ElAsientoComoInmovilizado(
        IEnumerable<ApunteCalculado> lineas, string cuentaDelProveedor, string cuentaDelBien, string cuenta523)
    {
        var asiento = (lineas ?? Enumerable.Empty<ApunteCalculado>())
            .Where(l => l != null).ToList();
        var prov = (cuentaDelProveedor ?? "").Trim();
        var bien = (cuentaDelBien ?? "").Trim();
        var c523 = (cuenta523 ?? "").Trim();

        // The checks run in this order so the user gets the most basic reason first. The check for
        // an existing 523 line stops a conversion from being applied twice.
        if (asiento.Count == 0)
            return (Array.Empty<ApunteCalculado>(), "la factura no tiene asiento");
        if (!bien.StartsWith("2", StringComparison.Ordinal))
            return (Array.Empty<ApunteCalculado>(), "la cuenta del bien tiene que ser de inmovilizado (21…)");
        if (!EsUna523(c523))
            return (Array.Empty<ApunteCalculado>(), "la cuenta del proveedor de inmovilizado tiene que ser una 523");
        if (asiento.Any(l => EsUna523((l.Cuenta ?? "").Trim())))
            return (Array.Empty<ApunteCalculado>(), "el asiento ya lleva una 523: esta factura ya está pasada a inmovilizado");

        // Lo único que se traslada a la cuenta del bien es la propia compra: las líneas
        // de gasto.
        if (!asiento.Any(l => (l.Cuenta ?? "").Trim().StartsWith(RaizGastos, StringComparison.Ordinal)))
            return (Array.Empty<ApunteCalculado>(), "el asiento no tiene ninguna línea de compras o gastos (6…) que pasar a la cuenta del bien");
        if (prov.Length == 0 || !asiento.Any(l => string.Equals((l.Cuenta ?? "").Trim(), prov, StringComparison.OrdinalIgnoreCase)))
            return (Array.Empty<ApunteCalculado>(), "el asiento no tiene la línea del proveedor (" + prov + ")");

        // Debit and credit amounts are copied unchanged. Only the accounts are swapped, so the
        // totals stay the same as in the original entry.
        var def = asiento.Select(l =>
        {
            var cuenta = (l.Cuenta ?? "").Trim();
            // Lo que venía a gasto, al bien; la del proveedor, a su 523; el resto, igual.
            var nueva = cuenta.StartsWith(RaizGastos, StringComparison.Ordinal) ? bien
                : string.Equals(cuenta, prov, StringComparison.OrdinalIgnoreCase) ? c523
                : cuenta;
            return new ApunteCalculado
            {
                Cuenta = nueva,
                Descripcion = l.Descripcion,
                Debe = l.Debe,
                Haber = l.Haber,
            };
        }).ToList();
        // The balance is checked again after the swap, and an entry that does not balance is
        // rejected with the explanation.
        if (!ReglasAmortizacion.Cuadra(def, out var d, out var h))
            return (Array.Empty<ApunteCalculado>(), ReglasAmortizacion.ExplicarDescuadre(def));
        return (def, "");
    }

    // Lo que queda del asiento en la cuenta del bien: el valor de compra, el que se
    // amortizará.
    public static decimal ElValorDelBien(IEnumerable<ApunteCalculado> lineas, string cuentaDelBien)
    {
        // Net debit minus credit on the asset account. For example, a debit of 1000 and a credit
        // of 200 give 800.
        var bien = (cuentaDelBien ?? "").Trim();
        return (lineas ?? Enumerable.Empty<ApunteCalculado>())
            .Where(l => l != null && string.Equals((l.Cuenta ?? "").Trim(), bien, StringComparison.OrdinalIgnoreCase))
            .Sum(l => l.Debe - l.Haber);
    }

    /// <summary>
    /// Empty section becomes "0", the same default that CompraDeInmovilizado uses. The "\x01"
    /// separator keeps ("A","B1") and ("AB","1") from producing the same key. All parts are
    /// upper-cased so case does not matter.
    /// </summary>
    public static string LaClaveDeLaFactura(string codProveedor, string numero, string seccion)
    {
        var sec = (seccion ?? "").Trim();
        if (sec.Length == 0) sec = "0";
        return (codProveedor ?? "").Trim().ToUpperInvariant() + "\x01" + (numero ?? "").Trim().ToUpperInvariant()
            + "\x01" + sec.ToUpperInvariant();
    }

    // La cuenta a la que va el pago: la propia si se le ha hecho la ficha, el proveedor
    // si no.
    public static string LaCuentaDelPago(string codProveedor, string numFactura, string seccion,
        IReadOnlyDictionary<string, string> facturasDeInmovilizado)
    {
        // The supplier code is trimmed before the key is built, so the lookup uses the same form
        // as LaClaveDeLaFactura.
        var basica = (codProveedor ?? "").Trim();
        if (facturasDeInmovilizado == null) return basica;
        return facturasDeInmovilizado.TryGetValue(LaClaveDeLaFactura(basica, numFactura, seccion), out var propia)
               && !string.IsNullOrWhiteSpace(propia)
            ? propia.Trim()
            : basica;
    }

    /// <summary>
    /// A 523 account is exactly ten characters, all digits, starting with 523.
    /// </summary>
    private static bool EsUna523(string codigo) =>
        codigo.Length == LargoDeLaSubcuenta
        && codigo.StartsWith(Raiz523, StringComparison.Ordinal)
        && codigo.All(char.IsDigit);

    internal static string SinEspacios(string s) => (s ?? "").Trim();
}
