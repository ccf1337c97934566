using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Reglas de la fecha analítica de un apunte, que convive con la FechaAsiento.
/// La fecha analítica es la que manda en los informes analíticos. La FechaAsiento sigue
/// mandando en el diario.
///
/// Aquí vive lo que no es SQL ni pantalla: la regla del "vacío = igual al asiento", la
/// búsqueda de qué asientos hay que mirar al leer un periodo, la validación de la fecha tal y
/// como la teclea el usuario y los avisos.
/// </summary>
public static class ReglasFechaAnalitica
{
    /// <summary>
    /// Nombre de la columna que guarda la fecha analítica de un apunte.
    /// </summary>
    public const string Columna = "FechaAnalitica";

    /// <summary>
    /// Amplía el intervalo desde/hasta, tomado por días, hasta abarcar todas las fechas de
    /// asiento recibidas.
    /// </summary>
    public static (DateTime inicio, DateTime fin) LosAsientosQueHayQueLeer(
        DateTime desde, DateTime hasta, IEnumerable<DateTime> fechasDeAsiento)
    {
        // Both ends are truncated to the day, so a range given with times still covers whole days;
        // e.g. hasta 31/03 18:00 becomes 31/03.
        var inicio = desde.Date;
        var fin    = hasta.Date;

        // A null list of entry dates leaves the range as desde/hasta; dates already inside it
        // change nothing.
        foreach (var f in fechasDeAsiento ?? Enumerable.Empty<DateTime>())
        {
            if (f.Date < inicio) inicio = f.Date;
            if (f.Date > fin)    fin    = f.Date;
        }

        return (inicio, fin);
    }

    /// <summary>
    /// La fecha a la que el apunte se analitiza: la fecha analítica si la hay y, si no, la del
    /// asiento, siempre sin hora.
    /// </summary>
    public static DateTime LaQueManda(DateTime fechaAsiento, DateTime? fechaAnalitica) =>
        fechaAnalitica?.Date ?? fechaAsiento.Date;

    /// <summary>
    /// Lo que hay que escribir en FechaAnalitica. null cuando no hay fecha analítica o cuando
    /// cae el mismo día que el asiento, que es el caso en que la columna se deja vacía; la
    /// comparación es de días, no de instantes.
    /// </summary>
    public static DateTime? LaQueSeGuarda(DateTime fechaAsiento, DateTime? fechaAnalitica) =>
        fechaAnalitica is DateTime f && f.Date != fechaAsiento.Date ? f.Date : null;

    /// <summary>
    /// Los avisos que corresponden a una fecha analítica distinta de la del asiento: otro
    /// ejercicio y mes ya repartido. Sin fecha analítica que guardar no hay avisos.
    /// </summary>
    public static List<AvisoDeLaFechaAnalitica> LoQueHayQueAvisar(
        DateTime fechaAsiento, DateTime? fechaAnalitica, bool ElMesYaEstaRepartido)
    {
        var r = new List<AvisoDeLaFechaAnalitica>();

        // Same-day or missing analytic dates give no warnings, even when the month is already
        // distributed.
        if (LaQueSeGuarda(fechaAsiento, fechaAnalitica) is not DateTime analitica) return r;

        // Only the calendar year is compared: an entry dated 31/12/2024 with analytic date
        // 01/01/2025 warns, one dated 01/01 with analytic 31/12 of the same year does not.
        if (analitica.Year != fechaAsiento.Year) r.Add(AvisoDeLaFechaAnalitica.OtroEjercicio);
        if (ElMesYaEstaRepartido)                r.Add(AvisoDeLaFechaAnalitica.MesYaRepartido);
        return r;
    }

    /// <summary>
    /// Lo que entra y lo que sale del periodo desde/hasta por la fecha analítica: entra el
    /// importe cuyo asiento es de fuera pero cuya analítica cae dentro, y sale el importe cuyo
    /// asiento es del periodo pero cuya analítica cae fuera.
    /// </summary>
    public static LoDeOtrosPeriodos LaDiferencia(
        IEnumerable<ImputacionConSusFechas> imputaciones, DateTime desde, DateTime hasta)
    {
        decimal entra = 0, sale = 0;

        // Null input yields zero in and zero out.
        foreach (var (fechaAsiento, laAnalitica, importe) in imputaciones
                     ?? Enumerable.Empty<ImputacionConSusFechas>())
        {
            // Both bounds are inclusive and compared by day, so hasta 31/03 includes everything
            // dated 31/03 whatever its time.
            var deOrigen = fechaAsiento.Date >= desde.Date && fechaAsiento.Date <= hasta.Date;
            var hacia    = laAnalitica.Date  >= desde.Date && laAnalitica.Date  <= hasta.Date;

            // Amounts inside on both dates, or outside on both, move nothing; e.g. entry in
            // February, analytic date in March, period March: in. Period February: out.
            if (hacia && !deOrigen)      entra += importe;   // cuenta para el periodo sin ser un movimiento del diario
            else if (deOrigen && !hacia) sale  += importe;   // es del periodo y la analítica lo manda a otro
        }

        // Amounts are summed with their sign, so a negative amount can make Entra or Sale
        // negative.
        return new LoDeOtrosPeriodos { Entra = entra, Sale = sale };
    }

    /// <summary>
    /// La fecha como se enseña en pantalla, dd/MM/yyyy, o "" si no hay fecha.
    /// </summary>
    public static string ComoSeEnsena(DateTime? fecha) =>
        fecha?.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture) ?? "";

    /// <summary>
    /// Interpreta la fecha tecleada. Un texto vacío se entiende y deja la fecha en null; un
    /// texto que no es fecha, o un año fuera de 1900–2100, no se entiende.
    /// </summary>
    public static bool SeEntiende(string texto, out DateTime? fecha)
    {
        fecha = null;
        // Null is treated like empty text and counts as understood with no date.
        var t = (texto ?? "").Trim();
        if (t.Length == 0) return true;

        // Parsing follows the current culture, so the same text can give a different day on a
        // machine with another regional setting.
        if (!DateTime.TryParse(t, CultureInfo.CurrentCulture, DateTimeStyles.None, out var f))
            return false;

        // Ni fechas imposibles fuera de 1900–2100.
        if (f.Year < 1900 || f.Year > 2100) return false;

        // Any time typed with the date is dropped.
        fecha = f.Date;
        return true;
    }
}

/// <summary>
/// Lo que la fecha analítica mete en un periodo y lo que saca de él.
/// </summary>
public sealed class LoDeOtrosPeriodos
{
    /// <summary>Importe cuyo asiento es de otro periodo pero cuya analítica lo trae a este.</summary>
    public decimal Entra { get; init; }   // cuenta en este periodo sin ser un movimiento del diario

    /// <summary>Importe cuyo asiento es de este periodo pero cuya analítica lo lleva a otro.</summary>
    public decimal Sale { get; init; }    // es del periodo y la analítica lo manda a otro

    /// <summary>
    /// In and out are checked separately: equal amounts that cancel in the reports still count as
    /// something.
    /// </summary>
    public bool HayAlgo => Entra != 0 || Sale != 0;

    /// <summary>
    /// Lo que dicen los informes del periodo: lo imputado en él, más lo que entra y menos lo
    /// que sale.
    /// </summary>
    public decimal LoQueDicenLosInformes(decimal imputadoEnElPeriodo) => imputadoEnElPeriodo + Entra - Sale;
}

/// <summary>
/// Una imputación con sus dos fechas, la del asiento y la analítica, y su importe.
/// </summary>
public readonly record struct ImputacionConSusFechas(
    DateTime FechaAsiento, DateTime FechaAnalitica, decimal Importe);
