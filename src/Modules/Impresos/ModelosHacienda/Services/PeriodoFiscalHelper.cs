/*
 * Maps AEAT period codes to inclusive date ranges and provides the period lists a selector can
 * show. Meses holds the twelve months "01" to "12" followed by the quarters "1T" to "4T", and
 * MesesConAnyoCompleto copies it and appends "0A" for the whole year. ObtenerRangoFechas turns a
 * year and one of those codes into its first and last day, both at midnight.
 */
using System.Collections.Generic;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Services;

/// <summary>
/// Períodos AEAT y sus fechas de inicio/fin para reutilizar en generación y consultas.
/// </summary>
public static class PeriodoFiscalHelper
{
    public static readonly IReadOnlyList<PeriodoOpcion> Meses = new List<PeriodoOpcion>
    {
        new("01", "Enero"),
        new("02", "Febrero"),
        new("03", "Marzo"),
        new("04", "Abril"),
        new("05", "Mayo"),
        new("06", "Junio"),
        new("07", "Julio"),
        new("08", "Agosto"),
        new("09", "Septiembre"),
        new("10", "Octubre"),
        new("11", "Noviembre"),
        new("12", "Diciembre"),
        new("1T", "1er Trimestre"),
        new("2T", "2º Trimestre"),
        new("3T", "3er Trimestre"),
        new("4T", "4º Trimestre")
    };

    /// <summary>
    /// Static fields initialise in declaration order, so Meses is already set when this runs;
    /// moving this field above Meses would hand null to the List constructor and throw.
    /// </summary>
    public static readonly IReadOnlyList<PeriodoOpcion> MesesConAnyoCompleto = BuildMesesConAnyoCompleto();

    private static List<PeriodoOpcion> BuildMesesConAnyoCompleto()
    {
        var list = new List<PeriodoOpcion>(Meses) { new("0A", "Año completo") };
        return list;
    }

    public static (DateTime Desde, DateTime Hasta) ObtenerRangoFechas(int ejercicio, string codigoPeriodo)
    {
        if (ejercicio < 1900 || ejercicio > 3000)
            throw new ArgumentException("Ejercicio no válido: " + ejercicio);

        // Codes are matched exactly and case-sensitively, so "1t" or "1" falls through to the
        // exception.
        switch (codigoPeriodo)
        {
            case "01": return Mes(ejercicio, 1);
            case "02": return Mes(ejercicio, 2);
            case "03": return Mes(ejercicio, 3);
            case "04": return Mes(ejercicio, 4);
            case "05": return Mes(ejercicio, 5);
            case "06": return Mes(ejercicio, 6);
            case "07": return Mes(ejercicio, 7);
            case "08": return Mes(ejercicio, 8);
            case "09": return Mes(ejercicio, 9);
            case "10": return Mes(ejercicio, 10);
            case "11": return Mes(ejercicio, 11);
            case "12": return Mes(ejercicio, 12);

            // A quarter ends on the last day of its third month, so 1T of 2024 gives 1 January to
            // 31 March.
            case "1T": return (new DateTime(ejercicio, 1, 1), UltimoDiaDelMes(ejercicio, 3));
            case "2T": return (new DateTime(ejercicio, 4, 1), UltimoDiaDelMes(ejercicio, 6));
            case "3T": return (new DateTime(ejercicio, 7, 1), UltimoDiaDelMes(ejercicio, 9));
            case "4T": return (new DateTime(ejercicio, 10, 1), UltimoDiaDelMes(ejercicio, 12));

            case "0A": return (new DateTime(ejercicio, 1, 1), new DateTime(ejercicio, 12, 31));

            default:
                throw new ArgumentException("Código de periodo AEAT no reconocido: " + codigoPeriodo);
        }
    }

    private static (DateTime, DateTime) Mes(int ejercicio, int mes)
    {
        return (new DateTime(ejercicio, mes, 1), UltimoDiaDelMes(ejercicio, mes));
    }

    private static DateTime UltimoDiaDelMes(int ejercicio, int mes)
    {
        // DaysInMonth accounts for leap years: month 2 gives day 29 in 2024 and day 28 in 2023.
        return new DateTime(ejercicio, mes, DateTime.DaysInMonth(ejercicio, mes));
    }
}

public sealed class PeriodoOpcion
{
    public string Codigo { get; }
    public string Etiqueta { get; }

    public PeriodoOpcion(string codigo, string etiqueta)
    {
        Codigo = codigo;
        Etiqueta = etiqueta;
    }

    /// <summary>
    /// Returning the label makes a list of these objects display "Marzo" rather than "03".
    /// </summary>
    public override string ToString() => Etiqueta;
}
