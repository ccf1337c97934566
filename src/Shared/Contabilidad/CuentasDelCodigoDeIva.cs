namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Las cuentas contables de UN codigo de IVA concreto: las que la tabla IVA lleva
/// en las columnas SUBCTAIVACR, SUBCTAIVAVE y PORCEN_AUTONOMO.
///
/// En la clase IVA y en las lineas de factura el IVA esta guardado por PORCENTAJE
/// (21, 10, 4...). En los asientos no: cada apunte de IVA va a una SUBCUENTA concreta
/// (472 soportado, 477 repercutido), y esa subcuenta es una columna de la tabla IVA,
/// asi que se lee por CODIGO: dos codigos con la misma tasa y regimenes distintos no
/// tienen por que llevar las mismas subcuentas.
/// </summary>
public sealed class CuentasDelCodigoDeIva
{
    /// <summary>SUBCTAIVACR: la subcuenta del IVA SOPORTADO (compras). Lleva su grupo: 472.</summary>
    public string SubcuentaCompras { get; init; } = "";
    /// <summary>SUBCTAIVAVE: la del IVA REPERCUTIDO (ventas). Lleva su grupo: 477.</summary>
    public string SubcuentaVentas { get; init; } = "";
    /// <summary>PORCEN_AUTONOMO: el porcentaje con el que el IVA se autorrepercute.
    /// Cero o en blanco = no hay autorrepercusion.</summary>
    public decimal PorcentajeAutorrepercusion { get; init; }
    /// <summary>Tabla IVA.CodIva: CHAR(2), viene con espacios por delante (" 8", " 0", "40").</summary>
    public string CodIva { get; init; } = "";
}

/// <summary>
/// Las reglas, separadas del trabajo con datos, para entenderlas y probarlas en aislamiento.
/// </summary>
public static class CuentasDeIva
{
    /// <summary>
    /// La cuenta del libro de IVA: la subcuenta del codigo si lleva una, y si no la de la empresa.
    /// La regla es la misma en compras y en ventas.
    /// </summary>
    public static string CuentaDelApunteDeIva(string subcuentaDelCodigo, string cuentaDeLaEmpresa)
    {
        // Subcuenta del codigo " 4720001 " gives "4720001"; a blank one falls through to the
        // company account, which can also end up "".
        var subcuenta = (subcuentaDelCodigo ?? "").Trim();
        return subcuenta.Length > 0 ? subcuenta : (cuentaDeLaEmpresa ?? "").Trim();
    }

    /// <summary>
    /// Self-assessed output VAT needs both a sensible percentage and a sales subaccount to post it
    /// to; a null code never qualifies.
    /// </summary>
    public static bool SeAutorrepercute(CuentasDelCodigoDeIva codigo)
    {
        if (codigo is null)
        {
            return false;
        }

        return PorcentajeRazonable(codigo.PorcentajeAutorrepercusion)
            && !string.IsNullOrWhiteSpace(codigo.SubcuentaVentas);
    }

    public const decimal PorcentajeMaximoRazonable = 100m;
    /// <summary>
    /// Only a percentage in (0, 100] counts; negative or above 100 is treated like no
    /// self-assessment.
    /// </summary>
    public static bool PorcentajeRazonable(decimal porcentaje)
    {
        // 0 o en blanco: la tabla lo lleva asi cuando no hay autorrepercusion (caso normal).
        return porcentaje > 0m && porcentaje <= 100m;
    }

    /// <summary>
    /// La cuota autorrepercutida de una base al porcentaje dado, redondeada a 2 decimales.
    /// Cero si el porcentaje no es razonable.
    /// </summary>
    public static decimal CuotaAutorrepercutida(decimal baseImponible, decimal porcentaje)
    {
        if (!PorcentajeRazonable(porcentaje))
        {
            return 0m;
        }

        // A base of 100.05 at 21 gives 21.0105, which rounds to 21.01; exact halves round away
        // from zero.
        return Math.Round(baseImponible * porcentaje / 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// El codigo del tramo de una factura por su combinacion %IVA + %RE: "" si esa combinacion va
    /// con codigos DISTINTOS en el mismo tramo (el caso "IVA mixto") o si ninguna linea lleva codigo.
    /// </summary>
    public static string CodigoDelTramo(
        IEnumerable<(decimal Porcentaje, decimal PorcentajeRecargo, string CodIva)> lineas,
        decimal tipoDelTramo,
        decimal recargoDelTramo)
    {
        // A null sequence is handled like no lines with a code.
        if (lineas is null)
        {
            return "";
        }

        string codigo = "";
        bool encontrado = false;

        foreach (var linea in lineas)
        {
            // Only lines whose VAT and surcharge percentages both match the band exactly are taken
            // into account.
            if (linea.Porcentaje != tipoDelTramo || linea.PorcentajeRecargo != recargoDelTramo)
            {
                continue;
            }

            // Codes are trimmed because CodIva is padded; " 8" and "8" compare equal.
            string actual = (linea.CodIva ?? "").Trim();
            if (actual.Length == 0)
            {
                continue; // lineas sin codigo: no valen de nada
            }

            if (!encontrado)
            {
                codigo = actual;
                encontrado = true;
            }
            else if (!string.Equals(codigo, actual, StringComparison.OrdinalIgnoreCase))
            {
                return ""; // el mismo tramo lleva dos codigos: no se puede decidir
            }
        }

        // Returns "" when no matching line carries a code.
        return codigo;
    }
}
