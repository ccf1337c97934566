namespace SolvaDor.Shared.Contabilidad;

using System.Globalization;
using SolvaDor.Shared.I18n;


/* El presupuesto dentro del Excel de analítica.

   La plantilla trae en la fila 1 Ejercicio, Centro, Cuenta, Qué es, Enero, ..., Diciembre y Anual, y
   debajo una fila por centro y cuenta. Aquí se dice si la cabecera se puede leer, cómo se escriben las
   filas de un presupuesto y qué va a pasar con cada fila de un fichero que se carga. */
public static class ReglasPresupuestoEnExcel {
    public const string CampoEjercicio = "Ejercicio";
    public const string CampoCentro = "Centro";
    public const string CampoCuenta = "Cuenta";
    public const string CampoQueEs = "Que";
    public const string CampoAnual = "Anual";

    /* Mes 1-12 → «Mes1».. «Mes12». Acotado: lo que no es un mes se cuelga en el 1 o en el 12. */
    public static string CampoDelMes(int mes) {
        // Clamped rather than rejected: 0 or a negative becomes month 1, and 13 or more becomes
        // month 12, so callers always get one of the twelve month keys.
        int m = mes < 1 ? 1 : (mes > 12 ? 12 : mes);
        return "Mes" + m.ToString(CultureInfo.InvariantCulture);
    }

    /* Por qué no se puede leer el fichero: solo se dice qué cabecera le falta. Vacío si se puede. */
    public static string PorQueNoSePuedeLeerElFichero(Dictionary<string, int> donde) {
        // A null map means no column was found, so every required heading is reported as missing.
        Dictionary<string, int> d = donde ?? new Dictionary<string, int>();
        var queFaltan = new List<string>();
        /* Solo «Centro». «Ejercicio», «Cuenta» y «Qué es» no se miran aquí. */
        if (!d.ContainsKey(CampoCentro)) queFaltan.Add(CampoCentro);
        var queMesesFaltan = new List<string>();
        /* Los doce tienen que estar: un mes que falte entraría como cero. */
        for (int m = 1; m <= 12; m++) {
            // TitulosDeLaPlantilla lists four fixed columns before the months, so month m sits at
            // index 3 + m. For example, m = 1 gives index 4, "Enero", and m = 12 gives index 15,
            // "Diciembre".
            if (!d.ContainsKey(CampoDelMes(m))) queMesesFaltan.Add(TitulosDeLaPlantilla[3 + m]);
        }
        // An empty string is the only signal that the file can be read.
        if (queFaltan.Count == 0 && queMesesFaltan.Count == 0) return "";
        var piezas = new List<string>();
        if (queFaltan.Count > 0) piezas.Add(string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PresupuestoEnExcel.2", "Falta la columna «{0}»."), string.Join("», «", queFaltan)));
        // Twelve missing months means the headings were not recognised at all, so a different
        // message replaces the list.
        if (queMesesFaltan.Count == 12) piezas.Add(LanguageService.T("Analitica.Regla.PresupuestoEnExcel.3", "No se ha reconocido ninguna columna de mes. Tienen que estar los doce meses, con su nombre («Enero») o con su número («1»)."));
        else if (queMesesFaltan.Count > 0) piezas.Add(string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PresupuestoEnExcel.4", "Faltan {0} columna(s) de mes ({1}). Tienen que estar los doce: el mes que falte entraría como cero, y eso el informe lo lee como un presupuesto de cero y no como un mes sin poner."), queMesesFaltan.Count.ToString(CultureInfo.CurrentCulture), string.Join(", ", queMesesFaltan)));
        return string.Join(" ", piezas);
    }

    /* Las filas de ejemplo de la plantilla: Ejercicio, Centro, Cuenta, Qué es, Enero..Diciembre y
       Anual. Un ingreso y un gasto, con agosto a cero y el anual que cuadra con los meses. */
    public static List<string[]> EjemplosDeLaPlantilla(int ejercicio) {
        string E = ejercicio.ToString(CultureInfo.InvariantCulture);
        var filas = new List<string[]>();
        // The yearly total must match the months. Ten months of 25000, August at 0 and December at
        // 30000 make 250000 + 30000 = 280000. The account is left empty on purpose.
        filas.Add(new[] { E, "TIENDA1", "", "Ingreso", "25000", "25000", "25000", "25000", "25000", "25000", "25000", "0", "25000", "25000", "25000", "30000", "280000" });
        // Eleven months of 1000 with August at 0 make 11000.
        filas.Add(new[] { E, "LIMPIEZA", "", "Gasto", "1000", "1000", "1000", "1000", "1000", "1000", "1000", "0", "1000", "1000", "1000", "1000", "11000" });
        return filas;
    }

    /* Cómo vienen los doce, según lo que pone en la columna «Qué es»: «Gasto», «Ingreso» o
       «Tal como está» y sus sinónimos. Lo que no se entienda no se da por supuesto. */
    public static ComoVienenLosDoce LoQueDiceLaColumnaQueEs(string celda) {
        // Pelado leaves the text accent-free and lower case, so every case label below is written
        // that way.
        string j = ReglasImportarCentros.Pelado(celda);
        // A blank cell is NoSeSabe, just like an unknown word. The import then refuses the row
        // instead of guessing a side.
        if (j.Length == 0) return ComoVienenLosDoce.NoSeSabe;
        switch (j) {
            case "gasto": case "coste": case "gasta": case "gastos": case "costes": case "g":
            case "despesa": case "despeses":
                return ComoVienenLosDoce.TodoGasto;
            case "ingreso": case "ingresos": case "i": case "venta": case "ventas":
            case "ingres": case "ingressos":
                return ComoVienenLosDoce.TodoIngreso;
            case "talcomoesta": case "tal": case "talcual": case "mezclado": case "consigno":
            case "mixto": case "consusigno":
                return ComoVienenLosDoce.CadaUnoConSuSigno;
        }
        return ComoVienenLosDoce.NoSeSabe;
    }

    /* De vuelta a la columna «Qué es». */
    public static string ComoSeEscribeQueEs(ComoVienenLosDoce que) {
        return que == ComoVienenLosDoce.TodoGasto ? "Gasto"
            : que == ComoVienenLosDoce.TodoIngreso ? "Ingreso"
            : que == ComoVienenLosDoce.CadaUnoConSuSigno ? "Tal como está"
            : "";
    }

    /* El importe de una celda de mes. Vacía = 0 (un mes que no se ha previsto). Lo demás pasa por
       Normalizar.Numero; null si la casilla no es un importe. */
    public static decimal? ElImporteDeLaCelda(string celda) {
        string s = (celda ?? "").Trim();
        // An empty cell is a month with no budget and counts as zero, not as an error.
        if (s.Length == 0) return 0m;
        string t = SolvaDor.Shared.Importacion.Normalizacion.Normalizar.Numero(s);
        // A null from the normaliser means the text is not an amount, and the caller reports it as
        // "no es un número".
        if (t == null) return null;
        // The normalised text is parsed with the invariant culture, so it has to come back from
        // Normalizar.Numero with a period as the decimal separator.
        return decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal dec) ? dec : (decimal?)null;
    }

    /* Los doce meses de una fila, puestos del lado en el que van. */
    public static List<decimal> LosDoceDelExcel(IEnumerable<decimal> celdas, ComoVienenLosDoce que) {
        return ReglasPresupuestos.ComoSeGuardanLosDoce(celdas, que);
    }

    /* De los doce meses a la columna «Qué es». */
    public static ComoVienenLosDoce QueEsParaElExcel(IEnumerable<decimal> meses) {
        return ReglasPresupuestos.ComoVienenEstosDoce(meses);
    }

    /* Una fila del Excel con un doce de meses. Si el año trae de los dos signos va «Tal como está» y
       cada mes con su signo; si no, los importes van como se teclean. Los importes se escriben con
       punto y dos decimales, y el total de la última columna es la suma de los meses. */
    public static List<string> LaFilaDelExcel(int ejercicio, string codCentro, string cuenta, IEnumerable<decimal> meses) {
        // Missing months are padded with zeros to reach twelve. Anything past twelve is kept in
        // the list but never written.
        var mes = new List<decimal>(meses ?? System.Linq.Enumerable.Empty<decimal>());
        while (mes.Count < 12) mes.Add(0m);
        ComoVienenLosDoce que = QueEsParaElExcel(mes);
        // The variable is true when the year mixes signs. Each month is then written exactly as
        // stored, otherwise through ComoSeTeclea.
        bool soloUnSigno = (que == ComoVienenLosDoce.CadaUnoConSuSigno);
        var fila = new List<string> {
            ejercicio.ToString(CultureInfo.InvariantCulture),
            (codCentro ?? "").Trim(),
            (cuenta ?? "").Trim(),
            ComoSeEscribeQueEs(que)
        };
        decimal suma = 0m;
        for (int m = 0; m < 12; m++) {
            decimal v = soloUnSigno ? mes[m] : ReglasPresupuestos.ComoSeTeclea(mes[m]);
            suma += v;
            // A period and two decimals with the invariant culture, so a reader in any locale sees
            // 1000.00, never 1.000,00.
            fila.Add(v.ToString("0.00", CultureInfo.InvariantCulture));
        }
        // The total is the sum of the values as written, so it matches the twelve cells to the
        // cent and passes the yearly check on import.
        fila.Add(suma.ToString("0.00", CultureInfo.InvariantCulture));
        return fila;
    }

    /* Todas las filas del Excel de un presupuesto, por centro y cuenta. Varias líneas con el mismo
       centro y la misma cuenta se suman mes a mes en una sola fila. */
    public static List<List<string>> LasFilasDelExcel(IEnumerable<LineaDePresupuesto> lineas, int ejercicio) {
        var filas = new List<List<string>>();
        var quitadas = System.Linq.Enumerable.Where(lineas ?? System.Linq.Enumerable.Empty<LineaDePresupuesto>(), (LineaDePresupuesto l) => l != null).ToList();
        // Groups use the trimmed codes with exact case. Output is ordered by centre ignoring case,
        // then by account with ordinal comparison, so the order is the same on every run.
        var grupos = quitadas.GroupBy(l => ((l.CodCentro ?? "").Trim(), (l.Cuenta ?? "").Trim()))
                             .OrderBy(g => g.Key.Item1, StringComparer.OrdinalIgnoreCase)
                             .ThenBy(g => g.Key.Item2, StringComparer.Ordinal);
        foreach (var g in grupos) {
            var meses = new decimal[12];
            // Lines whose month is outside 1-12 are dropped without a message. Lines in the same
            // month are added together.
            foreach (var l in g) if (l.Mes >= 1 && l.Mes <= 12) meses[l.Mes - 1] += l.Importe;
            filas.Add(LaFilaDelExcel(ejercicio, g.Key.Item1, g.Key.Item2, meses));
        }
        return filas;
    }

    /* Lo que va a pasar con un fichero cargado en un ejercicio, fila a fila. Cada fila lleva lo que
       no deja grabarla: sin centro, de otro ejercicio, un «Qué es» que no se entiende, un importe que
       no es un número o negativo donde no toca, un centro y cuenta repetidos o un anual que no cuadra
       con los meses. Lo que le pasa a cada una lo decide ReglasPresupuestoDelAnoAnterior. */
    public static List<FilaDePresupuestoGenerado> LoQueVaAPasarConElFichero(
        IEnumerable<string[]> filas,
        Dictionary<string, int> donde,
        int primeraFila,
        int ejercicioDestino,
        IEnumerable<LineaDePresupuesto> lasQueYaHay,
        IEnumerable<CentroDeCoste> losCentros) {
        Dictionary<string, int> d = donde ?? new Dictionary<string, int>();
        // Null rows are removed before numbering, so a null shifts the reported row numbers of
        // every row after it.
        var fe = filas == null ? new List<string[]>() : filas.Where(f => f != null).ToList();
        var yaHay = lasQueYaHay == null ? new List<LineaDePresupuesto>() : lasQueYaHay.Where(l => l != null).ToList();
        var losCentrosRes = losCentros == null ? new List<CentroDeCoste>() : losCentros.Where(c => c != null).ToList();

        var leidas = new List<(int fila, string centro, string cuenta, ComoVienenLosDoce que, List<decimal> meses, decimal? anual, string loQueNoDejaGrabarla)>();
        for (int i = 0; i < fe.Count; i++) {
            string[] f = fe[i];
            int filaExcel = primeraFila + i;
            string centro = Celda(f, d, CampoCentro).Trim();
            string cuenta = Celda(f, d, CampoCuenta).Trim();
            // A fully blank row is skipped without a message, but i still advances, so filaExcel
            // keeps pointing at the real spreadsheet row. With primeraFila 2, the fourth row read
            // (i = 3) is reported as row 5.
            if (centro.Length == 0 && cuenta.Length == 0 && TodoEnBlanco(f)) continue;
            // Only the first problem found is kept. Every later check runs only while aviso is
            // still empty, so the order of checks decides which message the user sees.
            string aviso = "";
            if (centro.Length == 0) aviso = LanguageService.T("Analitica.Regla.PresupuestoEnExcel.5", "No dice de qué centro es.");
            // The year is checked only when that column was mapped and the cell is not blank. A
            // missing or empty year is accepted and the row goes to ejercicioDestino.
            if (aviso.Length == 0 && d.ContainsKey(CampoEjercicio)) {
                string year = Celda(f, d, CampoEjercicio).Trim();
                if (year.Length > 0) {
                    if (!int.TryParse(year, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ya2))
                        aviso = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PresupuestoEnExcel.6", "El ejercicio «{0}» no es un año."), year);
                    else if (ya2 != ejercicioDestino)
                        aviso = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PresupuestoEnExcel.7", "El fichero dice que es del ejercicio {0} y estás cargando el {1}. Cambia el ejercicio de la pantalla o el del fichero: cargarlo en el año que no es machaca el presupuesto de ese año con el de otro."), ya2.ToString(CultureInfo.CurrentCulture), ejercicioDestino.ToString(CultureInfo.CurrentCulture));
                }
            }
            // This is read even when aviso is already set, but it only raises its own message when
            // nothing earlier failed.
            ComoVienenLosDoce que = LoQueDiceLaColumnaQueEs(Celda(f, d, CampoQueEs));
            if (aviso.Length == 0 && que == ComoVienenLosDoce.NoSeSabe) aviso = LanguageService.T("Analitica.Regla.PresupuestoEnExcel.8", "La columna «Qué es» no dice nada que se entienda. Tiene que decir «Gasto», «Ingreso» o «Tal como está» (esta última para un año con meses de los dos signos, y entonces los importes van con su signo). Sin eso no se puede saber si 12.000 es un gasto o un ingreso, y equivocarse enseña la desviación del doble.");
            var meses = new List<decimal>();
            if (aviso.Length == 0) {
                for (int mes = 1; mes <= 12; mes++) {
                    string celda = Celda(f, d, CampoDelMes(mes));
                    decimal? imp = ElImporteDeLaCelda(celda);
                    // Stops at the first bad month. The months already added are thrown away,
                    // because a row with a message stores an empty list.
                    if (imp == null) { aviso = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PresupuestoEnExcel.9", "El importe de {0} («{1}») no es un número."), TitulosDeLaPlantilla[3 + mes], celda.Trim()); break; }
                    // Negative amounts are allowed only for "Tal como está". For Gasto or Ingreso
                    // the sign is left to ReglasPresupuestos, so a typed minus would be ambiguous.
                    if (imp < 0m && que != ComoVienenLosDoce.CadaUnoConSuSigno) { aviso = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PresupuestoEnExcel.10", "En {0} hay un importe negativo y la fila dice «{1}», que quiere decir que los doce van de ese lado y el signo lo pone el programa. Si ese mes va al revés, pon «Tal como está» en «Qué es» y los importes con su signo."), TitulosDeLaPlantilla[3 + mes], ComoSeEscribeQueEs(que)); break; }
                    meses.Add(imp.Value);
                }
            }
            decimal? anual = null;
            if (aviso.Length == 0 && d.ContainsKey(CampoAnual)) {
                string a = Celda(f, d, CampoAnual).Trim();
                if (a.Length > 0) {
                    decimal? imp = ElImporteDeLaCelda(a);
                    if (imp == null) aviso = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PresupuestoEnExcel.11", "El anual («{0}») no es un número."), a);
                    else anual = imp.Value;
                }
            }
            // Rows that cannot be saved keep an empty month list, so nothing later sums or saves
            // partial months.
            leidas.Add((filaExcel, centro, cuenta, que, aviso.Length == 0 ? LosDoceDelExcel(meses, que) : new List<decimal>(), anual, aviso));
        }
        // Duplicates are looked for only among rows with no earlier problem. Centre and account
        // are compared in upper case, so "tienda1" and "TIENDA1" clash. Every row in a clashing
        // group is flagged, not just the later ones.
        var repetidas = leidas.Where(l => string.IsNullOrEmpty(l.loQueNoDejaGrabarla))
            .GroupBy(l => (l.centro.ToUpperInvariant(), l.cuenta.ToUpperInvariant()))
            .Where(g => g.Count() > 1)
            .ToDictionary(g => g.Key, g => g.Select(l => l.fila).ToList());
        var reg = new List<LoQueSeQuiereGrabar>();
        foreach (var l in leidas) {
            string loQueNoDeja = l.loQueNoDejaGrabarla;
            // The message lists all the clashing rows, including this one. The account phrase is
            // added only when the account is not empty.
            if (loQueNoDeja.Length == 0 && repetidas.TryGetValue((l.centro.ToUpperInvariant(), l.cuenta.ToUpperInvariant()), out var filas2))
                loQueNoDeja = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PresupuestoEnExcel.12", "El centro «{0}»{1} está en el fichero más de una vez (filas {2}). Grabando las dos, la última gana en silencio: deja solo la que valga."), l.centro, l.cuenta.Length > 0 ? string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PresupuestoEnExcel.13", " y la cuenta «{0}»"), l.cuenta) : "", string.Join(", ", filas2));
            // A blank yearly cell leaves anual null, so the check is skipped and the total comes
            // from the months.
            if (loQueNoDeja.Length == 0 && l.anual.HasValue) {
                decimal sumaMeses = ReglasPresupuestos.LoQueSuman(l.meses);
                // For Gasto or Ingreso only the size is compared, so a yearly value typed with
                // either sign passes. For example, months stored as -11000 and an anual of 11000
                // match. With "Tal como está" the signs must agree as well.
                decimal total = l.que == ComoVienenLosDoce.CadaUnoConSuSigno ? l.anual.Value : Math.Abs(l.anual.Value);
                decimal sumaDeMeses = l.que == ComoVienenLosDoce.CadaUnoConSuSigno ? sumaMeses : Math.Abs(sumaMeses);
                if (total != sumaDeMeses) loQueNoDeja = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PresupuestoEnExcel.14", "Los doce meses suman {0} y la columna del anual dice {1}. Si no cuadran, el informe de desviación compara contra un presupuesto que no es el que has puesto. Arregla uno de los dos, o deja el anual en blanco y se calcula de los meses."), ReglasPresupuestos.ComoSeDiceElDinero(sumaDeMeses), ReglasPresupuestos.ComoSeDiceElDinero(total));
            }
            reg.Add(new LoQueSeQuiereGrabar { CodCentro = l.centro, Cuenta = l.cuenta, Meses = l.meses, FilaDelFichero = l.fila, YaSeSabeQueNo = loQueNoDeja });
        }
        // Whether each row is created, changed, left equal or refused is decided there. Rows
        // already carrying a message arrive with YaSeSabeQueNo set.
        return ReglasPresupuestoDelAnoAnterior.QueLePasaACadaUna(reg, ejercicioDestino, yaHay, losCentrosRes);
    }

    /// <summary>
    /// A field that is not mapped, an index outside the row or a null cell all read as "". Callers
    /// therefore treat every kind of absence as a blank cell.
    /// </summary>
    private static string Celda(string[] fila, Dictionary<string, int> donde, string campo) {
        if (fila == null || donde == null) return "";
        if (!donde.TryGetValue(campo, out int i)) return "";
        if (i < 0 || i >= fila.Length) return "";
        return fila[i] ?? "";
    }

    private static bool TodoEnBlanco(string[] fila) {
        // A null row counts as blank, so it is skipped like an empty line.
        return fila == null || fila.All(string.IsNullOrWhiteSpace);
    }

    public static string ComoSeDiceLaImportacion(IEnumerable<FilaDePresupuestoGenerado> filas, int ejercicioDestino) {
        var f = filas == null ? new List<FilaDePresupuestoGenerado>() : filas.Where(x => x != null).ToList();
        // An empty or all-null list gets its own message instead of a line of zeros.
        if (f.Count == 0) return LanguageService.T("Analitica.Regla.PresupuestoEnExcel.15", "El fichero no trae ninguna fila con datos.");
        // Only these four outcomes are counted. A row with any other value appears in none of the
        // totals.
        int crear = f.Count(x => x.Que == QuePasaConElPresupuesto.SeCrea);
        int cambiar = f.Count(x => x.Que == QuePasaConElPresupuesto.SeCambia);
        int igual = f.Count(x => x.Que == QuePasaConElPresupuesto.Igual);
        int noPuede = f.Count(x => x.Que == QuePasaConElPresupuesto.NoSePuede);
        return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.PresupuestoEnExcel.16", "Ejercicio {0}: se crean {1}, se cambian {2}, iguales {3}, no se pueden {4}. Lo que el fichero no trae se queda como está: esto cambia lo que viene, no borra lo que falta."), ejercicioDestino.ToString(CultureInfo.CurrentCulture), crear.ToString(CultureInfo.CurrentCulture), cambiar.ToString(CultureInfo.CurrentCulture), igual.ToString(CultureInfo.CurrentCulture), noPuede.ToString(CultureInfo.CurrentCulture));
    }

    /* Los títulos que se aceptan para cada campo, ya pelados (sin tildes, sin signos, en
       minúsculas); los meses por su nombre, su abreviatura o su número. */
    public static readonly Dictionary<string, string[]> ColumnasDelPresupuesto = new(StringComparer.OrdinalIgnoreCase) {
        [CampoEjercicio] = new[] { "ejercicio", "año", "ano", "anyo", "year" },
        [CampoCentro] = new[] { "centro", "codcentro", "codigocentro", "centrodecoste", "cc" },
        [CampoCuenta] = new[] { "cuenta", "codcuenta", "subcuenta", "codigocuenta" },
        [CampoQueEs] = new[] { "quees", "que", "tipo", "gastooingreso", "signo" },
        [CampoAnual] = new[] { "anual", "alano", "total", "totalano", "importeanual" },
        ["Mes1"] = new[] { "enero", "ene", "1", "mes1" },
        ["Mes2"] = new[] { "febrero", "feb", "2", "mes2" },
        ["Mes3"] = new[] { "marzo", "mar", "3", "mes3" },
        ["Mes4"] = new[] { "abril", "abr", "4", "mes4" },
        ["Mes5"] = new[] { "mayo", "may", "5", "mes5" },
        ["Mes6"] = new[] { "junio", "jun", "6", "mes6" },
        ["Mes7"] = new[] { "julio", "jul", "7", "mes7" },
        ["Mes8"] = new[] { "agosto", "ago", "8", "mes8" },
        ["Mes9"] = new[] { "septiembre", "setiembre", "sep", "set", "9", "mes9" },
        ["Mes10"] = new[] { "octubre", "oct", "10", "mes10" },
        ["Mes11"] = new[] { "noviembre", "nov", "11", "mes11" },
        ["Mes12"] = new[] { "diciembre", "dic", "12", "mes12" }
    };

    /* Lo que va en cada cabecera de la plantilla, de la A a la última columna. */
    public static readonly string[] TitulosDeLaPlantilla = {
        "Ejercicio", "Centro", "Cuenta", "Qué es",
        "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
        "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre",
        "Anual"
    };
}
