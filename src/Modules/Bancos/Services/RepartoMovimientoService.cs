using System;
using System.Collections.Generic;
using System.Linq;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Contabilidad.Models;

namespace SolvaDor.Modules.Bancos.Services;

/// <summary>
/// Lógica pura de negocio para repartir un movimiento bancario en varios pagos
/// (subcuentas) y generar su asiento. No toca la BD ni la UI: se le pasan los
/// datos y devuelve el resultado, lo que la hace fácil de probar y de reutilizar
/// tanto desde el diálogo como desde cualquier otro flujo.
/// </summary>
public static class RepartoMovimientoService
{
    /// <summary>Diferencia máxima aceptada entre el recibo y el banco para dar por cuadrado.</summary>
    public const decimal Tolerancia = 0.01m;

    /// <summary>Cómo casa el importe del recibo contra el del movimiento del banco.</summary>
    public static CuadreConciliacion Comparar(decimal importeBanco, decimal importeRecibo)
    {
        // Only magnitudes are compared, so the sign of either amount never affects the result. For
        // example, bank -100.00 against receipt 100.01 counts as Coincide.
        decimal resto = Math.Abs(importeRecibo) - Math.Abs(importeBanco);
        if (Math.Abs(resto) <= Tolerancia) return CuadreConciliacion.Coincide;
        return resto > 0 ? CuadreConciliacion.ReciboMayor : CuadreConciliacion.ReciboMenor;
    }

    /// <summary>
    /// Diferencia en valor absoluto entre el recibo y el movimiento del banco.
    /// </summary>
    public static decimal Diferencia(decimal importeBanco, decimal importeRecibo) =>
        Math.Abs(Math.Abs(importeRecibo) - Math.Abs(importeBanco));

    /// <summary>
    /// Construye los apuntes del asiento a partir de los pagos que llevan
    /// subcuenta. <b>Las líneas solo acumulan importe en el debe o el haber</b>,
    /// así que no se pasan saldos.
    ///
    /// En ingreso (banco +): el 572 va al debe (entra dinero) y los pagos al
    /// haber (salen reflejando la contrapartida).
    /// En salida (banco -): el 572 va al haber (sale dinero) y los pagos al
    /// debe (entran reflejando la contrapartida).
    /// </summary>
    public static List<ApunteLinea> ConstruirApuntes(
        IReadOnlyList<ParteDivisionMovimiento> conSubcuenta,
        bool salidaDeDinero,
        string codCuentaBanco,
        string descripcionBanco,
        string conceptoPorDefecto,
        Func<string, string> centroCosteDe)
    {
        if (conSubcuenta == null || conSubcuenta.Count == 0)
            throw new InvalidOperationException("No hay ningún pago con subcuenta que contabilizar.");
        if (string.IsNullOrWhiteSpace(codCuentaBanco))
            throw new InvalidOperationException("Falta la subcuenta contable del banco (572...).");

        // The bank line carries the net of the parts, so parts of -30 and 70 produce a bank line of 40.
        decimal neto = conSubcuenta.Sum(p => p.Importe);
        decimal suma = Math.Abs(neto);
        if (suma <= 0)
            throw new InvalidOperationException("Los pagos con subcuenta suman cero -- no hay nada que contabilizar.");

        var apuntes = new List<ApunteLinea>();

        // La línea del banco lleva como importe la suma de los pagos.
        ApunteLinea UnaDelBanco() => new ApunteLinea
        {
            CodCuenta = codCuentaBanco,
            Descripcion = descripcionBanco,
            CantidadD = salidaDeDinero ? 0 : suma,
            CantidadH = salidaDeDinero ? suma : 0,
            CentroCoste = centroCosteDe(codCuentaBanco),
        };

        // On money in, the bank line goes first. On money out, it goes last. Only the order
        // differs between the two cases, not the amounts.
        if (!salidaDeDinero)
            apuntes.Add(UnaDelBanco());

        foreach (var p in conSubcuenta)
        {
            decimal imp = Math.Abs(p.Importe);
            bool contraria = Math.Sign(p.Importe) == -Math.Sign(neto);
            bool alDebe = salidaDeDinero != contraria;
            apuntes.Add(new ApunteLinea
            {
                CodCuenta = p.CodSubcuenta.Trim(),
                Descripcion = string.IsNullOrWhiteSpace(p.Asunto) ? conceptoPorDefecto : p.Asunto.Trim(),
                CantidadD = alDebe ? imp : 0,
                CantidadH = alDebe ? 0 : imp,
                CentroCoste = centroCosteDe(p.CodSubcuenta.Trim()),
            });
        }

        if (salidaDeDinero)
            apuntes.Add(UnaDelBanco());

        return apuntes;
    }
}
