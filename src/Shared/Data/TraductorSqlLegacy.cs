using System.Globalization;
using System.Text.RegularExpressions;

namespace SolvaDor.Shared.Data;

internal static class TraductorSqlLegacy
{
    private const string OperandoDeFecha = @"(?:\[?\w+\]?\.)?\[?\w*fecha\w*\]?|date\(\)";

    /// <summary>
    /// Passes run in this order: dates beside &amp; are wrapped while the &amp; is still present,
    /// IIf becomes CASE, then Nz and the Access functions are rewritten, and &amp; becomes || last,
    /// because that pass treats a CASE ... END block as a single operand. Example: IIf(IsNull(x),
    /// 'a', x) ends as CASE WHEN ((x) IS NULL) THEN 'a' ELSE x END.
    /// </summary>
    internal static string TraducirAPostgres(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return sql;
        }

        var sinLiterales = EnmascararLiterales(sql, out var literales);
        var formateado = FormatearFechasConcatenadas(sinLiterales, esPostgres: true);
        var iif = TraducirIifBalanceado(formateado);
        var nz = TraducirNzBalanceado(iif);
        // The literal list is passed along because DateAdd and DateDiff read their unit from a
        // masked literal.
        var funciones = TraducirFuncionesDeAccessParaPostgres(nz, literales);
        var concatenadas = TraducirConcatenacionAmpersandNullSafe(funciones);
        return DesenmascararLiterales(concatenadas, literales);
    }

    /// <summary>
    /// Convierte identificadores Access/SQL Server entre corchetes ([Nombre]) a la
    /// sintaxis Postgres. Si el identificador es sencillo (solo letras, dígitos y
    /// guion bajo) se quitan los corchetes sin añadir comillas. Si el identificador
    /// lleva espacios u otros caracteres se usan comillas dobles protegiendo la capitalización.
    /// </summary>
    internal static string QuitarCorchetesParaPostgres(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql) || sql.IndexOf('[') < 0)
        {
            return sql;
        }

        var sinLiterales = EnmascararLiterales(sql, out var literales);
        // Plain names lose their brackets, so [IdCliente] becomes IdCliente, which Postgres folds
        // to lower case like any unquoted name. Whatever brackets remain are then turned into
        // double quotes, so [Nombre Cliente] becomes "Nombre Cliente", with any embedded double
        // quote doubled.
        var sencillos = Regex.Replace(sinLiterales, @"\[([A-Za-z_][A-Za-z0-9_]*)\]", "$1");
        var resultado = Regex.Replace(
            sencillos,
            @"\[([^\[\]]+)\]",
            match => "\"" + match.Groups[1].Value.Replace("\"", "\"\"") + "\"");
        return DesenmascararLiterales(resultado, literales);
    }

    /// <summary>
    /// For Access, only dates beside &amp; and Nz calls are rewritten; IIf, &amp; and the other
    /// Access functions stay as written.
    /// </summary>
    internal static string TraducirAAccess(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return sql;
        }

        var sinLiterales = EnmascararLiterales(sql, out var literales);
        var formateado = FormatearFechasConcatenadas(sinLiterales, esPostgres: false);
        var nzTraducido = TraducirNzParaAccess(formateado);
        return DesenmascararLiterales(nzTraducido, literales);
    }

    /// <summary>
    /// Matches an operand right after &amp; whose last name part contains fecha in any case,
    /// optionally qualified and bracketed, or date(). The lookahead rejects a match that continues
    /// into more name characters, a dot or an opening parenthesis, so function calls and partial
    /// names are not wrapped.
    /// </summary>
    private static readonly Regex FechaTrasAmpersand = new(
        @"(?<=&\s*)((?:\[?\w+\]?\.)?\[?\w*fecha\w*\]?|date\(\))(?![\w\.]|\s*\()",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches the same kind of operand just before &amp;. The lookbehind stops a match from
    /// starting inside a longer name, after a dot or beside a bracket, so only a whole operand is
    /// taken.
    /// </summary>
    private static readonly Regex FechaAntesDeAmpersand = new(
        @"(?<![\w\.\]\[])((?:\[?\w+\]?\.)?\[?\w*fecha\w*\]?|date\(\))(?=\s*&)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Columns listed here are left unformatted even though their names contain fecha. The lookup
    /// ignores case and uses only the part after the last dot, with brackets trimmed, so
    /// [t].[FechaAlta] is found as FechaAlta.
    /// </summary>
    private static readonly HashSet<string> ColumnasFechaDeTexto = new(StringComparer.OrdinalIgnoreCase)
    {
        "FechaInicioVac",
        "FechaFinVac",
        "FechaContrapartida",
        "FechaAlbaranRef",
        "FechaAlta",
        "FechaFirma",
        "FechaPedido",
        "FechaEstimadaEntrega",
        "FechaRealEntrega",
        "FechaExpedicion",
        "FechaHoraGeneracion",
        "FechaAnterior",
        "FechaCaducidadToken",
        "FechaFacturaRelacionadoEC"
    };

    /// <summary>
    /// Postgres example: Nombre &amp; ' ' &amp; FechaBaja becomes Nombre &amp; ' ' &amp;
    /// TO_CHAR(FechaBaja,'DD/MM/YYYY'). For Access the same operand becomes
    /// Format(FechaBaja,'dd\/mm\/yyyy'), where the backslashes keep the slashes literal. Text
    /// without any &amp; is returned as it is.
    /// </summary>
    internal static string FormatearFechasConcatenadas(string sql, bool esPostgres)
    {
        if (string.IsNullOrWhiteSpace(sql) || sql.IndexOf('&') < 0)
        {
            return sql;
        }

        string Evaluador(Match m)
        {
            var campo = m.Groups[1].Value;
            var soloCampo = campo.Substring(campo.LastIndexOf('.') + 1).Trim('[', ']');

            if (ColumnasFechaDeTexto.Contains(soloCampo))
            {
                return campo;
            }

            if (!esPostgres)
            {
                return "Format(" + campo + ",'dd\\/mm\\/yyyy')";
            }
            return "TO_CHAR(" + campo + ",'DD/MM/YYYY')";
        }

        // The after-& pass runs first, and its output feeds the before-& pass. An operand between
        // two & is wrapped only once, because after wrapping it is followed by a comma inside
        // TO_CHAR or Format rather than by &.
        return FechaAntesDeAmpersand.Replace(
            FechaTrasAmpersand.Replace(sql, Evaluador),
            Evaluador);
    }

    /// <summary>
    /// Sustituye el marcador <c>{FechaTrabajo}</c> (en cualquier parte del SQL) por la
    /// fecha de trabajo indicada como literal SQL, según el motor:
    ///   Access    → #MM/DD/yyyy#
    ///   Postgres  → DATE 'yyyy-MM-dd'
    /// Si no se indica fecha de trabajo se usa la fecha de hoy.
    /// </summary>
    internal static string SustituirFechaDeTrabajo(string sql, DateTime fechaTrabajo, bool esPostgres)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return sql;
        }

        // Matching ignores case. Literals are not masked here, so a marker inside a quoted string
        // is replaced as well.
        if (sql.IndexOf("{FechaTrabajo}", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return sql;
        }

        // default(DateTime) stands for no working date and is replaced by today's local date.
        var fecha = fechaTrabajo == default ? DateTime.Today : fechaTrabajo;
        string literal;
        if (esPostgres)
        {
            literal = "DATE '" + fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
        }
        else
        {
            literal = "#" + fecha.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "#";
        }

        // Regex gives a case-insensitive replacement of every occurrence, and any $ in the
        // replacement is doubled so it is never read as a group reference. The fifth of March
        // gives DATE 'yyyy-03-05' for Postgres and #03/05/yyyy# for Access, with the month first.
        return Regex.Replace(sql, Regex.Escape("{FechaTrabajo}"), literal.Replace("$", "$$"), RegexOptions.IgnoreCase);
    }

    internal static string TraducirFuncionesDeAccessParaPostgres(string sql, IReadOnlyList<string> literales)
    {
        var s = Regex.Replace(sql, @"\bDate\s*\(\s*\)", "CURRENT_DATE", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\bNow\s*\(\s*\)", "LOCALTIMESTAMP", RegexOptions.IgnoreCase);
        // EXTRACT does not return an integer type in Postgres, so the CAST gives Year, Month and
        // Day whole-number results: Year(F) becomes CAST(EXTRACT(YEAR FROM (F)) AS INTEGER).
        s = TraducirFuncionDeUnArgumento(s, "Year", x => "CAST(EXTRACT(YEAR FROM (" + x + ")) AS INTEGER)");
        s = TraducirFuncionDeUnArgumento(s, "Month", x => "CAST(EXTRACT(MONTH FROM (" + x + ")) AS INTEGER)");
        s = TraducirFuncionDeUnArgumento(s, "Day", x => "CAST(EXTRACT(DAY FROM (" + x + ")) AS INTEGER)");
        s = TraducirFuncionDeUnArgumento(s, "CStr", x => "CAST((" + x + ") AS TEXT)");
        s = TraducirFuncionDeUnArgumento(s, "CCur", x => "CAST((" + x + ") AS NUMERIC(19,4))");
        // Yields a boolean, so it fits the CASE WHEN condition that the earlier IIf pass produced.
        s = TraducirFuncionDeUnArgumento(s, "IsNull", x => "((" + x + ") IS NULL)");
        // Funciones de agregado de Access. Postgres no tiene
        // First()/Last(); se sustituyen por MIN()/MAX().
        s = TraducirFuncionDeUnArgumento(s, "First", x => "MIN(" + x + ")");
        s = TraducirFuncionDeUnArgumento(s, "Last", x => "MAX(" + x + ")");
        // Int() de Access trunca hacia -∞, que en Postgres es FLOOR().
        // El \b al principio evita encajar con nombres como "PosInt(".
        s = TraducirFuncionDeUnArgumento(s, "Int", x => "FLOOR(" + x + ")");
        // Len() y Val() de Access, sin equivalente directo en Postgres.
        s = TraducirFuncionDeUnArgumento(s, "Len", x => "LENGTH(CAST((" + x + ") AS TEXT))");
        // Val("12abc") en Access -> 12; en Postgres, un CAST directo a numérico del mismo
        // valor falla con "invalid input syntax for type numeric". Se extrae el prefijo
        // numérico (incluido signo y decimal) y, si no hay dígitos, da 0 como Access.
        s = TraducirFuncionDeUnArgumento(s, "Val", x =>
            "COALESCE(CAST(SUBSTRING(CAST((" + x + ") AS TEXT) FROM '^\\s*([-+]?[0-9]+(\\.[0-9]+)?)') AS DOUBLE PRECISION), 0)");
        s = TraducirDateAdd(s, literales);
        s = TraducirDateDiff(s, literales);
        return s;
    }

    /// <summary>
    /// Rewrites each call to nombre that has exactly one top-level argument, passing the trimmed
    /// argument to construir; calls with a top-level comma are left as written. Names match as
    /// whole words in any case, and the loop stops after 400 rounds or at an unbalanced
    /// parenthesis.
    /// </summary>
    internal static string TraducirFuncionDeUnArgumento(string sql, string nombre, Func<string, string> construir)
    {
        var actual = sql;
        var desde = 0;
        for (var i = 0; i < 400; i++)
        {
            var match = Regex.Match(actual[desde..], @"\b" + Regex.Escape(nombre) + @"\s*\(", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                break;
            }

            var inicio = desde + match.Index;
            var indiceApertura = inicio + match.Length - 1;
            var indiceCierre = EncontrarParentesisDeCierre(actual, indiceApertura);
            if (indiceCierre < 0)
            {
                break;
            }

            var interior = actual.Substring(indiceApertura + 1, indiceCierre - indiceApertura - 1);
            var argumentos = SepararPorComasDeNivelSuperior(interior);
            if (argumentos.Count != 1)
            {
                // Skipping past the opening parenthesis keeps this call from being found again,
                // while calls nested inside it are still reached.
                desde = indiceApertura + 1;
                continue;
            }

            var reemplazo = construir(argumentos[0].Trim());
            actual = actual[..inicio] + reemplazo + actual[(indiceCierre + 1)..];
            // The search restarts at the start of the replacement, so a call nested in the
            // argument, as in Year(Day(x)), is still reached. None of the replacements built by
            // TraducirFuncionesDeAccessParaPostgres contains its own name followed by (, so this
            // does not rematch itself.
            desde = inicio;
        }

        return actual;
    }

    /// <summary>
    /// DateAdd(unidad, N, fecha) con unidad "yyyy", "m" o "d" se convierte en la suma
    /// de N intervalos de Postgres. Con otra unidad la llamada se deja tal cual.
    /// </summary>
    internal static string TraducirDateAdd(string sql, IReadOnlyList<string> literales)
    {
        // The unit is compared case-sensitively against yyyy, m and d; any other unit maps to
        // null, which leaves the call unchanged.
        return TraducirFuncionDeFechaConUnidad(sql, "DateAdd", literales, (unidad, partes) =>
        {
            var intervalo = unidad switch
            {
                "yyyy" => "1 year",
                "m" => "1 month",
                "d" => "1 day",
                _ => null
            };
            // Otherwise DateAdd('m', 2, F) becomes ((F) + (2) * INTERVAL '1 month'), with N and
            // the date taken from the second and third arguments.
            if (intervalo is null)
            {
                return null;
            }

            // DateAdd(unidad, N, fecha) -> (fecha + N * INTERVAL '1 ...')
            return $"(({partes[2].Trim()}) + ({partes[1].Trim()}) * INTERVAL '{intervalo}')";
        });
    }

    /// <summary>
    /// DateDiff("d", fecha1, fecha2) se convierte en la resta de ambas fechas, cada
    /// lado con su propio CAST explícito a DATE. Con otra unidad la llamada se deja tal cual.
    /// </summary>
    internal static string TraducirDateDiff(string sql, IReadOnlyList<string> literales)
    {
        return TraducirFuncionDeFechaConUnidad(sql, "DateDiff", literales, (unidad, partes) =>
        {
            // Only day differences are translated, and the unit is compared ignoring case.
            // DateDiff('d', A, B) becomes (CAST((B) AS DATE) - CAST((A) AS DATE)); Postgres gives
            // an integer day count for a date subtraction, so B one day after A yields 1.
            if (!string.Equals(unidad, "d", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // DateDiff("d", fecha1, fecha2) = fecha2 - fecha1
            return $"(CAST(({partes[2].Trim()}) AS DATE) - CAST(({partes[1].Trim()}) AS DATE))";
        });
    }

    /// <summary>
    /// Recorre cada llamada a <paramref name="nombre"/>(argumentos...) en el
    /// SQL. El primer argumento es un literal de texto ("yyyy", por ejemplo) que
    /// ya se ha reemplazado por un marcador, así que se resuelve a su texto con
    /// la lista de literales antes de llamar a <paramref name="construir"/>.
    /// </summary>
    internal static string TraducirFuncionDeFechaConUnidad(string sql, string nombre, IReadOnlyList<string> literales, Func<string, List<string>, string?> construir)
    {
        var actual = sql;
        var desde = 0;
        for (var i = 0; i < 400; i++)
        {
            var match = Regex.Match(actual[desde..], @"\b" + Regex.Escape(nombre) + @"\s*\(", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                break;
            }

            var inicio = desde + match.Index;
            var indiceApertura = inicio + match.Length - 1;
            var indiceCierre = EncontrarParentesisDeCierre(actual, indiceApertura);
            if (indiceCierre < 0)
            {
                break;
            }

            var interior = actual.Substring(indiceApertura + 1, indiceCierre - indiceApertura - 1);
            var argumentos = SepararPorComasDeNivelSuperior(interior);
            // A unit is read only for calls with exactly three top-level arguments whose first is
            // a lone masked literal. A unit given as a column or an expression yields null, and
            // the call is skipped.
            var unidad = argumentos.Count == 3 ? LeerUnidadLiteral(argumentos[0], literales) : null;
            var reemplazo = unidad is null ? null : construir(unidad, argumentos);
            if (reemplazo is null)
            {
                desde = indiceApertura + 1;
                continue;
            }

            actual = actual[..inicio] + reemplazo + actual[(indiceCierre + 1)..];
            // After a rewrite the search resumes at the replacement, so nested calls in its
            // arguments are translated too.
            desde = inicio;
        }

        return actual;
    }

    internal static string? LeerUnidadLiteral(string argumento, IReadOnlyList<string> literales)
    {
        var match = Regex.Match(argumento.Trim(), "^\u0001" + @"(\d+)" + "\u0002$");
        if (!match.Success)
        {
            return null;
        }

        var indice = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        if (indice < 0 || indice >= literales.Count)
        {
            return null;
        }

        var literal = literales[indice];
        // El literal llega con sus comillas simples ('yyyy'); se le quitan ambas.
        return literal.Length >= 2
            ? literal[1..^1].Replace("''", "'", StringComparison.Ordinal).Trim()
            : null;
    }

    internal static string TraducirNzBalanceado(string sql)
    {
        var actual = sql;
        for (var i = 0; i < 200; i++)
        {
            // Always takes the first Nz left in the string. It stops entirely at a call with more
            // than two arguments, because skipping it would make the loop find the same call
            // again. The loop is capped at 200. Nz(x) without a second argument gives '' for a
            // null, as in Access queries.
            var match = Regex.Match(actual, @"\bNz\s*\(", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                break;
            }

            var indiceApertura = match.Index + match.Length - 1;
            var indiceCierre = EncontrarParentesisDeCierre(actual, indiceApertura);
            if (indiceCierre < 0)
            {
                break;
            }

            var interior = actual.Substring(indiceApertura + 1, indiceCierre - indiceApertura - 1);
            var argumentos = SepararPorComasDeNivelSuperior(interior);
            if (argumentos.Count > 2)
            {
                break;
            }

            // With one argument, the value is cast to text so that it shares a type with the ''
            // fallback. Nz(Importe, 0) becomes COALESCE(Importe, 0), and Nz(Nombre) becomes
            // COALESCE(CAST((Nombre) AS text), '').
            var reemplazo = argumentos.Count == 1
                ? $"COALESCE(CAST(({argumentos[0].Trim()}) AS text), '')"
                : $"COALESCE({argumentos[0].Trim()}, {argumentos[1].Trim()})";
            // The replacement contains no Nz(, so a Nz nested in the arguments is reached on a
            // later round.
            actual = actual[..match.Index] + reemplazo + actual[(indiceCierre + 1)..];
        }

        return actual;
    }

    /// <summary>
    /// Para Access, Nz(x, y) se reescribe como IIf(IsNull(x), y, x), y Nz(x) como IIf(IsNull(x), '', x).
    /// </summary>
    internal static string TraducirNzParaAccess(string sql)
    {
        var actual = sql;
        for (var i = 0; i < 200; i++)
        {
            var match = Regex.Match(actual, @"\bNz\s*\(", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                break;
            }

            var indiceApertura = match.Index + match.Length - 1;
            var indiceCierre = EncontrarParentesisDeCierre(actual, indiceApertura);
            if (indiceCierre < 0)
            {
                break;
            }

            var interior = actual.Substring(indiceApertura + 1, indiceCierre - indiceApertura - 1);
            var argumentos = SepararPorComasDeNivelSuperior(interior);
            if (argumentos.Count > 2)
            {
                break;
            }

            // The operand appears twice in the IIf, so an expression with side effects or a high
            // cost is evaluated twice. Without a second argument a null gives ''.
            var operando = argumentos[0].Trim();
            var reemplazo = $"IIf(IsNull({operando}), {(argumentos.Count == 2 ? argumentos[1].Trim() : "''")}, {operando})";
            actual = actual[..match.Index] + reemplazo + actual[(indiceCierre + 1)..];
        }

        return actual;
    }

    internal static string EnmascararLiterales(string sql, out List<string> literales)
    {
        var lista = new List<string>();
        var resultado = Regex.Replace(sql, @"'(?:[^']|'')*'", match =>
        {
            lista.Add(match.Value);
            return "\u0001" + (lista.Count - 1) + "\u0002";
        });
        literales = lista;
        return resultado;
    }

    internal static string DesenmascararLiterales(string sql, List<string> literales)
    {
        return Regex.Replace(sql, "\u0001" + @"(\d+)" + "\u0002", match =>
        {
            var indice = int.Parse(match.Groups[1].Value);
            return literales[indice];
        });
    }

    internal static string TraducirIifBalanceado(string sql)
    {
        var actual = sql;
        for (var i = 0; i < 200; i++)
        {
            // Each round rewrites the leftmost IIf, so the outer call goes first and inner IIf
            // calls survive in the CASE text for later rounds. A call without exactly three
            // arguments stops the whole pass, since skipping it would find it again.
            var match = Regex.Match(actual, @"IIF\s*\(", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                break;
            }

            var indiceApertura = match.Index + match.Length - 1;
            var indiceCierre = EncontrarParentesisDeCierre(actual, indiceApertura);
            if (indiceCierre < 0)
            {
                break;
            }

            var interior = actual.Substring(indiceApertura + 1, indiceCierre - indiceApertura - 1);
            var argumentos = SepararPorComasDeNivelSuperior(interior);
            if (argumentos.Count != 3)
            {
                break;
            }

            // IIf(a > 0, x, y) becomes CASE WHEN a > 0 THEN x ELSE y END.
            var reemplazo = $"CASE WHEN {argumentos[0].Trim()} THEN {argumentos[1].Trim()} ELSE {argumentos[2].Trim()} END";
            actual = actual[..match.Index] + reemplazo + actual[(indiceCierre + 1)..];
        }

        return actual;
    }

    /// <summary>
    /// Counts depth from the opening parenthesis and returns the index where the depth drops back
    /// to zero, or -1 if the text ends first. From index 1 in f(a(b)c) the depth goes 1, 2, 1, 0,
    /// and 7 is returned. Quotes are not considered, which is why literals are masked beforehand.
    /// </summary>
    internal static int EncontrarParentesisDeCierre(string texto, int indiceApertura)
    {
        var profundidad = 0;
        for (var i = indiceApertura; i < texto.Length; i++)
        {
            if (texto[i] == '(')
            {
                profundidad++;
            }
            else if (texto[i] == ')')
            {
                profundidad--;
                if (profundidad == 0)
                {
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Splits on commas outside parentheses and keeps the surrounding spaces, so 'a, g(b, c), d'
    /// gives 'a', ' g(b, c)' and ' d', and callers trim. There is always at least one element;
    /// empty input gives a single empty string.
    /// </summary>
    internal static List<string> SepararPorComasDeNivelSuperior(string texto)
    {
        var resultado = new List<string>();
        var profundidad = 0;
        var inicioActual = 0;
        for (var i = 0; i < texto.Length; i++)
        {
            var c = texto[i];
            if (c == '(')
            {
                profundidad++;
            }
            else if (c == ')')
            {
                profundidad--;
            }
            else if (c == ',' && profundidad == 0)
            {
                resultado.Add(texto.Substring(inicioActual, i - inicioActual));
                inicioActual = i + 1;
            }
        }

        resultado.Add(texto.Substring(inicioActual));
        return resultado;
    }

    internal static readonly string[] PalabrasClaveLimiteConcatenacion =
    {
        "SELECT", "FROM", "WHERE", "JOIN", "INNER", "LEFT", "RIGHT", "OUTER", "ON",
        "AND", "OR", "NOT", "AS", "ORDER", "GROUP", "BY", "HAVING", "WHEN", "THEN",
        "ELSE", "END", "IN", "IS", "NULL", "LIKE", "BETWEEN", "UNION", "DISTINCT"
    };

    /// <summary>
    /// Turns &amp; concatenation into || with each operand wrapped as COALESCE(CAST((op) AS text),
    /// ''), so a null operand adds an empty string instead of making the whole result null. One
    /// scan fills operandoActual with the current operand and cadena with the operands of the
    /// current chain. A keyword, comma, =, &lt; or &gt; closes the chain. SELECT a &amp; b AS c
    /// becomes SELECT COALESCE(CAST((a ) AS text), '') || COALESCE(CAST((b) AS text), '') AS c.
    /// </summary>
    internal static string TraducirConcatenacionAmpersandNullSafe(string sql)
    {
        var resultado = new System.Text.StringBuilder();
        var cadena = new List<string>();
        var operandoActual = new System.Text.StringBuilder();

        void FlushOperando()
        {
            if (operandoActual.Length > 0)
            {
                cadena.Add(operandoActual.ToString());
                operandoActual.Clear();
            }
        }

        void FlushCadena()
        {
            FlushOperando();
            if (cadena.Count == 0)
            {
                return;
            }

            // A chain of one operand is copied verbatim, so text without & keeps its form. In
            // longer chains, the first operand's leading whitespace and the last operand's
            // trailing whitespace are kept outside the wrapping.
            if (cadena.Count == 1)
            {
                resultado.Append(cadena[0]);
            }
            else
            {
                var primero = cadena[0];
                var ultimo = cadena[^1];
                var espacioInicial = primero[..(primero.Length - primero.TrimStart().Length)];
                var espacioFinal = ultimo[ultimo.TrimEnd().Length..];
                cadena[0] = primero.Trim().Length > 0 ? primero.TrimStart() : primero;
                cadena[^1] = ultimo.Trim().Length > 0 ? ultimo.TrimEnd() : ultimo;

                resultado.Append(espacioInicial);
                resultado.Append(string.Join(" || ", cadena.Select(op => "COALESCE(CAST((" + op + ") AS text), '')")));
                resultado.Append(espacioFinal);
            }

            cadena.Clear();
        }

        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];

            // A parenthesised group joins the current operand. Each of its top-level arguments is
            // translated on its own and the pieces are rejoined with ", ", so in f(a & b, c) the &
            // is rewritten within the first argument only. An unbalanced ( makes the rest of the
            // text one operand.
            if (c == '(')
            {
                var cierre = EncontrarParentesisDeCierre(sql, i);
                if (cierre < 0)
                {
                    operandoActual.Append(sql, i, sql.Length - i);
                    break;
                }
                var interior = sql.Substring(i + 1, cierre - i - 1);
                var argumentos = SepararPorComasDeNivelSuperior(interior)
                    .Select(TraducirConcatenacionAmpersandNullSafe);
                operandoActual.Append('(').Append(string.Join(", ", argumentos)).Append(')');
                i = cierre + 1;
            }
            else if (c == ',')
            {
                FlushCadena();
                resultado.Append(',');
                i++;
            }
            else if (c == '&' && i > 0 && sql[i - 1] == ' ' && i + 1 < sql.Length && sql[i + 1] == ' ')
            {
                // Only an & with a space on each side splits operands; i += 2 skips the & and the
                // space after it, so a&b is left untouched.
                FlushOperando();
                i += 2;
            }
            else if (c == '=' || c == '<' || c == '>')
            {
                FlushCadena();
                resultado.Append(c);
                i++;
            }
            else
            {
                // Words are read whole, and only where one starts, so a name such as FROMDATE is
                // not taken for FROM.
                if (char.IsLetter(c) && (i == 0 || !EsCaracterDeIdentificador(sql[i - 1])))
                {
                    var match = Regex.Match(sql[i..], @"^[A-Za-z_][A-Za-z0-9_]*");
                    if (match.Success)
                    {
                        var palabra = match.Value.ToUpperInvariant();
                        if (palabra == "CASE")
                        {
                            // A complete CASE ... END block becomes one operand with its interior
                            // translated recursively, where WHEN, THEN and ELSE end inner chains;
                            // this lets an IIf that was turned into CASE take part in a & chain.
                            // Without a matching END, CASE is treated as a boundary word.
                            var finCase = EncontrarFinDeCase(sql, i + match.Length);
                            if (finCase >= 0)
                            {
                                var interior = TraducirConcatenacionAmpersandNullSafe(sql.Substring(i + match.Length, finCase - (i + match.Length)));
                                operandoActual.Append("CASE").Append(interior).Append("END");
                                i = finCase + "END".Length;
                            }
                            else
                            {
                                FlushCadena();
                                resultado.Append(match.Value);
                                i += match.Length;
                            }
                            continue;
                        }

                        if (Array.IndexOf(PalabrasClaveLimiteConcatenacion, palabra) >= 0)
                        {
                            FlushCadena();
                            resultado.Append(match.Value);
                            i += match.Length;
                            continue;
                        }

                        operandoActual.Append(match.Value);
                        i += match.Length;
                        continue;
                    }
                }

                operandoActual.Append(c);
                i++;
            }
        }

        FlushCadena();
        return resultado.ToString();
    }

    internal static bool EsCaracterDeIdentificador(char c) =>
        char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Returns the index of the END that matches a CASE whose keyword ends just before idxTrasCase,
    /// or -1. A nested CASE raises the depth and each END lowers it. Parenthesised groups are
    /// jumped over, so CASE and END inside a subquery or a call are not counted. In CASE WHEN a
    /// THEN CASE WHEN b THEN 1 END END the depth goes 1, 2, 1, 0, and the second END is returned.
    /// </summary>
    internal static int EncontrarFinDeCase(string sql, int idxTrasCase)
    {
        var profundidadCase = 1;
        var i = idxTrasCase;
        while (i < sql.Length)
        {
            var c = sql[i];
            if (c == '(')
            {
                var cierre = EncontrarParentesisDeCierre(sql, i);
                if (cierre < 0)
                {
                    return -1;
                }
                i = cierre + 1;
                continue;
            }

            if (char.IsLetter(c) && (i == 0 || !EsCaracterDeIdentificador(sql[i - 1])))
            {
                var match = Regex.Match(sql[i..], @"^[A-Za-z_][A-Za-z0-9_]*");
                if (match.Success)
                {
                    var palabra = match.Value.ToUpperInvariant();
                    if (palabra == "CASE")
                    {
                        profundidadCase++;
                    }
                    else if (palabra == "END")
                    {
                        profundidadCase--;
                        if (profundidadCase == 0)
                        {
                            return i;
                        }
                    }
                    i += match.Length;
                    continue;
                }
            }

            i++;
        }

        return -1;
    }
}
