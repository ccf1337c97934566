using System;
using System.Collections.Generic;

using System.Linq;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad
{
    /// <summary>
    /// Las reglas de los presupuestos por centro de coste: lo que entra, lo que sale, lo que no puede
    /// entrar y lo que la realidad cuenta para poder compararlos (el informe I6).
    ///
    /// 1) El SIGNO. Los gastos van en NEGATIVO y los ingresos en POSITIVO. Si alguien teclea un gasto en
    ///    positivo, se guarda en negativo según lo que sea la línea del presupuesto.
    ///
    /// 2) Los DOCE MESES. El anual se reparte por doceavos redondeados a céntimos y el resto va a DICIEMBRE.
    ///
    /// 3) Que CUADREN LOS DOCE CONTRA EL ANUAL. Si no, el informe compara el real de un mes contra un
    ///    presupuesto de ese mes que no es el que el usuario ha puesto.
    ///
    /// 4) LA DUPLICIDAD. Un centro se presupuesta entero o por cuentas, no de las dos maneras a la vez.
    ///
    /// Todo lo de signos y meses va en importes en euros y con dos decimales.
    /// </summary>
    public static class ReglasPresupuestos
    {
        /// <summary>La versión por defecto cuando sólo hay una.</summary>
        public const int VersionPorDefecto = 1;

        /// <summary>El centro entero, que en la tabla se guarda como CADENA VACÍA (y no como NULL).</summary>
        public const string ElCentroEntero = "";

        // ------------------------------------------------------------------
        // Signos. Los presupuestos guardan GASTO en negativo e INGRESO en positivo.

        /// <summary>
        /// El signo con el que se guarda un importe según lo que sea la línea del presupuesto: un gasto va
        /// en NEGATIVO y un ingreso en POSITIVO, y da igual cómo lo haya tecleado el usuario, que a menudo
        /// teclea el gasto en positivo porque es lo natural («el presupuesto es 5.000 €»).
        /// </summary>
        public static decimal ComoSeGuarda(decimal tecleado, QueEsLaLineaDelPresupuesto que)
        {
            // Any account type other than Ingreso is stored as an expense, so a new enum value
            // would be saved as negative.
            return que == QueEsLaLineaDelPresupuesto.Ingreso
                ? Math.Abs(tecleado)      // el ingreso, siempre positivo
                : -Math.Abs(tecleado);    // el gasto, siempre negativo
        }

        /// <summary>Lo que se le enseña al usuario: el gasto en positivo, como se pide.</summary>
        public static decimal ComoSeTeclea(decimal guardado)
        {
            return Math.Abs(guardado);
        }

        /// <summary>
        /// Lo que es una línea del presupuesto MIRANDO EL SIGNO con el que se guardó: negativo es gasto,
        /// cero o positivo es ingreso.
        /// </summary>
        public static QueEsLaLineaDelPresupuesto QueEs(decimal guardado)
        {
            // Zero counts as income. A line of all zeros is therefore read as income when its type
            // is worked out again from the sign.
            return guardado < 0m
                ? QueEsLaLineaDelPresupuesto.Gasto
                : QueEsLaLineaDelPresupuesto.Ingreso;
        }

        /// <summary>
        /// Lo que es una cuenta: ingreso o gasto según su clase, o lo que diga quien la mete si no se sabe.
        /// </summary>
        public static QueEsLaLineaDelPresupuesto QueEsLaCuenta(string cuenta, QueEsLaLineaDelPresupuesto siNoSeSabe = QueEsLaLineaDelPresupuesto.Gasto)
        {
            int tipo = ReglasInformesDeAnalitica.EsIngresoGastoOOtra(cuenta);  // >0 ingreso, <0 gasto, 0 otra cosa
            if (tipo > 0) return QueEsLaLineaDelPresupuesto.Ingreso;
            if (tipo < 0) return QueEsLaLineaDelPresupuesto.Gasto;

            // Si la cuenta no es ni de ingreso ni de gasto, se deja lo que mande el que la está metiendo.
            return siNoSeSabe;
        }

        /// <summary>
        /// Lo que es una línea del presupuesto EN PALABRAS, para poder decírselo al usuario cuando en la
        /// matriz hay una cuenta al revés de su clase.
        /// </summary>
        public static string ComoSeDiceQueEs(QueEsLaLineaDelPresupuesto que)
        {
            return que == QueEsLaLineaDelPresupuesto.Ingreso
                ? LanguageService.T("Analitica.Regla.Presupuestos.2", "ingreso")
                : LanguageService.T("Analitica.Regla.Presupuestos.1", "gasto");
        }

        /// <summary>
        /// Los meses (contando desde el 1) cuyo importe no es cero y va con el signo contrario al del total.
        /// </summary>
        public static List<int> LosMesesQueVanAlReves(IEnumerable<decimal> meses)
        {
            var alReves = new List<int>();
            var losDoce = (meses ?? Enumerable.Empty<decimal>()).ToList();
            // The direction of the total sets what counts as "reversed". For example 100, -30 and
            // 0 give a positive total, so month 2 is reported and the zero month never is.
            QueEsLaLineaDelPresupuesto delTotal = QueEs(LoQueSuman(losDoce));
            for (int mes = 1; mes <= losDoce.Count; mes++)
                if (losDoce[mes - 1] != 0m && QueEs(losDoce[mes - 1]) != delTotal) alReves.Add(mes);
            return alReves;
        }

        /// <summary>De los doce importes tecleados a los que se guardan, según el signo con el que vengan.</summary>
        public static List<decimal> ComoSeGuardanLosDoce(IEnumerable<decimal> importes, ComoVienenLosDoce como)
        {
            var losDoce = new List<decimal>();
            foreach (decimal i in importes ?? Enumerable.Empty<decimal>())
                losDoce.Add(como == ComoVienenLosDoce.CadaUnoConSuSigno
                    ? i
                    : ComoSeGuarda(i, como == ComoVienenLosDoce.TodoIngreso ? QueEsLaLineaDelPresupuesto.Ingreso : QueEsLaLineaDelPresupuesto.Gasto));
            return losDoce;
        }

        /// <summary>Cómo vienen doce importes guardados: cada uno con su signo si alguno va al revés, o todos gasto o todos ingreso.</summary>
        public static ComoVienenLosDoce ComoVienenEstosDoce(IEnumerable<decimal> guardados)
        {
            var losDoce = (guardados ?? Enumerable.Empty<decimal>()).ToList();
            // As soon as one month goes against the total, the mode switches to
            // each-with-its-own-sign, so saving back does not flatten mixed signs.
            if (LosMesesQueVanAlReves(losDoce).Count > 0) return ComoVienenLosDoce.CadaUnoConSuSigno;
            return QueEs(LoQueSuman(losDoce)) == QueEsLaLineaDelPresupuesto.Ingreso
                ? ComoVienenLosDoce.TodoIngreso
                : ComoVienenLosDoce.TodoGasto;
        }

        /// <summary>Los modos en el orden en que se ofrecen al usuario.</summary>
        public static readonly ComoVienenLosDoce[] LosModosEnOrden = new[]
        {
            ComoVienenLosDoce.TodoGasto,
            ComoVienenLosDoce.TodoIngreso,
            ComoVienenLosDoce.CadaUnoConSuSigno,
        };

        public static ComoVienenLosDoce ElModoDeLaPosicion(int cual)
        {
            return cual >= 0 && cual < LosModosEnOrden.Length ? LosModosEnOrden[cual] : ComoVienenLosDoce.TodoGasto;
        }

        public static int LaPosicionDelModo(ComoVienenLosDoce como)
        {
            for (int i = 0; i < LosModosEnOrden.Length; i++)
                if (LosModosEnOrden[i] == como) return i;
            return 0;
        }

        /// <summary>De los doce importes guardados a los doceavos en pantalla, según el signo con el que vinieran.</summary>
        public static List<decimal> ComoSeTeclearianLosDoce(IEnumerable<decimal> guardados, ComoVienenLosDoce como)
        {
            var losDoce = new List<decimal>();
            foreach (decimal g in guardados ?? Enumerable.Empty<decimal>())
                losDoce.Add(como == ComoVienenLosDoce.CadaUnoConSuSigno ? g : ComoSeTeclea(g));
            return losDoce;
        }

        /// <summary>
        /// El centro tal y como se enseña: «código — nombre». Si el maestro no tiene el centro, sólo el código;
        /// sin código, nada.
        /// </summary>
        public static string ComoSeLlamaElCentro(string codigo, IEnumerable<CentroDeCoste> losCentros)
        {
            string cod = (codigo ?? "").Trim();
            if (cod.Length == 0) return "";

            CentroDeCoste centro = (losCentros ?? Enumerable.Empty<CentroDeCoste>())
                .FirstOrDefault(x => x != null && string.Equals((x.CodCentro ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase));
            string nombre = (centro?.Nombre ?? "").Trim();
            return nombre.Length > 0 ? cod + " — " + nombre : cod;
        }

        /// <summary>
        /// El anual repartido en doceavos REDONDEANDO A CÉNTIMOS Y METIENDO EL RESTO EN DICIEMBRE. Así los doce
        /// cuadran al céntimo con el anual.
        /// </summary>
        public static List<decimal> ElAnualEnDoceMeses(decimal anual)
        {
            var meses = new List<decimal>();
            // Rounding away from zero keeps negative annuals symmetric with positive ones:
            // -1000.00 gives -83.33 per month and -83.37 in December, the same as 1000.00 with the
            // sign flipped.
            decimal cada = Math.Round(anual / 12m, 2, MidpointRounding.AwayFromZero);
            for (int i = 1; i <= 11; i++) meses.Add(cada);
            // Whatever rounding left off the eleven equal months lands here, so the twelve add
            // back to the annual exactly. Example: 1000.00 gives 83.33 × 11 = 916.63 and December
            // 83.37; 0.05 gives eleven months of 0.00 and December 0.05.
            meses.Add(anual - cada * 11);   // EL RESTO, EN DICIEMBRE
            return meses;
        }

        public static decimal LoQueSuman(IEnumerable<decimal> meses)
            => (meses ?? Enumerable.Empty<decimal>()).Sum();

        /// <summary>
        /// ¿Por qué los doce meses no son el anual? Un texto para enseñárselo al usuario, o '' si cuadran.
        /// </summary>
        public static string PorQueNoCuadraElAnual(decimal anual, IEnumerable<decimal> meses)
        {
            var listos = (meses ?? Enumerable.Empty<decimal>()).ToList();
            // Exactly twelve values are required; both fewer and more are refused before the sum
            // is compared.
            if (listos.Count != 12)
                return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    LanguageService.T("Analitica.Regla.Presupuestos.3", "Hacen falta los doce meses y hay {0}."),
                    listos.Count.ToString(System.Globalization.CultureInfo.CurrentCulture));

            decimal suman = LoQueSuman(listos);
            // The comparison is exact decimal equality, so a difference of one cent already counts
            // as not adding up.
            if (suman == anual) return "";

            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                LanguageService.T("Analitica.Regla.Presupuestos.4", "Los doce meses suman {0} y el anual dice {1}: sobran o faltan {2}. Si no cuadran, el informe de desviación compara contra un presupuesto que no es el que has puesto."),
                ComoSeDiceElDinero(suman), ComoSeDiceElDinero(anual), ComoSeDiceElDinero(Math.Abs(suman - anual)));
        }

        public static bool CuadraElAnual(decimal anual, IEnumerable<decimal> meses)
            => PorQueNoCuadraElAnual(anual, meses).Length == 0;

        // ------------------------------------------------------------------
        // La duplicidad: un centro con presupuesto del entero Y presupuesto de cuentas.

        /// <summary>
        /// ¿Por qué un centro no se puede presupuestar en las dos cosas a la vez? Un texto, o ''.
        ///
        /// Si un centro tiene presupuesto del centro entero y también de alguna de sus cuentas, el presupuesto
        /// de ese centro son dos números distintos. No se borra ninguna de las dos: se le dice al usuario para
        /// que elija.
        /// </summary>
        public static string PorQueSeContariaDosVeces(IEnumerable<LineaDePresupuesto> lineas, string codCentro)
        {
            string centro = (codCentro ?? "").Trim();
            if (centro.Length == 0) return "";

            var lasDelCentro = (lineas ?? Enumerable.Empty<LineaDePresupuesto>())
                .Where(l => l != null && string.Equals((l.CodCentro ?? "").Trim(), centro, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // A line with an empty or whitespace account is a budget for the whole centre,
            // matching ElCentroEntero stored as "".
            bool hayDelEntero = lasDelCentro.Any(l => (l.Cuenta ?? "").Trim().Length == 0);
            var cuentas = lasDelCentro
                .Select(l => (l.Cuenta ?? "").Trim())
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();
            // A centre is only a duplicate if it has both a whole-centre budget and at least one
            // account budget; either on its own is fine.
            if (!hayDelEntero || cuentas.Count == 0) return "";

            return string.Format(System.Globalization.CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.Presupuestos.5", "El centro «{0}» tiene presupuesto del centro entero Y presupuesto de {1} cuenta(s) ({2}{3}). Hay que elegir: o el centro entero, o sus cuentas. Con las dos cosas, el presupuesto de ese centro son dos números distintos y la desviación saldría a la mitad de lo que es."), centro, cuentas.Count.ToString(System.Globalization.CultureInfo.CurrentCulture), string.Join(", ", cuentas.Take(4)), cuentas.Count > 4 ? "…" : "");
        }

        /// <summary>Los centros que tienen a la vez presupuesto del entero y de cuentas.</summary>
        public static List<string> LosQueSeCuentanDosVeces(IEnumerable<LineaDePresupuesto> lineas)
        {
            var todas = (lineas ?? Enumerable.Empty<LineaDePresupuesto>()).Where(l => l != null).ToList();
            return todas
                .Select(l => (l.CodCentro ?? "").Trim())
                .Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(c => PorQueSeContariaDosVeces(todas, c).Length > 0)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// ¿Por qué no se puede guardar un presupuesto? Un texto, o ''.
        ///
        /// La propia línea que se está guardando se pone en lugar de la que ya hubiera con el mismo centro y
        /// cuenta: así el aviso de duplicidad se calcula contra lo que quedará grabado al apretar Guardar.
        /// </summary>
        public static string PorQueNoSePuedeGuardar(string codCentro, string cuenta, int ejercicio, decimal anual, IEnumerable<decimal> meses, IEnumerable<LineaDePresupuesto> lasQueHay, IEnumerable<CentroDeCoste> losCentros)
        {
            string centro = (codCentro ?? "").Trim();
            if (centro.Length == 0)
                return LanguageService.T("Analitica.Regla.Presupuestos.6", "Hace falta decir de qué centro es el presupuesto.");

            // The year is limited to 1900–2200, well inside the 1–9999 range that DateTime accepts
            // in LaClaveDelMes.
            if (ejercicio < 1900 || ejercicio > 2200)
                return string.Format(System.Globalization.CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.Presupuestos.7", "El ejercicio «{0}» no parece un año."), ejercicio.ToString(System.Globalization.CultureInfo.CurrentCulture));

            // Un centro que no está en el maestro sale en el informe con una desviación que no se puede cuadrar.
            if (losCentros != null)
            {
                var maestro = losCentros.Where(c => c != null).ToList();
                // The master-list check is skipped when the list is null or empty, so without a
                // master list any centre code is accepted.
                if (maestro.Count > 0 && !maestro.Any(c => string.Equals((c.CodCentro ?? "").Trim(), centro, StringComparison.OrdinalIgnoreCase)))
                    return string.Format(System.Globalization.CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.Presupuestos.8", "El centro «{0}» no está en el maestro de centros. Un presupuesto de un centro que no existe sale en el informe como una desviación del 100 % todos los meses y no hay forma de cuadrarlo."), centro);
            }

            string queNoCuadra = PorQueNoCuadraElAnual(anual, meses);
            if (queNoCuadra.Length > 0) return queNoCuadra;

            string laCuenta = (cuenta ?? "").Trim();
            // The line being saved replaces any existing line with the same centre and account,
            // compared trimmed and case-insensitively, so editing an existing budget is not
            // blocked by its own earlier copy.
            var conLaNueva = new List<LineaDePresupuesto>((lasQueHay ?? Enumerable.Empty<LineaDePresupuesto>()).Where(l => l != null
                // Si el usuario está modificando el que ya había, su propia línea no tiene que cerrarle su propio Guardar.
                && !(string.Equals((l.CodCentro ?? "").Trim(), centro, StringComparison.OrdinalIgnoreCase)
                     && string.Equals((l.Cuenta ?? "").Trim(), laCuenta, StringComparison.OrdinalIgnoreCase))));
            conLaNueva.Add(new LineaDePresupuesto { Ejercicio = ejercicio, CodCentro = centro, Cuenta = laCuenta, Mes = 1 });

            // The duplicate check runs last, after the centre, year, master and totals checks, so
            // the user sees the first problem in that order.
            return PorQueSeContariaDosVeces(conLaNueva, centro);
        }

        /// <summary>El aviso de arriba como sí o como no, para USARLO (y no sólo para decirlo).</summary>
        public static bool SePuedeGuardar(string codCentro, string cuenta, int ejercicio, decimal anual, IEnumerable<decimal> meses, IEnumerable<LineaDePresupuesto> lasQueHay, IEnumerable<CentroDeCoste> losCentros)
            => PorQueNoSePuedeGuardar(codCentro, cuenta, ejercicio, anual, meses, lasQueHay, losCentros).Length == 0;

        /// <summary>
        /// Lo que hay que saber de un centro ANTES de hacerle el presupuesto: si es COMÚN o está de baja.
        /// Aquí el aviso se hace al escribir el presupuesto, que es cuando todavía se puede cambiar.
        /// </summary>
        public static string ElAvisoDelPresupuesto(string codCentro, IEnumerable<CentroDeCoste> losCentros)
        {
            string centro = (codCentro ?? "").Trim();
            if (centro.Length == 0) return "";

            CentroDeCoste c = (losCentros ?? Enumerable.Empty<CentroDeCoste>())
                .FirstOrDefault(x => x != null && string.Equals((x.CodCentro ?? "").Trim(), centro, StringComparison.OrdinalIgnoreCase));
            // A centre that is not found gets no warning here; PorQueNoSePuedeGuardar reports that
            // case.
            if (c == null) return "";   // que NO ESTÉ YA SE AVISA A PARTE

            var avisos = new List<string>();
            if (c.Tipo == TipoDeCentro.Comun)
                avisos.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.Presupuestos.9", "El centro «{0}» es COMÚN: los repartos se llevan sus costes a los centros principales, así que su real quedará en cero o casi y la desviación saldrá enorme y a favor. El presupuesto vale para planificar, pero la desviación de un común no se puede leer como la de un principal."), centro));
            if (!c.Activo)
                avisos.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.Presupuestos.10", "El centro «{0}» está de baja. Si el presupuesto es de un ejercicio ya cerrado no pasa nada; si es del que viene, puede que el centro no sea el que querías."), centro));
            return string.Join(" ", avisos);
        }

        /// <summary>
        /// Las líneas que se guardan: una por mes, del 1 al 12, con el signo que corresponde según cómo vengan.
        /// </summary>
        public static List<LineaDePresupuesto> ComoSeGuardanLosDoceMeses(int ejercicio, int version, string codEje, string codCentro, string cuenta, IEnumerable<decimal> mesesTecleados, ComoVienenLosDoce como)
        {
            var filas = new List<LineaDePresupuesto>();
            var losDoce = ComoSeGuardanLosDoce(mesesTecleados, como);
            // Anything past twelve values is ignored, and fewer than twelve give fewer rows;
            // PorQueNoCuadraElAnual is what enforces exactly twelve.
            for (int mes = 1; mes <= 12 && mes <= losDoce.Count; mes++)
            {
                filas.Add(new LineaDePresupuesto
                {
                    Ejercicio = ejercicio,
                    Version = version <= 0 ? 1 : version,
                    CodEje = (codEje ?? "").Trim(),                            // '' = todos los ejercicios
                    CodCentro = (codCentro ?? "").Trim(),                      // '' = el centro entero
                    Cuenta = (cuenta ?? "").Trim(),                            // '' = sólo a nivel de centro
                    Mes = mes,
                    Importe = losDoce[mes - 1],
                });
            }
            return filas;
        }

        // ------------------------------------------------------------------
        // El informe I6. Mes a mes, del presupuesto contra lo que de verdad se ha imputado.

        /// <summary>La clave del mes de un ejercicio: «2026-03». Es la única forma de comparar los dos lados.</summary>
        public static string LaClaveDelMes(int ejercicio, int mes) => ReglasMatrizYEvolucion.LaClaveDelMes(new DateTime(Math.Max(1, Math.Min(9999, ejercicio)), Math.Max(1, Math.Min(12, mes)), 1));

        /// <summary>Los ejercicios que toca un periodo, del año de inicio al del final (como mucho doscientos).</summary>
        public static List<int> LosEjerciciosDelPeriodo(DateTime desde, DateTime hasta)
        {
            var ejercicios = new List<int>();
            if (hasta.Date < desde.Date) return ejercicios;

            int vueltas = 0;
            // The counter caps the list at 200 years even if the range is wider.
            for (int anio = desde.Year; anio <= hasta.Year && vueltas++ < 200; anio++)
                ejercicios.Add(anio);
            return ejercicios;
        }

        /// <summary>
        /// El real de las imputaciones: centro, cuenta, mes e importe tal como lo lee el informe.
        /// </summary>
        public static List<(string codCentro, string cuenta, string mes, decimal importe)> LoRealDeLasImputaciones(IEnumerable<ImputacionConSuApunte> imputaciones)
        {
            var reales = new List<(string, string, string, decimal)>();
            foreach (var imp in imputaciones ?? Enumerable.Empty<ImputacionConSuApunte>())
            {
                if (imp == null) continue;
                reales.Add((
                    (imp.CodCentro ?? "").Trim(),
                    (imp.CodCuenta ?? "").Trim(),
                    // El mes, por su fecha analítica.
                    ReglasMatrizYEvolucion.LaClaveDelMes(imp.FechaAnalitica),
                    ReglasInformesDeAnalitica.ComoSeLee(imp.Importe)
                ));
            }
            return reales;
        }

        /// <summary>La fila de la matriz: el presupuesto, el real y en qué se ha quedado (o se ha pasado).</summary>
        public static FilaDeDesviacion LaDesviacion(string codCentro, string cuenta, string mes, decimal presupuesto, decimal real, bool hayPresupuesto)
        {
            (string Centro, string Cuenta, string Mes) clave = ((codCentro ?? "").Trim(), (cuenta ?? "").Trim(), (mes ?? "").Trim());

            // With no budget there is no percentage; an empty description when real is also zero
            // keeps empty cells quiet in the matrix.
            if (!hayPresupuesto)
                return new FilaDeDesviacion { CodCentro = clave.Centro, Cuenta = clave.Cuenta, Mes = clave.Mes, Presupuesto = 0, Real = real,
                    HayPresupuesto = false, DesviacionTanto = null, ComoSeDice = real == 0 ? "" : LanguageService.T("Analitica.Regla.Presupuestos.11", "sin presupuesto") };

            // Un presupuesto a CERO con algo ya gastado no es «un 0 % de desviación», que es lo que dejaría
            // la división entre cero de abajo.
            if (presupuesto == 0m)
                return new FilaDeDesviacion { CodCentro = clave.Centro, Cuenta = clave.Cuenta, Mes = clave.Mes, Presupuesto = 0, Real = real,
                    HayPresupuesto = true, DesviacionTanto = null, ComoSeDice = real == 0 ? "" : LanguageService.T("Analitica.Regla.Presupuestos.12", "sin presupuestar") };

            // With expenses negative, a positive difference always means better than planned for
            // both income and expenses, which is what the wording in ComoSeDiceLaDesviacion relies
            // on.
            decimal euros = real - presupuesto;
            // The percentage divides by the absolute budget so the sign comes only from real minus
            // budget. Example: an expense budget of -1000 with real -1200 gives euros -200 and
            // -20.0 %, which reads as worse than planned.
            decimal tanto = Math.Round(euros / Math.Abs(presupuesto) * 100m, 1, MidpointRounding.AwayFromZero);
            return new FilaDeDesviacion { CodCentro = clave.Centro, Cuenta = clave.Cuenta, Mes = clave.Mes, Presupuesto = presupuesto, Real = real,
                HayPresupuesto = true, DesviacionTanto = tanto,
                ComoSeDice = ComoSeDiceLaDesviacion(euros, tanto) };
        }

        /// <summary>La desviación EN PALABRAS, para que nadie tenga que mirar un signo.</summary>
        public static string ComoSeDiceLaDesviacion(decimal euros, decimal? tanto)
        {
            if (euros == 0m) return LanguageService.T("Analitica.Regla.Presupuestos.13", "igual que lo previsto");
            string e = ComoSeDiceElDinero(Math.Abs(euros));
            string queTanto = euros > 0 ? LanguageService.T("Analitica.Regla.Presupuestos.14", "mejor de lo previsto") : LanguageService.T("Analitica.Regla.Presupuestos.15", "peor de lo previsto");
            return tanto == null ? e + " " + queTanto
                : e + " " + queTanto + " (" + (tanto.Value > 0 ? "+" : "")
                      + tanto.Value.ToString("N1", System.Globalization.CultureInfo.CurrentCulture) + " %)";
        }

        /// <summary>
        /// Todas las filas de la matriz: una por cada (centro[, cuenta]) con presupuesto o real, y cada mes.
        /// </summary>
        public static List<FilaDeDesviacion> LasFilasDelI6(IEnumerable<string> losMeses,
            IEnumerable<LineaDePresupuesto> presupuesto,
            IEnumerable<(string codCentro, string cuenta, string mes, decimal importe)> real,
            bool porCuenta)
        {
            var meses = (losMeses ?? Enumerable.Empty<string>()).ToList();
            // El presupuesto de cada centro (y, si se pide, de su cuenta) por cada mes.
            var presupuestoPorClave = new Dictionary<(string, string, string), decimal>();
            foreach (LineaDePresupuesto l in presupuesto ?? Enumerable.Empty<LineaDePresupuesto>())
            {
                if (l == null) continue;
                string centro = (l.CodCentro ?? "").Trim();
                if (centro.Length == 0) continue;
                string cta = porCuenta ? (l.Cuenta ?? "").Trim() : "";
                // Keys are upper-cased so centres and accounts that differ only in case add into
                // the same cell. When porCuenta is false the account is blanked, so every account
                // of a centre adds into one centre row.
                var clave = (centro.ToUpperInvariant(), cta.ToUpperInvariant(), LaClaveDelMes(l.Ejercicio, l.Mes));
                // Several budget lines for the same centre, account and month are added together
                // here, for example several versions or axes, not overwritten.
                presupuestoPorClave[clave] = presupuestoPorClave.TryGetValue(clave, out decimal ya) ? ya + l.Importe : l.Importe;
            }

            // Y lo real, sumado por centro[, cuenta] y mes.
            var realPorFila = new Dictionary<(string, string, string), decimal>();
            foreach (var r in real ?? Enumerable.Empty<(string codCentro, string cuenta, string mes, decimal importe)>())
            {
                string centro = (r.codCentro ?? "").Trim();
                if (centro.Length == 0) continue;
                string cta = porCuenta ? (r.cuenta ?? "").Trim() : "";
                // The real side uses the month key exactly as it comes, trimmed. It must match the
                // format LaClaveDelMes produces for the budget side, or the same month shows up as
                // two different cells.
                var clave = (centro.ToUpperInvariant(), cta.ToUpperInvariant(), (r.mes ?? "").Trim());
                realPorFila[clave] = realPorFila.TryGetValue(clave, out decimal ya) ? ya + r.importe : r.importe;
            }

            // Sólo lo que tiene presupuesto o real.
            var losPares = new SortedSet<(string, string)>();
            foreach (var k in presupuestoPorClave.Keys) { var (c, ct, _) = k; losPares.Add((c, ct)); }
            foreach (var k in realPorFila.Keys) { var (c, ct, _) = k; losPares.Add((c, ct)); }

            var filas = new List<FilaDeDesviacion>();
            foreach (var par in losPares)
            {
                var (centro, cuenta) = par;
                // Every centre/account pair gets one row for each requested month, even months
                // with neither budget nor real amount. Such a row has no budget and an empty
                // description.
                foreach (string mes in meses)
                {
                    var clave = (centro, cuenta, mes);
                    // The budget is flagged as present only for the exact pair and month, so a
                    // month with no budget line shows "sin presupuesto" even when other months of
                    // the same pair do have a budget.
                    bool existePresupuesto = presupuestoPorClave.TryGetValue(clave, out decimal pres);
                    decimal reals = realPorFila.TryGetValue(clave, out decimal r) ? r : 0m;
                    filas.Add(LaDesviacion(centro, cuenta, mes, existePresupuesto ? pres : 0m, reals, existePresupuesto));
                }
            }
            return filas;
        }

        /// <summary>El total de un (centro[, cuenta]) en el periodo: presupuesto, real y desviación.</summary>
        public static FilaDeDesviacion ElTotalDe(IEnumerable<FilaDeDesviacion> filas, string codCentro, string cuenta)
        {
            string centro = (codCentro ?? "").Trim();
            string laCuenta = (cuenta ?? "").Trim();
            var las = (filas ?? Enumerable.Empty<FilaDeDesviacion>())
                .Where(f => f != null
                        && string.Equals((f.CodCentro ?? "").Trim(), centro, StringComparison.OrdinalIgnoreCase)
                        && string.Equals((f.Cuenta   ?? "").Trim(), laCuenta, StringComparison.OrdinalIgnoreCase))
                .ToList();

            decimal pres = las.Sum(f => f.Presupuesto);
            decimal reals = las.Sum(f => f.Real);
            // The period counts as budgeted if at least one month had a budget. A period whose
            // budgets add to zero still drops into the zero-budget branch of LaDesviacion.
            bool hay = las.Any(f => f.HayPresupuesto);
            // The total adds the monthly budgets and real amounts and then works out one new
            // percentage from those sums. It is not an average of the monthly percentages. The
            // month is passed as "".
            return LaDesviacion(centro, laCuenta, "", pres, reals, hay);
        }


        /// <summary>El informe I6 en doce palabras, para encabezarlo.</summary>
        public static string ComoSeDiceElI6(IEnumerable<FilaDeDesviacion> filas, int cuantosMeses)
        {
            var lasFilas = (filas ?? Enumerable.Empty<FilaDeDesviacion>()).Where(f => f != null).ToList();
            if (lasFilas.Count == 0) return LanguageService.T("Analitica.Regla.Presupuestos.16", "No hay ni presupuesto ni movimientos en estas fechas.");

            // Los centros CON movimientos y SIN presupuesto: su desviación no se calcula, así que el total del
            // resumen parece mejor de lo que es y hay que decírselo al usuario.
            var centrosSinPresupuesto = lasFilas
                .GroupBy(f => (f.CodCentro ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => !g.Any(f => f.HayPresupuesto) && g.Any(f => f.Real != 0m))
                .Select(g => g.Key)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

            string resumen = string.Format(System.Globalization.CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.Presupuestos.17", "{0} mes(es), {1} centro(s)."), cuantosMeses.ToString(System.Globalization.CultureInfo.CurrentCulture), lasFilas.Select(f => (f.CodCentro ?? "").Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString(System.Globalization.CultureInfo.CurrentCulture));
            if (centrosSinPresupuesto.Count == 0) return resumen;

            return string.Format(System.Globalization.CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.Presupuestos.18", "{0} ⚠ {1} centro(s) tienen movimientos y NO tienen presupuesto ({2}{3}): no se desvían de nada, así que el informe parece mejor de lo que es."), resumen, centrosSinPresupuesto.Count.ToString(System.Globalization.CultureInfo.CurrentCulture), string.Join(", ", centrosSinPresupuesto.Take(5)), centrosSinPresupuesto.Count > 5 ? "…" : "");
        }

        /// <summary>Un importe en EUROS con dos decimales y el símbolo. Uno por toda la app, para que cuadren.</summary>
        public static string ComoSeDiceElDinero(decimal d) => d.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " €";
    }
}
