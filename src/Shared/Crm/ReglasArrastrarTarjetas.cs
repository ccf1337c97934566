namespace SolvaDor.Shared.Crm;

/// <summary>Cómo está una tarjeta del tablero mientras se pulsa y se arrastra.</summary>
public enum ComoEstaLaTarjeta
{
    Suelta,
    Pulsada,
    Arrastrandose,
}

/// <summary>Qué hacer con el desplazamiento del tablero mientras se arrastra cerca de un borde.</summary>
public enum QueHacerMientrasArrastra
{
    Nada,
    DesplazarALaIzquierda,
    DesplazarALaDerecha,
}

/// <summary>Dónde empieza y acaba una columna del tablero, en las coordenadas del tablero.</summary>
public sealed class FranjaDeColumna
{
    public string IdEstado { get; set; } = "";
    public double Izquierda { get; set; }
    public double Derecha { get; set; }
}

/// <summary>
/// Las reglas del arrastre de tarjetas en el tablero Kanban, sin nada de Avalonia: cuándo un
/// movimiento ya es arrastre, sobre qué columna cae y si hay que desplazar el tablero.
/// </summary>
public static class ReglasArrastrarTarjetas
{
    /// <summary>Lo que tiene que moverse el ratón (en píxeles) para que un clic pase a ser arrastre.</summary>
    public const double UmbralDeArrastre = 6.0;

    /// <summary>La franja junto a cada borde en la que el tablero se desplaza solo.</summary>
    public const double FranjaDeDesplazamiento = 40.0;

    public static bool YaEsArrastre(double xDesde, double yDesde, double xAhora, double yAhora) =>
        Math.Abs(xAhora - xDesde) >= UmbralDeArrastre || Math.Abs(yAhora - yDesde) >= UmbralDeArrastre;

    /// <summary>La columna bajo la X dada; null si cae entre columnas o fuera del tablero.</summary>
    public static FranjaDeColumna? ColumnaBajoLaX(List<FranjaDeColumna> franjas, double x)
    {
        foreach (var f in franjas ?? [])
            if (f is not null && x >= f.Izquierda && x < f.Derecha) return f;
        return null;
    }

    /// <summary>Soltar cambia algo solo si cae en una columna y no es la suya.</summary>
    public static bool SoltarCambiaAlgo(string idEstadoActual, FranjaDeColumna? destino) =>
        destino is not null
        && !string.IsNullOrWhiteSpace(destino.IdEstado)
        && !string.Equals((idEstadoActual ?? "").Trim(), destino.IdEstado.Trim(), StringComparison.OrdinalIgnoreCase);

    public static QueHacerMientrasArrastra HayQueDesplazar(double xEnLaParteVisible, double anchoVisible)
    {
        if (anchoVisible <= 0) return QueHacerMientrasArrastra.Nada;
        if (xEnLaParteVisible < FranjaDeDesplazamiento) return QueHacerMientrasArrastra.DesplazarALaIzquierda;
        if (xEnLaParteVisible > anchoVisible - FranjaDeDesplazamiento) return QueHacerMientrasArrastra.DesplazarALaDerecha;
        return QueHacerMientrasArrastra.Nada;
    }

    /// <summary>El fondo de la tarjeta según cómo está.</summary>
    public static string FondoDeLaTarjeta(ComoEstaLaTarjeta como) => como switch
    {
        ComoEstaLaTarjeta.Pulsada => "#EFF6FF",
        ComoEstaLaTarjeta.Arrastrandose => "#DBEAFE",
        _ => "#FFFFFF",
    };
}
