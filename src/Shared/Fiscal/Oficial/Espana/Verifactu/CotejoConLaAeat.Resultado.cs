using System.Text;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Una diferencia entre lo que aquí se cree haber registrado y lo que la AEAT tiene.
/// </summary>
public sealed class DiferenciaConLaAeat
{
    /// <summary>Qué tipo de diferencia es.</summary>
    public TipoDiferenciaAeat Tipo { get; init; }

    /// <summary>La factura a la que se refiere (si aplica).</summary>
    public string NumSerieFactura { get; init; } = "";

    /// <summary>Su fecha de expedición (si aplica).</summary>
    public string FechaExpedicion { get; init; } = "";

    /// <summary>Frase que ve quien lo está mirando, en castellano llano.</summary>
    public string Explicacion { get; init; } = "";

    /// <summary>
    /// Si invalida el cotejo: true si la diferencia es grave.
    /// </summary>
    public bool EsGrave { get; init; } = true;

    public override string ToString() => $"{NumSerieFactura} ({FechaExpedicion}): {Explicacion}";
}

/// <summary>
/// El resultado de cotejar un ejercicio: qué se cree haber registrado aquí y qué tiene la AEAT.
/// </summary>
public sealed class ResultadoCotejoAeat
{
    /// <summary>
    /// Si no hay ninguna diferencia grave.
    /// </summary>
    public bool Cuadra => Diferencias.All(d => !d.EsGrave);

    /// <summary>
    /// Graves plus Avisos always equals Diferencias.Count.
    /// </summary>
    public int Graves => Diferencias.Count(d => d.EsGrave);

    public int Avisos => Diferencias.Count(d => !d.EsGrave);

    /// <summary>Cuántas facturas de «aquí» se cotejaron.</summary>
    public int FacturasAqui { get; init; }

    /// <summary>Cuántas facturas tiene la AEAT.</summary>
    public int FacturasEnLaAeat { get; init; }

    /// <summary>El ejercicio cotejado.</summary>
    public int Ejercicio { get; init; }

    /// <summary>True si hay el mismo número de facturas en los dos lados y ninguna diferencia grave.</summary>
    public bool Coinciden => FacturasAqui == FacturasEnLaAeat && !Diferencias.Any(d => d.EsGrave);

    /// <summary>
    /// Resumen de una línea, para la bandeja o para un aviso.
    /// </summary>
    public string Resumen()
    {
        // With no differences at all, both counts are zero and the short message is used.
        if (Cuadra && Avisos == 0)
        {
            return $"Ejercicio {Ejercicio}: todo cuadra. {FacturasAqui} factura(s) aquí y {FacturasEnLaAeat} en la AEAT, " +
                   "con las mismas huellas.";
        }

        var sb = new StringBuilder();
        sb.Append($"Ejercicio {Ejercicio}: {FacturasAqui} factura(s) aquí y {FacturasEnLaAeat} en la AEAT. ");
        if (Graves > 0)
        {
            sb.Append($"{Graves} diferencia(s) que hay que mirar");
        }

        if (Graves > 0 && Avisos > 0)
        {
            sb.Append(" y ");
        }

        if (Avisos > 0)
        {
            sb.Append($"{Avisos} aviso(s)");
        }

        sb.Append('.');
        // This is derived only from the difference types, so a list that holds only warnings of
        // these types still raises this alarm, even when Cuadra is true.
        if (HayIndiciosDeOtraCadena)
        {
            sb.Append(
                " ⚠ HAY INDICIOS DE QUE EXISTE OTRA CADENA: la AEAT tiene facturas que aquí no están, o la " +
                "misma factura con otra huella. Eso pasa cuando se ha facturado desde otra copia de la base de datos " +
                "(por ejemplo, llevándose el fichero a otro ordenador). ANTES DE SEGUIR FACTURANDO, mira de dónde " +
                "salen.");
        }

        return sb.ToString();
    }

    /// <summary>
    /// La misma información, una diferencia por línea, para el apunte del cotejo.
    /// </summary>
    public string Detalle()
    {
        if (Diferencias.Count == 0)
        {
            return "";
        }

        var sb = new StringBuilder();
        // Serious differences go first, then each group is sorted by number with ordinal
        // comparison, so "F10" sorts before "F9".
        foreach (var d in Diferencias.OrderByDescending(x => x.EsGrave).ThenBy(x => x.NumSerieFactura, StringComparer.Ordinal))
        {
            // The bullet tells the two kinds apart in plain text: "•" marks a serious difference,
            // "·" marks a warning.
            sb.Append(d.EsGrave ? "• " : "· ").AppendLine(d.ToString());
        }

        return sb.ToString();
    }

    /// <summary>Lo que no cuadra.</summary>
    public List<DiferenciaConLaAeat> Diferencias { get; } = [];

    /// <summary>Las versiones del programa que la AEAT ha visto en estos registros, de más antigua a más nueva.</summary>
    public List<string> VersionesVistas { get; } = [];

    /// <summary>Las instalaciones del programa que han generado estos registros. Si hay más de una, hay más de una base de datos facturando.</summary>
    public List<string> InstalacionesVistas { get; } = [];

    /// <summary>La versión más antigua del programa que la AEAT ha visto, o vacío si no ha visto ninguna.</summary>
    public string PrimeraVersion => VersionesVistas.Count > 0 ? VersionesVistas[0] : "";

    /// <summary>
    /// Diferencias que apuntan a que se ha facturado desde otra copia de la base de datos: facturas que aquí no
    /// están, otra huella, otra instalación u otro programa.
    /// </summary>
    public bool HayIndiciosDeOtraCadena => Diferencias.Any(d => d.Tipo is
        TipoDiferenciaAeat.NoEstaAqui or
        TipoDiferenciaAeat.HuellaDistinta or
        TipoDiferenciaAeat.OtraInstalacion or
        TipoDiferenciaAeat.OtroPrograma);
}
