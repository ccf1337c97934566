namespace SolvaDor.Shared.Crm;

/// <summary>
/// Lo que dice el aviso del CRM al arrancar (<see cref="ReglasAvisoDelCrm.Decidir"/>): los trozos del
/// titular, las líneas que se enseñan y cuántas más quedan. <see cref="Callado"/> es no decir nada.
/// </summary>
public sealed class AvisoDelCrm
{
    public static AvisoDelCrm Callado() => new();

    /// <summary>Si hay algo que enseñar: el aviso callado no abre ventana.</summary>
    public bool HayQueEnsenar => Trozos.Count > 0;

    /// <summary>Hay actividades vencidas: el titular sale en rojo.</summary>
    public bool EsUrgente { get; init; }

    public List<TrozoDelAviso> Trozos { get; init; } = [];
    public List<LineaDelAviso> Lineas { get; init; } = [];

    /// <summary>Las que no caben en la lista y se resumen en «y N más».</summary>
    public int CuantasMas { get; init; }

    /// <summary>Oportunidades sin próxima acción; con alguna, sale el botón para verlas.</summary>
    public int Olvidadas { get; init; }
}

/// <summary>Un trozo del titular: «Vencidas», «Hoy» u «Olvidadas», con cuántas.</summary>
public sealed class TrozoDelAviso
{
    public string Clave { get; init; } = "";
    public int Cuantas { get; init; }
}

/// <summary>Una actividad de la lista del aviso: «Vencida» (hace <c>Dias</c>) u «Hoy».</summary>
public sealed class LineaDelAviso
{
    public string Clave { get; init; } = "";
    public int Dias { get; init; }
    public string Asunto { get; init; } = "";
    public string CodCliente { get; init; } = "";
    public string NombreCliente { get; init; } = "";
}
