namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Una fila del presupuesto generado desde el fichero, tal como se enseña en la rejilla antes de
/// grabarla.
///
/// No lleva ningún SQL. Pura: la pantalla pinta una fila de la rejilla con cada propiedad.
/// </summary>
public sealed class FilaDePresupuestoGenerado
{
    /// <summary>La fila del fichero de la que sale.</summary>
    public int FilaDelFichero { get; init; }

    /// <summary>El centro de coste.</summary>
    public string CodCentro { get; init; } = "";

    /// <summary>La cuenta.</summary>
    public string Cuenta { get; init; } = "";

    /// <summary>El nombre de la cuenta, si lo lleva.</summary>
    public string ComoSeLlama { get; init; } = "";

    /// <summary>Los importes de cada mes.</summary>
    public List<decimal> Meses { get; init; } = new();

    /// <summary>El total anual: lo que suman los meses.</summary>
    public decimal Anual => ReglasPresupuestos.LoQueSuman(Meses);

    /// <summary>Lo que pasaría con el presupuesto al grabar la fila.</summary>
    public QuePasaConElPresupuesto Que { get; init; }

    /// <summary>Los meses que van al revés, según <see cref="ReglasPresupuestos.LosMesesQueVanAlReves"/>.</summary>
    public List<int> MesesAlReves => ReglasPresupuestos.LosMesesQueVanAlReves(Meses);

    /// <summary>Que la fila tiene algún mes al revés.</summary>
    public bool EstaMezclada => MesesAlReves.Count > 0;

    /// <summary>El motivo por el que la fila no se grabaría, o "" si se grabaría.</summary>
    public string PorQueNo { get; init; } = "";

    /// <summary>El aviso de la fila en claro: vacío si no hay nada que avisar.</summary>
    public string ElAviso { get; init; } = "";
}

/// <summary>
/// Lo que se quiere grabar de una fila del fichero: el centro, la cuenta y los meses.
/// </summary>
public sealed class LoQueSeQuiereGrabar
{
    /// <summary>La fila del fichero de la que sale.</summary>
    public int FilaDelFichero { get; init; }

    /// <summary>
    /// The centre and account as read from the file row.
    /// </summary>
    public string CodCentro { get; init; } = "";
    public string Cuenta { get; init; } = "";

    /// <summary>Los importes de cada mes que se van a grabar.</summary>
    public List<decimal> Meses { get; init; } = new();

    /// <summary>
    /// El motivo por el que NO se grabará, o vacío si sí.
    /// </summary>
    public string YaSeSabeQueNo { get; init; } = "";
}
