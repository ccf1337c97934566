using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad
{
    /// <summary>
    /// Lo puro de la MATRIZ y la EVOLUCIÓN de centros. La matriz cruza las CUENTAS (recortadas a N
    /// dígitos) con los CENTROS; la evolución pone los centros por filas, los MESES por columnas y,
    /// al lado, el MISMO periodo del año anterior.
    ///
    /// En la evolución el mes de un centro es el de su fecha analítica, no el del asiento.
    /// </summary>
    public static class ReglasMatrizYEvolucion
    {
        /// <summary>Los dígitos que se ofrecen: 0 es la cuenta completa.</summary>
        public static readonly int[] DigitosQueSeOfrecen = new[] { 1, 2, 3, 4, 5, 0 };

        /// <summary>Los que salen por defecto.</summary>
        public const int DigitosPorDefecto = 3;

        /// <summary>El largo que no recorta nada — la cuenta completa tal cual.</summary>
        public const int LargoDeLaCuentaCompleta = 0;

        /// <summary>
        /// La llave de la MAYOR: la cuenta imputada recortada a N dígitos. Sin N (0) es ella entera.
        /// </summary>
        public static string LaCuentaRecortada(string cuenta, int digitos)
        {
            string llave = (cuenta ?? "").Trim();
            // A digit count of zero or less, or one not shorter than the code, returns the whole
            // trimmed code. Example: "62900012" with 3 gives "629".
            return digitos <= 0 || llave.Length <= digitos
                ? llave
                : llave.Substring(0, digitos);
        }

        /// <summary>Cómo se le llama en la página al recorte: la cuenta entera, o 5 dígitos, o 1.</summary>
        public static string ComoSeDiceElRecorte(int digitos)
        {
            return digitos <= 0
                ? LanguageService.T("Analitica.Regla.MatrizYEvolucion.1", "la cuenta completa")
                : digitos == 1
                    ? LanguageService.T("Analitica.Regla.MatrizYEvolucion.2", "1 dígito (el grupo: 6, 7…)")
                    : string.Format(CultureInfo.CurrentCulture,
                        LanguageService.T("Analitica.Regla.MatrizYEvolucion.3", "{0} dígitos"),
                        digitos.ToString(CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Las COLUMNAS de la matriz: los centros que de verdad aparecen en el rango, ordenados por
        /// código.
        /// </summary>
        public static List<string> LosCentrosQueSalen(IEnumerable<ImputacionConSuApunte> imputaciones)
        {
            // Case-insensitive, so "A01" and "a01" become one column; whichever spelling was added
            // first is the one kept.
            SortedSet<string> codigos = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ImputacionConSuApunte im in imputaciones ?? Enumerable.Empty<ImputacionConSuApunte>())
            {
                if (im == null) continue;
                string cod = (im.CodCentro ?? "").Trim();
                if (cod.Length > 0) codigos.Add(cod);
            }
            return codigos.ToList();
        }

        /// <summary>
        /// Las FILAS de la matriz: las cuentas (ya recortadas) que de verdad se han asentado, en el
        /// orden de código. Un rango sin nada da sin nada.
        /// </summary>
        public static List<string> LasCuentasQueSalen(IEnumerable<ImputacionConSuApunte> imputaciones, int digitos)
        {
            // Accounts are ordered ordinally and case-sensitively, while centres ignore case. Rows
            // and columns therefore follow different orders, and the cell ordering matches each.
            SortedSet<string> codigos = new SortedSet<string>(StringComparer.Ordinal);
            foreach (ImputacionConSuApunte im in imputaciones ?? Enumerable.Empty<ImputacionConSuApunte>())
            {
                if (im == null) continue;
                string cuenta = LaCuentaRecortada(im.CodCuenta, digitos);
                if (cuenta.Length > 0) codigos.Add(cuenta);
            }
            return codigos.ToList();
        }

        /// <summary>
        /// Las CELDAS de la matriz: una por cada par cuenta × centro que tiene algo, en los céntimos
        /// de LEER (<see cref="ReglasInformesDeAnalitica.ComoSeLee"/>) para que el total de la fila
        /// y el de la columna cuadren igual que la suma de las celdas a simple vista.
        /// </summary>
        public static List<CeldaDeMatriz> LasCeldasDeLaMatriz(IEnumerable<ImputacionConSuApunte> imputaciones, int digitos)
        {
            Dictionary<(string, string), (decimal Importe, int Cuantas)> agrupado =
                new Dictionary<(string, string), (decimal, int)>(ClaveSinMayusculas.Instancia);

            foreach (ImputacionConSuApunte im in imputaciones ?? Enumerable.Empty<ImputacionConSuApunte>())
            {
                if (im == null) continue;
                string centro = (im.CodCentro ?? "").Trim();
                string cuenta = LaCuentaRecortada(im.CodCuenta, digitos);
                // Entries with no centre or no account are dropped, so they never reach any cell
                // or total.
                if (centro.Length == 0 || cuenta.Length == 0) continue;
                (string, string) llave = (cuenta, centro);
                // For a missing key TryGetValue leaves the default (0, 0), so the first entry
                // starts the sum without a separate branch.
                agrupado.TryGetValue(llave, out (decimal Importe, int Cuantas) hasta);
                agrupado[llave] = (hasta.Importe + im.Importe, hasta.Cuantas + 1);
            }

            return agrupado
                .Select(x => new CeldaDeMatriz
                {
                    Fila = x.Key.Item1,
                    Columna = x.Key.Item2,
                    Importe = ReglasInformesDeAnalitica.ComoSeLee(x.Value.Importe),
                    Cuantas = x.Value.Cuantas,
                })
                .OrderBy(c => c.Fila, StringComparer.Ordinal)
                .ThenBy(c => c.Columna, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Las FILAS de la matriz, una por cada fila pedida (en el orden que venga) y con un importe
        /// en cada columna (mismo orden) y su total. Una fila sin nada en una columna lleva 0 en esa
        /// columna. <paramref name="comoSeLlamaLaFila"/> pone el nombre bonito.
        /// </summary>
        public static List<FilaDeMatriz> LasFilasDeLaMatriz(
            IEnumerable<CeldaDeMatriz> celdas,
            IEnumerable<string> lasFilas,
            IEnumerable<string> lasColumnas,
            Func<string, string> comoSeLlamaLaFila = null)
        {
            List<string> filas = (lasFilas ?? Enumerable.Empty<string>())
                .Select(f => (f ?? "").Trim()).Where(f => f.Length > 0).ToList();
            List<string> columnas = (lasColumnas ?? Enumerable.Empty<string>())
                .Select(c => (c ?? "").Trim()).Where(c => c.Length > 0).ToList();

            Dictionary<(string, string), CeldaDeMatriz> porCelda =
                new Dictionary<(string, string), CeldaDeMatriz>(ClaveSinMayusculas.Instancia);
            foreach (CeldaDeMatriz celda in celdas ?? Enumerable.Empty<CeldaDeMatriz>())
            {
                if (celda == null) continue;
                (string, string) llave = ((celda.Fila ?? "").Trim(), (celda.Columna ?? "").Trim());
                // Cells repeated under the same key (ignoring case and surrounding spaces) are
                // merged by adding amounts and counts, so duplicated input still fills one column
                // once.
                porCelda[llave] = porCelda.TryGetValue(llave, out CeldaDeMatriz hasta) && hasta != null
                    ? new CeldaDeMatriz
                    {
                        Fila = hasta.Fila,
                        Columna = hasta.Columna,
                        Importe = hasta.Importe + celda.Importe,
                        Cuantas = hasta.Cuantas + celda.Cuantas,
                    }
                    : celda;
            }

            List<FilaDeMatriz> resultado = new List<FilaDeMatriz>();
            foreach (string cuenta in filas)
            {
                List<decimal> importes = new List<decimal>();
                decimal totalDeLaFila = 0m;
                int cuantas = 0;
                foreach (string centro in columnas)
                {
                    decimal enLaCelda = 0m;
                    // The lookup goes through ClaveSinMayusculas, so a row or column that differs
                    // from the cell only in letter case still finds it.
                    if (porCelda.TryGetValue((cuenta, centro), out CeldaDeMatriz celda) && celda != null)
                    {
                        enLaCelda = celda.Importe;
                        cuantas += celda.Cuantas;
                    }
                    importes.Add(enLaCelda);
                    totalDeLaFila += enLaCelda;
                }
                resultado.Add(new FilaDeMatriz
                {
                    Clave = cuenta,
                    Nombre = comoSeLlamaLaFila == null ? cuenta : comoSeLlamaLaFila(cuenta),
                    Importes = importes,
                    Total = totalDeLaFila,
                    Cuantas = cuantas,
                });
            }
            return resultado;
        }

        /// <summary>Los TOTALES de cada columna (sus filas), en el orden de las columnas.</summary>
        public static List<decimal> LosTotalesDeLasColumnas(IEnumerable<FilaDeMatriz> filas, int cuantasColumnas)
        {
            // Starts with one zero per column. A negative count yields an empty list instead of
            // throwing.
            List<decimal> totales = new List<decimal>(new decimal[Math.Max(0, cuantasColumnas)]);
            foreach (FilaDeMatriz fila in filas ?? Enumerable.Empty<FilaDeMatriz>())
            {
                if (fila == null) continue;
                // Rows with fewer or more amounts than columns are neither padded nor rejected;
                // only the overlapping positions are added.
                for (int i = 0; i < totales.Count && i < fila.Importes.Count; i++)
                    totales[i] += fila.Importes[i];
            }
            return totales;
        }

        /// <summary>El total de todo (las filas y las columnas dicen la misma suma, o no cuadra).</summary>
        public static decimal ElTotalDeTodo(IEnumerable<FilaDeMatriz> filas)
        {
            return (filas ?? Enumerable.Empty<FilaDeMatriz>()).Where(f => f != null).Sum(f => f.Total);
        }

        /// <summary>
        /// Que las filas y las columnas cuadren: vacío si suman lo mismo; si no, el aviso con las
        /// dos sumas.
        /// </summary>
        public static string LaMatrizCuadra(IEnumerable<FilaDeMatriz> filas, IEnumerable<decimal> totalesDeColumna)
        {
            decimal porFilas = ElTotalDeTodo(filas);
            decimal porColumnas = (totalesDeColumna ?? Enumerable.Empty<decimal>()).Sum();
            // Exact decimal comparison. Both sides add the same rounded cell amounts, so any
            // difference points to a row or column mismatch, not to rounding.
            return porFilas == porColumnas
                ? ""
                : string.Format(CultureInfo.CurrentCulture,
                    LanguageService.T("Analitica.Regla.MatrizYEvolucion.4", "La matriz no cuadra: por filas suma {0} y por columnas {1}. Es un fallo del informe, no de la contabilidad."),
                    porFilas.ToString("N2", CultureInfo.CurrentCulture),
                    porColumnas.ToString("N2", CultureInfo.CurrentCulture));
        }

        /// <summary>El total de un centro (su columna entera) — el número que el usuario coteja contra sus papeles.</summary>
        public static decimal ElTotalDeUnCentro(IEnumerable<CeldaDeMatriz> celdas, string codCentro)
        {
            string centro = (codCentro ?? "").Trim();
            return (celdas ?? Enumerable.Empty<CeldaDeMatriz>())
                .Where(c => c != null && string.Equals((c.Columna ?? "").Trim(), centro, StringComparison.OrdinalIgnoreCase))
                .Sum(c => c.Importe);
        }

        /// <summary>
        /// Los MESES que sacan la evolución: todos los de <paramref name="desde"/> a <paramref name="hasta"/>
        /// (tengan o no algo — un mes sin gastos es un hueco que se ve, no algo que borrar). Como mucho
        /// 20 años: pasa más y algo se ha liado con las fechas.
        /// </summary>
        public static List<string> LosMesesQueSalen(DateTime desde, DateTime hasta)
        {
            List<string> meses = new List<string>();
            // A reversed range gives an empty list rather than an exception.
            if (hasta.Date < desde.Date) return meses;
            // Both ends are moved to day 1 so that AddMonths never clamps a day such as 31 and
            // each month gets exactly one key.
            DateTime mes = new DateTime(desde.Year, desde.Month, 1);
            DateTime ultimo = new DateTime(hasta.Year, hasta.Month, 1);
            // The counter caps the loop at 240 months (20 years); a wider range returns only its
            // first 240 keys instead of running on.
            for (int vueltas = 0; mes <= ultimo && vueltas++ < 240; mes = mes.AddMonths(1))
                meses.Add(LaClaveDelMes(mes));
            return meses;
        }

        /// <summary>La clave de un mes (la fecha manda): año("0000") + guion + mes("00").</summary>
        public static string LaClaveDelMes(DateTime fecha)
        {
            return fecha.Year.ToString("0000", CultureInfo.InvariantCulture) + "-"
                 + fecha.Month.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Cómo se lee un mes de la página en el idioma del usuario: el mes abreviado del idioma y
        /// los dos últimos dígitos del año, desde "2026-07". Una clave de otro tamaño vuelve tal cual.
        /// </summary>
        public static string ComoSeDiceElMes(string clave)
        {
            string c = (clave ?? "").Trim();
            // Only the exact "yyyy-MM" form is translated; any other text is returned unchanged
            // instead of raising an error.
            if (c.Length != 7 || c[4] != '-') return c;
            if (!int.TryParse(c.Substring(0, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out int año)) return c;
            if (!int.TryParse(c.Substring(5, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int mes)) return c;
            if (mes < 1 || mes > 12) return c;
            // The year is printed as two digits, for example "2026-07" becomes the local
            // abbreviation for July plus "26".
            return CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(mes) + " "
                 + (año % 100).ToString("00", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Las CELDAS de la evolución: una por cada par centro × mes que tiene algo, con la
        /// <b>FECHA ANALÍTICA</b> (el mes que trabaja el centro, no el del asiento) y los importes
        /// en los céntimos de LEER.
        /// </summary>
        public static List<CeldaDeMatriz> LasCeldasDeLaEvolucion(IEnumerable<ImputacionConSuApunte> imputaciones)
        {
            Dictionary<(string, string), (decimal Importe, int Cuantas)> agrupado =
                new Dictionary<(string, string), (decimal, int)>(ClaveSinMayusculas.Instancia);

            foreach (ImputacionConSuApunte im in imputaciones ?? Enumerable.Empty<ImputacionConSuApunte>())
            {
                if (im == null) continue;
                string centro = (im.CodCentro ?? "").Trim();
                if (centro.Length == 0) continue;
                string mes = LaClaveDelMes(im.FechaAnalitica);
                (string, string) llave = (centro, mes);
                agrupado.TryGetValue(llave, out (decimal Importe, int Cuantas) hasta);
                agrupado[llave] = (hasta.Importe + im.Importe, hasta.Cuantas + 1);
            }

            return agrupado
                .Select(x => new CeldaDeMatriz
                {
                    Fila = x.Key.Item1,
                    Columna = x.Key.Item2,
                    Importe = ReglasInformesDeAnalitica.ComoSeLee(x.Value.Importe),
                    Cuantas = x.Value.Cuantas,
                })
                .OrderBy(c => c.Fila, StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.Columna, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// El MISMO periodo del AÑO ANTERIOR: los mismos días un año antes. Un 7 febrero–7 agosto
        /// compara esos mismos días del año pasado, no "el año pasado entero".
        /// </summary>
        public static (DateTime Desde, DateTime Hasta) ElMismoPeriodoDelAnoAnterior(DateTime desde, DateTime hasta)
        {
            // AddYears clamps 29 February to 28 February when the earlier year is not a leap year.
            return (desde.Date.AddYears(-1), hasta.Date.AddYears(-1));
        }

        /// <summary>
        /// La diferencia de un centro contra el mismo periodo del año anterior: el total del año
        /// anterior y en qué medida ha variado (en porcentaje). Negativa si ha gastado menos. Si el
        /// año anterior no tenía nada, no se calcula.
        /// </summary>
        public static LoDelAnoAnterior ComoVaContraElAnoAnterior(decimal ahora, decimal antes)
        {
            // With nothing in the earlier period no percentage is computed: Diferencia stays null,
            // and the label is "nuevo" when there is a current amount, or empty when both are
            // zero.
            if (antes == 0m)
                return ahora == 0m
                    ? new LoDelAnoAnterior { Total = 0m, Diferencia = null, ComoSeDice = "" }
                    : new LoDelAnoAnterior { Total = 0m, Diferencia = null, ComoSeDice = LanguageService.T("Analitica.Regla.MatrizYEvolucion.5", "nuevo") };
            // The divisor is the absolute value of the earlier total, so the sign always shows the
            // direction of change even when that total is negative. Example: antes -200, ahora
            // -100 gives (-100 + 200) / 200 * 100 = +50.0.
            decimal porciento = Math.Round((ahora - antes) / Math.Abs(antes) * 100m, 1, MidpointRounding.AwayFromZero);
            // A zero current total against a non-zero earlier one always gives -100.0; it is shown
            // as "sin movimiento" rather than as a percentage.
            return ahora == 0m
                ? new LoDelAnoAnterior { Total = antes, Diferencia = porciento, ComoSeDice = LanguageService.T("Analitica.Regla.MatrizYEvolucion.6", "sin movimiento") }
                : new LoDelAnoAnterior { Total = antes, Diferencia = porciento, ComoSeDice = (porciento > 0 ? "+" : "") + porciento.ToString("N1", CultureInfo.CurrentCulture) + " %" };
        }

        /// <summary>
        /// Las FILAS de la evolución, cada una con su COMPARACIÓN contra el mismo periodo del año
        /// anterior. Un centro que solo tiene movimiento en uno de los dos años sale en cero en el otro.
        /// </summary>
        public static List<(FilaDeMatriz Fila, LoDelAnoAnterior DelAnoAnterior)> LasFilasDeLaEvolucion(
            IEnumerable<ImputacionConSuApunte> deAhora,
            IEnumerable<ImputacionConSuApunte> delAnoAnterior,
            IEnumerable<string> losMeses,
            Func<string, string> comoSeLlamaElCentro = null)
        {
            List<CeldaDeMatriz> ahora = LasCeldasDeLaEvolucion(deAhora);
            List<string> losCentros = LosCentrosQueSalen(deAhora);
            List<string> meses = (losMeses ?? Enumerable.Empty<string>()).ToList();
            Dictionary<string, decimal> losDeAntes = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (ImputacionConSuApunte im in delAnoAnterior ?? Enumerable.Empty<ImputacionConSuApunte>())
            {
                if (im == null) continue;
                string centro = (im.CodCentro ?? "").Trim();
                if (centro.Length == 0) continue;
                losDeAntes.TryGetValue(centro, out decimal hasta);
                losDeAntes[centro] = hasta + im.Importe;
                // Centres that only appear in the earlier year are added as rows, so their current
                // months all show 0 and the comparison reads as "sin movimiento".
                if (!losCentros.Contains(centro, StringComparer.OrdinalIgnoreCase)) losCentros.Add(centro);
            }
            // El orden de los centros se recalcula con los que salen DEL AÑO ANTERIOR también.
            losCentros = losCentros.OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();

            // Month columns come from the caller's list, not from the cells. Cells in months
            // outside that list add nothing to the row or its total.
            List<FilaDeMatriz> filas = LasFilasDeLaMatriz(ahora, losCentros, meses, comoSeLlamaElCentro);
            List<(FilaDeMatriz, LoDelAnoAnterior)> resultado = new List<(FilaDeMatriz, LoDelAnoAnterior)>();
            foreach (FilaDeMatriz fila in filas)
            {
                // Earlier-year sums are collected raw and passed through ComoSeLee only here, once
                // per centre, while the current side was rounded per month cell. The two totals
                // can therefore differ slightly from a plain sum of the same entries.
                decimal elAnoAnterior = losDeAntes.TryGetValue(fila.Clave, out decimal delAno)
                    ? ReglasInformesDeAnalitica.ComoSeLee(delAno) : 0m;
                LoDelAnoAnterior comparacion = ComoVaContraElAnoAnterior(fila.Total, elAnoAnterior);
                resultado.Add((fila, comparacion));
            }
            return resultado;
        }

        /// <summary>
        /// El resumen de la matriz: cuántas cuentas, a qué recorte, y cuántos centros con movimiento.
        /// </summary>
        public static string ComoSeDiceLaMatriz(int cuantasCuentas, int cuantosCentros, int digitos)
        {
            // Zero accounts or zero centres means no cell can exist, so the single "nothing found"
            // text is shown instead of the count summary.
            if (cuantasCuentas == 0 || cuantosCentros == 0)
                return LanguageService.T("Analitica.Regla.MatrizYEvolucion.7", "No hay ni una imputación con centro y cuenta en estas fechas.");
            return string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.MatrizYEvolucion.8", "{0} cuenta(s) a {1} × {2} centro(s) con movimiento."),
                cuantasCuentas.ToString(CultureInfo.CurrentCulture),
                ComoSeDiceElRecorte(digitos),
                cuantosCentros.ToString(CultureInfo.CurrentCulture));
        }

        /// <summary>El resumen de la evolución (cuántos centros y contra qué año se compara).</summary>
        public static string ComoSeDiceLaEvolucion(DateTime desde, DateTime hasta, int cuantosCentros)
        {
            (DateTime añoPasadoDesde, DateTime añoPasadoHasta) = ElMismoPeriodoDelAnoAnterior(desde, hasta);
            return string.Format(CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.MatrizYEvolucion.9", "{0} centro(s), comparados con el MISMO periodo del año anterior ({1} – {2})."),
                cuantosCentros.ToString(CultureInfo.CurrentCulture),
                añoPasadoDesde.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture),
                añoPasadoHasta.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Clave (texto, texto) sin mayúsculas: los códigos pueden venir con distintas mayúsculas
        /// según su origen.
        /// </summary>
        private sealed class ClaveSinMayusculas : IEqualityComparer<(string, string)>
        {
            public static readonly ClaveSinMayusculas Instancia = new ClaveSinMayusculas();

            public bool Equals((string, string) x, (string, string) y)
            {
                // A null code and an empty one count as different here, yet both hash as empty.
                // That is only consistent because callers trim to non-null strings first.
                return string.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode((string, string) c)
            {
                return HashCode.Combine(
                    StringComparer.OrdinalIgnoreCase.GetHashCode(c.Item1 ?? ""),
                    StringComparer.OrdinalIgnoreCase.GetHashCode(c.Item2 ?? ""));
            }
        }
    }
}
