using System;

namespace SolvaDor.Modules.Contabilidad.Models;

/// <summary>
/// Balance sheet line. TotalActual and TotalAnterior hold computed amounts for the current and
/// previous periods.
/// </summary>
public sealed class LineaBalance
{
    public int CodBalance { get; set; }
    public string CodLinea { get; set; } = "";

    /// <summary>Texto personalizado de la línea (DescLinea), independiente del título de la cuenta que la alimente.</summary>
    public string Descripcion { get; set; } = "";

    /// <summary>Expresión de alimentación (VB CuentasLinBal.Operaciones): lista de cuentas separadas por ";" o "P" partida doble.</summary>
    public string Operaciones { get; set; } = "";

    public int ClaveImpresion { get; set; }
    public int OrdenCalculo { get; set; }
    public int NumSangria { get; set; }
    public bool DebeHaber { get; set; }

    public decimal TotalActual { get; set; }
    public decimal TotalAnterior { get; set; }

    /// <summary>
    /// Four spaces per indent level, and negative levels count as zero; for example NumSangria 2
    /// gives eight spaces.
    /// </summary>
    public string DescripcionIndentada => new string(' ', Math.Max(0, NumSangria) * 4) + Descripcion;

    public LineaBalance Clone() => (LineaBalance)MemberwiseClone();
}
