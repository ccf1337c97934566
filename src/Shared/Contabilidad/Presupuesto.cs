using System;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// La línea atómica de un presupuesto: ejercicio, eje, centro, cuenta,
/// mes, importe y versión.
/// </summary>
public sealed class LineaDePresupuesto
{
    public int Ejercicio { get; init; }

    public string CodEje { get; init; } = "";

    public string CodCentro { get; init; } = "";

    public string Cuenta { get; init; } = "";

    public int Mes { get; init; }

    public decimal Importe { get; init; }

    /// <summary>
    /// Starts at 1 when the initializer leaves it unset.
    /// </summary>
    public int Version { get; init; } = 1;
}

/// <summary>
/// El resultado de comparar una línea presupuestaria con la realidad.
/// </summary>
public sealed class FilaDeDesviacion
{
    public string CodCentro { get; init; } = "";
    public string Cuenta { get; init; } = "";

    /// <summary>
    /// Text here, whereas the budget line keeps the month as an int.
    /// </summary>
    public string Mes { get; init; } = "";

    public decimal Presupuesto { get; init; }
    public decimal Real { get; init; }

    /// <summary>
    /// Real menos presupuesto.
    /// </summary>
    public decimal Desviacion {
        // Computed on every read, never stored; positive means actual exceeds plan, e.g. Real 120
        // and Presupuesto 100 give 20.
        get { return Real - Presupuesto; }
    }

    /// <summary>
    /// Set by the creator rather than derived from Desviacion; stays null when no value is given.
    /// </summary>
    public System.Nullable<decimal> DesviacionTanto {
        get; init;
    }

    public string ComoSeDice {
        get; init;
    } = "";

    public bool HayPresupuesto {
        get; init;
    }

    public FilaDeDesviacion() {
    }
}
