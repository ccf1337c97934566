using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolvaDor.Shared.Contabilidad
{
    /// <summary>
    /// El reparto de la analítica en varios meses.
    ///
    /// 1 —o nada— significa que el importe va entero al mes de inicio. Por encima, el
    /// importe se parte en partes iguales, una por mes, desde el mes de inicio.
    ///
    /// Las partes se redondean a céntimo y la última se lleva la diferencia: así la
    /// suma vuelve a ser el importe.
    /// </summary>
    public static class ReglasRepartoEnMeses
    {
        /// <summary>El nombre de la columna en la tabla.</summary>
        public const string Columna = "MesesAnalitica";

        /// <summary>El número máximo de meses de un reparto.</summary>
        public const int ElMaximo = 60;

        /// <summary>Cuántos meses reparte una fila: nada, 0 o 1 significa «este mes, entero».</summary>
        public static int LosQueValen(int? meses)
        {
            // Null, 0, 1 and negatives all give 1; anything above ElMaximo is clamped, so 75 gives
            // 60.
            return meses.HasValue && meses.Value > 1 ? Math.Min(meses.Value, ElMaximo) : 1;
        }

        /// <summary>
        /// Si el número que ha escrito cabe: un número de meses entre 1 y
        /// <see cref="ElMaximo"/>. Vacío también cabe y vale 1; una letra, no.
        /// </summary>
        public static bool SeEntiende(string texto, out int meses)
        {
            meses = 1;
            string t = (texto ?? "").Trim();
            if (t.Length == 0)
                return true;
            // NumberStyles.None rejects signs, spaces inside and separators, so "-3" and "1.5"
            // fail rather than being read as numbers; on failure meses stays 1.
            if (!int.TryParse(t, NumberStyles.None, CultureInfo.CurrentCulture, out int n))
                return false;
            if (n < 1 || n > ElMaximo)
                return false;
            meses = n;
            return true;
        }

        /// <summary>
        /// Cómo se ENSEÑA el reparto en un cuadro: vacío si es el mes de siempre, el
        /// número de meses en otro caso.
        /// </summary>
        public static string ComoSeEnsena(int meses)
        {
            return meses <= 1 ? "" : meses.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Las fechas de cada mes de un reparto: el mismo día del inicio en cada mes;
        /// si el mes es más corto, su último día.
        /// </summary>
        public static List<DateTime> LasFechas(DateTime inicio, int meses)
        {
            DateTime desde = inicio.Date;
            // AddMonths keeps the day and moves it back to the month's last day when needed: 31
            // January over 3 months gives 31 Jan, 28 or 29 Feb, 31 Mar. Each date comes from the
            // start, so one short month does not shift the later ones.
            return Enumerable.Range(0, LosQueValen(meses))
                .Select(desde.AddMonths).ToList();
        }

        /// <summary>
        /// Las partes de UNA imputación: iguales, a céntimo, con la última cargando la
        /// diferencia. Devuelve también la fecha de cada parte. Sin fecha de inicio, con
        /// un solo mes o si la imputación es de un reparto, va entera en una parte.
        /// </summary>
        public static List<(ImputacionAnalitica Fila, DateTime? Fecha)> LasPartes(
            ImputacionAnalitica imputacion, DateTime? inicio, int meses)
        {
            int partes = LosQueValen(meses);
            // A row that already comes from a spread is never cut again, nor is one with no start
            // date; it keeps its full amount in a single part.
            if (!inicio.HasValue || partes == 1 || imputacion.Origen == OrigenDeLaImputacion.Reparto)
                return new List<(ImputacionAnalitica Fila, DateTime? Fecha)>
                {
                    (ConOtroImporte(imputacion, imputacion.Importe, inicio?.Date), inicio?.Date)
                };

            // Each part is rounded to the cent, half away from zero, and the last part takes
            // whatever is left so the parts add up exactly: 100 over 3 gives 33.33, 33.33, 33.34.
            decimal cada = Math.Round(imputacion.Importe / partes, 2, MidpointRounding.AwayFromZero);
            var resultado = new List<(ImputacionAnalitica Fila, DateTime? Fecha)>();
            List<DateTime> fechas = LasFechas(inicio.Value, partes);
            for (int i = 0; i < partes; i++)
            {
                decimal importe = i < partes - 1 ? cada : imputacion.Importe - cada * (partes - 1);
                resultado.Add((ConOtroImporte(imputacion, importe, fechas[i]), fechas[i]));
            }
            return resultado;
        }

        /// <summary>
        /// Juntar en UNA fila las partes de un mismo (eje, centro, origen, regla,
        /// plantilla), sumando sus importes. Las filas de un reparto se dejan fuera.
        /// </summary>
        public static List<ImputacionAnalitica> Juntadas(IEnumerable<ImputacionAnalitica> filas)
        {
            // Spread rows are dropped, not merged; eje and centro are compared trimmed and
            // case-insensitively, so "a1 " and "A1" join.
            return (filas ?? Enumerable.Empty<ImputacionAnalitica>())
                .Where(i => i != null && i.Origen != OrigenDeLaImputacion.Reparto)
                .GroupBy(i => (
                    Eje: (i.CodEje ?? "").Trim().ToUpperInvariant(),
                    Centro: (i.CodCentro ?? "").Trim().ToUpperInvariant(),
                    i.Origen,
                    i.IdRegla,
                    i.IdPlantilla))
                .Select(g =>
                {
                    // The merged row takes every other field from the first part, and its date is
                    // kept as that part's date because null is passed.
                    ImputacionAnalitica primera = g.First();
                    return ConOtroImporte(primera, g.Sum(i => i.Importe), null);
                })
                .ToList();
        }

        /// <summary>
        /// Si ya están escritas las fechas de un reparto de <paramref name="meses"/>
        /// meses desde <paramref name="inicio"/>.
        /// </summary>
        public static bool EstanComoDice(IEnumerable<DateTime> fechas, DateTime inicio, int meses)
        {
            // Duplicates and time of day are ignored and order does not matter, but an extra or
            // missing month makes the check false.
            return (fechas ?? Enumerable.Empty<DateTime>()).Select(f => f.Date).Distinct().OrderBy(f => f)
                .SequenceEqual(LasFechas(inicio, meses));
        }

        /// <summary>
        /// Lo que hay que AVISAR cuando se va a repartir en meses: con un solo mes, los
        /// avisos de siempre; con más, si algún mes cae en otro ejercicio y si algún
        /// mes ya está repartido.
        /// </summary>
        public static List<AvisoDeLaFechaAnalitica> LoQueHayQueAvisar(
            DateTime fechaAsiento, DateTime inicio, int meses, bool algunMesYaEstaRepartido)
        {
            if (LosQueValen(meses) == 1)
                return ReglasFechaAnalitica.LoQueHayQueAvisar(fechaAsiento, inicio, algunMesYaEstaRepartido);

            List<AvisoDeLaFechaAnalitica> avisos = new List<AvisoDeLaFechaAnalitica>();
            // Another fiscal year means any month whose calendar year differs from the entry's
            // year; a 12-month spread starting after January always triggers it.
            if (LasFechas(inicio, meses).Any(f => f.Year != fechaAsiento.Year))
                avisos.Add(AvisoDeLaFechaAnalitica.OtroEjercicio);
            if (algunMesYaEstaRepartido)
                avisos.Add(AvisoDeLaFechaAnalitica.MesYaRepartido);
            return avisos;
        }

        private static ImputacionAnalitica ConOtroImporte(ImputacionAnalitica i, decimal importe, DateTime? fecha)
        {
            // A new row is built so the original is left unchanged; a null date keeps the row's
            // own analytic date.
            return new ImputacionAnalitica
            {
                FechaAnalitica = fecha ?? i.FechaAnalitica,
                CodEje = i.CodEje,
                CodCentro = i.CodCentro,
                Importe = importe,
                Porcentaje = i.Porcentaje,
                Origen = i.Origen,
                IdRegla = i.IdRegla,
                Unidades = i.Unidades,
                IdReparto = i.IdReparto,
                IdPlantilla = i.IdPlantilla,
                CentroOrigenDelReparto = i.CentroOrigenDelReparto
            };
        }
    }

    /// <summary>
    /// Un reparto periódico: se repite cada cierto tiempo.
    /// </summary>
    public sealed class RepartoPeriodico
    {
        public int IdDefinicion { get; init; }
        /// <summary>Cómo reparte.</summary>
        public ComoRepartePeriodico Como { get; init; }
        /// <summary>El eje del reparto.</summary>
        public string CodEje { get; init; } = "";
        public int Orden { get; init; }
        public string Nombre { get; init; } = "";
        /// <summary>Cada cuánto se reparte.</summary>
        public FrecuenciaDelReparto Frecuencia { get; init; }
        /// <summary>El centro de origen del reparto.</summary>
        public string CodCentroOrigen { get; init; } = "";
        public int IdPlantilla { get; init; }
        public bool Activo { get; init; } = true;
        /// <summary>
        /// Las cuentas asociadas al reparto.
        /// </summary>
        public string Cuentas { get; init; } = "";
    }

    /// <summary>
    /// Lo que tiene un centro en un eje: su importe y su estado.
    /// </summary>
    public sealed class LoQueTieneUnCentro
    {
        public string CodEje { get; init; } = "";
        public string CodCentro { get; init; } = "";
        public decimal Importe { get; init; }
        /// <summary>Si es un centro común.</summary>
        public bool EsComun { get; init; }
        /// <summary>Si el centro está dado de baja.</summary>
        public bool EstaDeBaja { get; init; }
    }

    /// <summary>
    /// Una línea del diario que ya tiene analítica imputada.
    /// </summary>
    public sealed class FilaImputada
    {
        public DateTime FechaAsiento { get; init; }
        /// <summary>La del mes al que va el importe. Si no se da, es la del asiento.</summary>
        public DateTime FechaAnalitica { get => _fechaAnalitica ?? FechaAsiento; init => _fechaAnalitica = value; }
        private readonly DateTime? _fechaAnalitica;
        public int Asiento { get; init; }
        public int Apunte { get; init; }
        public string Seccion { get; init; } = "";
        public string CodCuenta { get; init; } = "";
        public string CodEje { get; init; } = "";
        public string CodCentro { get; init; } = "";
        public decimal Importe { get; init; }
    }

    /// <summary>Un trozo de un reparto: de un centro a otro, con importe, porcentaje y unidades.</summary>
    public sealed class TrozoDeUnReparto
    {
        public int IdDefinicion { get; init; }
        public string CodCentroOrigen { get; init; } = "";
        public string CodCentroDestino { get; init; } = "";
        public decimal Importe { get; init; }
        public decimal Porcentaje { get; init; }
        public decimal Unidades { get; init; }
    }
}
