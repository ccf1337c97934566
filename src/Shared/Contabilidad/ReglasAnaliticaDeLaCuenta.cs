namespace SolvaDor.Shared.Contabilidad;

/// <summary>Un centro de coste que se crea: su código, su nombre y lo que lo lleva.</summary>
public sealed class CentroQueSeCrea
{
    /// <summary>Los apuntes ya contabilizados que lo llevan en ese eje. 0 si no lleva
    /// ninguno.</summary>
    public int Apuntes { get; init; }

    /// <summary>
    /// The centre's code, compared elsewhere with trimming and ignoring case.
    /// </summary>
    public string CodCentro { get; init; } = "";

    /// <summary>El nombre del centro — <c>""</c> si no tiene.</summary>
    public string Nombre { get; init; } = "";

    /// <summary>El importe de todos los apuntes que lo llevan, en positivo.</summary>
    public decimal Importe { get; init; }

    /// <summary>
    /// La sección de la que viene el centro. <c>""</c> si no se sabe.
    /// </summary>
    public string DeQueSeccion { get; init; } = "";

    /// <summary>
    /// Ya estaba: lo había creado este programa en una corrida anterior.
    /// </summary>
    public bool YaEstaba { get; init; }
}

/// <summary>
/// Un centro propuesto para los apuntes de una cuenta que no tienen ningún centro imputado.
/// </summary>
public sealed class PropuestaPorCuenta
{
    /// <summary>
    /// The account whose entries without a centre get this proposal.
    /// </summary>
    public string CodCuenta { get; init; } = "";
    public string CodCentro { get; init; } = "";

    /// <summary>
    /// Las veces que se repite con mirar a las cuentas de hoy. Si es la misma en todas,
    /// la confianza es del cien por cien.
    /// </summary>
    public int Veces { get; init; }

    /// <summary>De cuántas — lo que dice <c>Veces/DeCuantas</c>.</summary>
    public int DeCuantas { get; init; }

    /// <summary>Los apuntes de hoy que no tienen ningún centro imputado — los que la
    /// propuesta aplica.</summary>
    public int Pendientes { get; init; }

    /// <summary>El importe de los apuntes de hoy que no tienen ningún centro.</summary>
    public decimal ImportePendiente { get; init; }

    /// <summary><c>Veces/DeCuantas</c>, o 0 si no hay ninguna.</summary>
    public decimal Confianza => DeCuantas > 0 ? (decimal)Veces / DeCuantas : 0;
}
