using System.Globalization;

namespace SolvaDor.Modules.Documentos.Services;

/// <summary>
/// Retención de IRPF de una factura directa: lectura y validación del porcentaje escrito, el
/// porcentaje que corresponde según la ficha y el importe de la retención redondeado a céntimo.
/// </summary>
public static class CalculoIrpfFacturaDirecta
{
    /// <summary>El porcentaje de IRPF según la marca «se retiene» y el porcentaje escritos en la ficha, sin porcentaje de empresa de respaldo.</summary>
    public static decimal PorcentajeDeLaFicha(string marcaIrpf, string porcentajeTexto)
    {
        return PorcentajeDeLaFicha(marcaIrpf, porcentajeTexto, 0m);
    }

    /// <summary>
    /// El porcentaje de IRPF según la marca «se retiene» (<paramref name="marcaIrpf"/>), el porcentaje
    /// escrito en la ficha y, de respaldo, el de la empresa.
    /// </summary>
    public static decimal PorcentajeDeLaFicha(string marcaIrpf, string porcentajeTexto, decimal porcentajeDeLaEmpresa)
    {
        // The result depends on ReglasIrpfPorDefecto, which receives the company percentage as a
        // fallback. Passing 0 means no fallback.
        return SolvaDor.Shared.Fiscal.ReglasIrpfPorDefecto.ElPorcentaje(EsSi(marcaIrpf), AImporte(porcentajeTexto), porcentajeDeLaEmpresa);
    }

    /// <summary>Redondeada a céntimo; y cero sin tipo.</summary>
    public static decimal Retencion(decimal baseImponible, decimal porcentaje)
    {
        // With a percentage of 0, the result is 0 directly.
        if (porcentaje == 0m)
        {
            return 0m;
        }

        // Rounding is away from zero, so the midpoint goes up: base 100.25 at 15 % is 15.0375,
        // which gives 15.04.
        return Math.Round(baseImponible * porcentaje / 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Lee y valida el % de IRPF escrito en pantalla: vacío es 0; si no es un número, es negativo o
    /// pasa de <see cref="PorcentajeMaximo"/>, no es válido y se devuelve el mensaje para el usuario.
    /// </summary>
    public static (bool Valido, decimal Porcentaje, string Mensaje) Leer(string? texto)
    {
        string entrada = (texto ?? "").Trim();

        // Sin % (un campo vacío) es válido y vale 0.
        if (entrada.Length == 0)
        {
            return (true, 0m, "");
        }

        // La coma decimal se convierte a punto para leer el número con la cultura invariable.
        if (!decimal.TryParse(entrada.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal porcentaje))
        {
            return (false, 0m, $"El % de IRPF («{entrada}») no es un número.");
        }
        if (porcentaje < 0m)
        {
            return (false, 0m, "El % de IRPF no puede ser negativo.");
        }
        // 100 itself is accepted. Only values above it are rejected.
        if (porcentaje > PorcentajeMaximo)
        {
            return (false, 0m, $"El % de IRPF no puede pasar de {PorcentajeMaximo:0}. ¿Has escrito {entrada} queriendo poner otra cosa?");
        }

        return (true, porcentaje, "");
    }

    /// <summary>La marca «se retiene»: lógica (TRUE/FALSE), numérica (distinto de cero) o «S»/«SI»/«SÍ»/«Y»/«YES»; en blanco es que no.</summary>
    private static bool EsSi(string? valor)
    {
        string normalizado = (valor ?? "").Trim();
        if (normalizado.Length == 0)
        {
            return false;
        }
        // bool.TryParse accepts "true" and "false" in any case, and it is tried before numbers.
        if (bool.TryParse(normalizado, out bool logico))
        {
            return logico;
        }
        // Any non-zero number counts as yes, for example "1" or "-1". "0" and "0,0" count as no.
        if (decimal.TryParse(normalizado.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal numero))
        {
            return numero != 0m;
        }
        return normalizado.Equals("S", StringComparison.OrdinalIgnoreCase) || normalizado.Equals("SI", StringComparison.OrdinalIgnoreCase)
            || normalizado.Equals("SÍ", StringComparison.OrdinalIgnoreCase) || normalizado.Equals("Y", StringComparison.OrdinalIgnoreCase)
            || normalizado.Equals("YES", StringComparison.OrdinalIgnoreCase);
    }

    private static decimal AImporte(string? texto)
    {
        // The % sign is removed and a comma becomes a point, so "15%" and "15,0" both give 15.
        // Unreadable text gives 0.
        return decimal.TryParse((texto ?? "").Trim().Replace("%", "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal valor) ? valor : 0m;
    }

    /// <summary>El % de IRPF máximo que se admite.</summary>
    public const decimal PorcentajeMaximo = 100m;
}
