using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Clientes;

/// La elección de tarifa de la cabecera del mantenimiento de clientes.
public static class ReglasTarifaDeCliente
{
    /// Las tarifas que se ofrecen: de la 1 a la 4.
    public static IReadOnlyList<string> LasCuatro { get; } = new[] { "1", "2", "3", "4" };

    /// Lo que se escribe en el campo: la guardada o, si no la hay, la de por defecto.
    public static string LaQueSeEnsena(string? guardada)
        => string.IsNullOrWhiteSpace(guardada) ? PorDefecto : guardada.Trim();

    /// La 1.
    public const string PorDefecto = "1";

    /// Una tarifa guardada que no es ninguna de las opciones hay que añadirla para que
    /// se vea.
    public static bool HayQueAnadirla(IEnumerable<string> opciones, string? tarifa)
        => !string.IsNullOrWhiteSpace(tarifa)
           && !opciones.Contains(tarifa.Trim(), StringComparer.OrdinalIgnoreCase);
}
