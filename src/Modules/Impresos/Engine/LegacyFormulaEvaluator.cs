/*
 * Parses and evaluates the print-form formula dialect in a single pass. Evaluar trims and bounds
 * the text and hands it to the private recursive-descent Analizador, which computes values as it
 * reads instead of building a tree. Evaluar then checks that nothing is left over. The parser's
 * mutable state is a cursor index into the text that every Leer method advances, so parsing always
 * starts from LeerExpresion. Values travel as object? (string, decimal, or whatever the CAMPO
 * callback returns) and are coerced with ANumero and ATexto, where true is -1 and false is 0.
 * Expected problems raise ErrorFormula and end up in ResultadoFormula.Error.
 */
using System.Globalization;
using System.Text;

namespace SolvaDor.Modules.Impresos.Engine;

/// <summary>
/// Resultado de evaluar una fórmula del motor de impresos: el valor o el mensaje de error.
/// </summary>
public sealed class ResultadoFormula
{
    /// <summary>Valor calculado. <c>null</c> si hubo error.</summary>
    public object? Valor { get; init; }

    /// <summary>Mensaje de error del evaluador, vacío si todo fue bien.</summary>
    public string Error { get; init; } = string.Empty;

    /// <summary>
    /// Success depends only on Error being empty. Valor can still be null when the formula
    /// succeeds, for example when the CAMPO callback returns null or no callback is given.
    /// </summary>
    public bool EsCorrecto => Error.Length == 0;
}

/// <summary>
/// Analizador y evaluador del dialecto de fórmulas de los impresos.
/// </summary>
public static class LegacyFormulaEvaluator
{
    /// <summary>Defensa contra fórmulas disparatadamente largas.</summary>
    private const int LargoMaximo = 4000;

    /// <summary>
    /// Evalúa una fórmula. Devuelve el valor y, si algo falla, un mensaje de error.
    /// </summary>
    /// <param name="expresion">Código de la fórmula, tal cual sale del parser.</param>
    /// <param name="campo">Resuelve <c>CAMPO(arg1,arg2)</c>: lee el valor de un campo
    /// (<c>'CABECERA','NUMERO-DOCUMENTO'</c> o un literal).</param>
    /// <param name="calculo">Resuelve <c>CALCULO('llave')</c>; si no lo resuelve, vale 0.</param>
    public static ResultadoFormula Evaluar(
        string? expresion,
        Func<string, string, object?>? campo,
        Func<string, decimal?>? calculo)
    {
        // A null expression is treated as empty text, and surrounding whitespace is removed before
        // either check below.
        var texto = (expresion ?? string.Empty).Trim();
        // An empty formula is not an error: its value is an empty string.
        if (texto.Length == 0)
            return new ResultadoFormula { Valor = string.Empty };

        // The limit is checked after trimming, so leading and trailing padding does not count
        // toward the 4000 characters.
        if (texto.Length > LargoMaximo)
            return new ResultadoFormula { Error = "La fórmula es demasiado larga." };

        try
        {
            // Each call builds its own Analizador with its cursor at 0, so separate evaluations
            // share no parsing state.
            var analisis = new Analizador(texto, campo, calculo);
            // Evaluation happens while parsing: functions such as CAMPO and CALCULO call their
            // callbacks as soon as they are read.
            var valor = analisis.LeerExpresion();
            // Without this check, "1 2" would return 1 and silently drop the rest. Here the
            // leftover text is reported instead.
            analisis.ComprobarQueNoSobraNada();
            return new ResultadoFormula { Valor = valor };
        }
        catch (ErrorFormula ex)
        {
            // Only ErrorFormula messages are returned verbatim. Anything else, such as an
            // OverflowException from decimal arithmetic or from casting a huge count to int, gets
            // the generic prefix below.
            return new ResultadoFormula { Error = ex.Message };
        }
        catch (Exception ex)
        {
            // Las fórmulas vienen de ficheros externos: cualquier sorpresa no debe caerse al motor.
            return new ResultadoFormula { Error = "Fallo inesperado calculando la fórmula: " + ex.Message };
        }
    }

    /// <summary>Conversor de un valor de evaluación a número.</summary>
    public static decimal ANumero(object? valor)
    {
        // Numeric CLR types convert directly. A double or float beyond decimal's range makes the
        // cast throw OverflowException.
        switch (valor)
        {
            case null:
                return 0m;
            case decimal numero:
                return numero;
            case double coma:
                return (decimal)coma;
            case float flotante:
                return (decimal)flotante;
            case int entero:
                return entero;
            case long entero64:
                return entero64;
            case short entero16:
                return entero16;
            case byte octeto:
                return octeto;
            case bool logico:
                // Booleans follow the convention used throughout the evaluator: true is -1 and
                // false is 0.
                return logico ? -1m : 0m;
            case DateTime:
                // Las fechas cuentan como 0.
                return 0m;
        }

        // Every other type, strings included, is converted through its text form.
        var s = valor.ToString()?.Trim() ?? string.Empty;
        if (s.Length == 0)
            return 0m;

        // Si el valor lleva coma y punto a la vez manda el separador que esté más
        // a la derecha (es decimal, los miles van a la izquierda); si solo lleva
        // coma, esa coma es el decimal.
        var ultimaComa = s.LastIndexOf(',');
        var ultimoPunto = s.LastIndexOf('.');
        string normalizado;
        // Text with only dots is left unchanged, so "1.193" parses as 1.193, not 1193.
        if (ultimaComa >= 0 && ultimoPunto >= 0)
            normalizado = ultimaComa > ultimoPunto
                ? s.Replace(".", string.Empty).Replace(',', '.')   // 1.193,99 → 1193.99
                : s.Replace(",", string.Empty);                    // 1,193.99 → 1193.99
        else if (ultimaComa >= 0)
            normalizado = s.Replace(',', '.');                     // 11,99 → 11.99
        else
            normalizado = s;

        // NumberStyles.Any also lets the invariant parse accept surrounding spaces, a sign and
        // exponent notation, so "1E3" gives 1000.
        if (decimal.TryParse(normalizado, NumberStyles.Any, CultureInfo.InvariantCulture, out var valorDecimal))
            return valorDecimal;

        // Si no es un número (p. ej. «SI»/«NO» de una casilla), se recoge su
        // cabeza: Val() en VB6 lee desde el principio hasta el primer carácter que no sea número.
        s = normalizado;
        // findesignos marks the end of the numeric head: digits, a sign only at position 0, and
        // one separator. For example, "12,5 kg" normalises to "12.5 kg", fails the full parse, and
        // its head "12.5" gives 12.5.
        var findesignos = 0;
        // Once a separator has been seen, a second one stops the scan, so "1.2.3" gives 1.2.
        var punto = false;
        while (findesignos < s.Length &&
               (char.IsDigit(s[findesignos]) ||
                (findesignos == 0 && (s[findesignos] == '-' || s[findesignos] == '+')) ||
                ((s[findesignos] == '.' || s[findesignos] == ',') && !punto)))
        {
            if (s[findesignos] == '.' || s[findesignos] == ',')
                punto = true;
            findesignos++;
        }

        // When the head is empty or only a sign, as with "SI" or "-", TryParse fails and the
        // result is 0.
        return decimal.TryParse(
                s[..findesignos].Replace(',', '.'),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var porCabeza)
            ? porCabeza
            : 0m;
    }

    /// <summary>Conversor de un valor de evaluación a texto.</summary>
    public static string ATexto(object? valor)
        => valor switch
        {
            null => string.Empty,
            string texto => texto,
            decimal numero => numero.ToString(CultureInfo.InvariantCulture),
            double coma => coma.ToString(CultureInfo.InvariantCulture),
            DateTime fecha => fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            bool logico => logico ? "-1" : "0",
            _ => valor.ToString() ?? string.Empty
        };

    /// <summary>
    /// Marks the expected, user-facing failures of parsing and evaluation, so Evaluar can return
    /// their text as written and treat every other exception separately.
    /// </summary>
    private sealed class ErrorFormula : Exception
    {
        public ErrorFormula(string mensaje) : base(mensaje)
        {
        }
    }

    /// <summary>
    /// Analizador recursivo descendente con la gramática del dialecto:
    /// <code>
    /// comparación := suma ( ('=' | '&lt;&gt;' | '&lt;' | '&gt;' | '&lt;=' | '&gt;=') suma )*
    /// suma := producto ( ('+' | '-' | '&amp;') producto )*
    /// producto := unario ( ('*' | '/') unario )*
    /// unario := ('-' | '+') unario | primario
    /// primario := número | '\'literal\'' | '"literal"' | nombre '(' args ')' | '(' expresión ')'
    /// </code>
    /// </summary>
    private sealed class Analizador
    {
        /// <summary>
        /// _t is the trimmed formula and _i is the cursor into it. Every Leer method starts at _i
        /// and leaves it just past what it consumed.
        /// </summary>
        private readonly string _t;
        private readonly Func<string, string, object?>? _campo;
        private readonly Func<string, decimal?>? _calculo;
        private int _i;

        public Analizador(string texto, Func<string, string, object?>? campo, Func<string, decimal?>? calculo)
        {
            _t = texto;
            _campo = campo;
            _calculo = calculo;
            _i = 0;
        }

        /// <summary>
        /// Runs after the top expression. Any non-blank character left over, like the ')' in "1)",
        /// is reported with its 1-based position.
        /// </summary>
        public void ComprobarQueNoSobraNada()
        {
            SaltarBlancos();
            if (_i < _t.Length)
                throw new ErrorFormula($"Sobra texto a partir de la posición {_i + 1}: \"{_t[_i..]}\".");
        }

        public object? LeerExpresion()
            => LeerComparacion();

        /// <summary>
        /// Comparisons have the lowest precedence and chain left to right, and each result is -1 or
        /// 0. So "1 &lt; 2 &lt; 3" evaluates as (-1) &lt; 3, which gives -1.
        /// </summary>
        private object? LeerComparacion()
        {
            var izq = LeerSuma();
            while (true)
            {
                SaltarBlancos();
                var op = LeerOperadorComparacion();
                if (op.Length == 0)
                    return izq;
                var der = LeerSuma();
                // Como en VB6, cierto es -1 y falso es 0.
                izq = Comparar(izq, op, der);
            }
        }

        /// <summary>
        /// Two-character operators are tried before their one-character prefixes, so "&lt;=" is not
        /// read as "&lt;" then "=". An empty result means no operator and leaves _i unchanged.
        /// </summary>
        private string LeerOperadorComparacion()
        {
            if (_i >= _t.Length) return string.Empty;
            var c = _t[_i];
            var d = _i + 1 < _t.Length ? _t[_i + 1] : '\0';
            if (c == '<' && d == '>') { _i += 2; return "<>"; }
            if (c == '<' && d == '=') { _i += 2; return "<="; }
            if (c == '>' && d == '=') { _i += 2; return ">="; }
            if (c == '<') { _i += 1; return "<"; }
            if (c == '>') { _i += 1; return ">"; }
            if (c == '=') { _i += 1; return "="; }
            return string.Empty;
        }

        private static decimal Comparar(object? izq, string op, object? der)
        {
            // Cadenas: todo lo que no sea número literal se trata como texto.
            if (izq is string || der is string)
            {
                // A side counts as numeric if it is not a string, or if it is a string that parses
                // as a number. So '10' < '9' compares 10 with 9 (false), while 'abc' = 5 compares
                // "abc" with "5" as text.
                var numericoIzq = izq is not string || EsNumero((string)izq);
                var numericoDer = der is not string || EsNumero((string)der);
                if (!(numericoIzq && numericoDer))
                {
                    // Ordinal comparison is case-sensitive and ignores culture, so 'a' = 'A' gives
                    // 0.
                    var c = string.CompareOrdinal(ATexto(izq), ATexto(der));
                    bool cierto = op switch
                    {
                        "=" => c == 0,
                        "<>" => c != 0,
                        "<" => c < 0,
                        ">" => c > 0,
                        "<=" => c <= 0,
                        _ => c >= 0
                    };
                    return cierto ? -1m : 0m;
                }
            }

            // This is reached when neither side is a string or every string side is numeric.
            // ANumero turns null into 0, so a null CAMPO value equals 0.
            var a = ANumero(izq);
            var b = ANumero(der);
            bool resultado = op switch
            {
                "=" => a == b,
                "<>" => a != b,
                "<" => a < b,
                ">" => a > b,
                "<=" => a <= b,
                _ => a >= b
            };
            return resultado ? -1m : 0m;
        }

        /// <summary>
        /// Blank text counts as numeric, so '' = 0 is true (-1) because ANumero('') is 0. A comma
        /// decimal such as '11,99' also counts as numeric.
        /// </summary>
        private static bool EsNumero(string s)
        {
            var t = s.Trim();
            return t.Length == 0
                || decimal.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out _)
                || decimal.TryParse(t.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// At this level, '&amp;' always joins text and '-' always subtracts numbers. '+'
        /// concatenates only when a string operand is not numeric: 'A' + 1 gives "A1", '2' + 3
        /// gives 5, and 'A' - 1 gives -1.
        /// </summary>
        private object? LeerSuma()
        {
            var izq = LeerProducto();
            while (true)
            {
                SaltarBlancos();
                if (_i >= _t.Length)
                    return izq;

                // A '+' or '-' reached here follows a complete operand, so it is binary. Signs at
                // the start of an operand are handled by LeerUnario.
                var op = _t[_i];
                if (op != '+' && op != '-' && op != '&')
                    return izq;
                _i += 1;

                var der = LeerProducto();
                if (op == '&')
                {
                    // '&' turns numbers into text too, so 1 & 2 gives "12".
                    izq = ATexto(izq) + ATexto(der);
                }
                else if (op == '+' && (izq is string || der is string) && !((izq is not string ai || EsNumero(ai)) && (der is not string ad || EsNumero(ad))))
                {
                    // En VB6 '+' con una cadena concatena si la cadena no es numérica.
                    izq = ATexto(izq) + ATexto(der);
                }
                else
                {
                    izq = op == '+' ? ANumero(izq) + ANumero(der) : ANumero(izq) - ANumero(der);
                }
            }
        }

        /// <summary>
        /// Both operands always go through ANumero, so non-numeric text multiplies as 0, or as its
        /// numeric head.
        /// </summary>
        private object? LeerProducto()
        {
            var izq = LeerUnario();
            while (true)
            {
                SaltarBlancos();
                if (_i >= _t.Length)
                    return izq;

                var op = _t[_i];
                if (op != '*' && op != '/')
                    return izq;
                _i += 1;

                var der = LeerUnario();
                if (op == '*')
                {
                    izq = ANumero(izq) * ANumero(der);
                }
                else
                {
                    var divisor = ANumero(der);
                    // Division by zero becomes a readable evaluation error instead of decimal's
                    // exception; DIV is the variant that gives 0.
                    if (divisor == 0m)
                        throw new ErrorFormula("División por cero. Si puede pasar, usa DIV(a,b), que devuelve 0 en ese caso.");
                    izq = ANumero(izq) / divisor;
                }
            }
        }

        /// <summary>
        /// Signs bind tighter than * and /, and they repeat recursively: "--3" is 3 and -'abc' is
        /// 0. The result is always a decimal, so a unary '+' also turns numeric text into a number.
        /// </summary>
        private object? LeerUnario()
        {
            SaltarBlancos();
            if (_i < _t.Length && (_t[_i] == '-' || _t[_i] == '+'))
            {
                var signo = _t[_i];
                _i += 1;
                var valor = LeerUnario();
                return signo == '-' ? -ANumero(valor) : ANumero(valor);
            }
            return LeerPrimario();
        }

        private object? LeerPrimario()
        {
            SaltarBlancos();
            if (_i >= _t.Length)
                throw new ErrorFormula("La fórmula se acaba antes de tiempo.");

            var c = _t[_i];
            // A parenthesised group reads a full expression, comparisons included, and then
            // requires the closing ')'.
            if (c == '(')
            {
                _i += 1;
                var dentro = LeerExpresion();
                Esperar(')');
                return dentro;
            }
            if (c == '\'' || c == '"')
                return LeerTexto(c);
            // A leading '.' starts a number, so ".5" is read as 0.5.
            if (char.IsDigit(c) || (c == '.'))
                return LeerNumero();
            // Names are always function calls. There are no bare variables, so a name without '('
            // is rejected.
            if (char.IsLetter(c) || c == '_' || c == '@')
                return LeerNombreOFuncion();

            throw new ErrorFormula($"No se entiende el carácter '{c}' en la posición {_i + 1}.");
        }

        /// <summary>
        /// The opening quote decides which quote closes the text, and the other kind is an ordinary
        /// character. A doubled quote stands for one, so 'it''s' reads as it's.
        /// </summary>
        private string LeerTexto(char comilla)
        {
            _i += 1;
            var sb = new StringBuilder();
            while (_i < _t.Length)
            {
                var c = _t[_i];
                if (c == comilla)
                {
                    // Una comilla doblada es una comilla literal dentro del texto.
                    if (_i + 1 < _t.Length && _t[_i + 1] == comilla)
                    {
                        sb.Append(comilla);
                        _i += 2;
                        continue;
                    }
                    _i += 1;
                    return sb.ToString();
                }
                sb.Append(c);
                _i += 1;
            }
            throw new ErrorFormula("Hay un texto sin cerrar: falta la comilla final.");
        }

        /// <summary>
        /// Only digits and at most one '.' are read, with no exponent or comma. For "1.2.3" at top
        /// level this reads 1.2, and ComprobarQueNoSobraNada then reports the leftover ".3".
        /// </summary>
        private decimal LeerNumero()
        {
            var inicio = _i;
            var punto = false;
            while (_i < _t.Length && (char.IsDigit(_t[_i]) || (_t[_i] == '.' && !punto)))
            {
                if (_t[_i] == '.') punto = true;
                _i += 1;
            }
            var texto = _t[inicio.._i];
            // A lone "." gets through the loop but fails TryParse, which raises the error.
            return decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out var valor)
                ? valor
                : throw new ErrorFormula($"\"{texto}\" no es un número válido.");
        }

        private object? LeerNombreOFuncion()
        {
            var inicio = _i;
            // '$' is allowed inside names, so TRIM$ or MID$ is read as a single name.
            while (_i < _t.Length && (char.IsLetterOrDigit(_t[_i]) || _t[_i] == '_' || _t[_i] == '$' || _t[_i] == '@'))
                _i += 1;
            var nombre = _t[inicio.._i];

            SaltarBlancos();
            if (_i >= _t.Length || _t[_i] != '(')
                throw new ErrorFormula($"\"{nombre}\" no es una función conocida (¿faltan los paréntesis?).");

            // Arguments are evaluated before the function is chosen, so every argument is computed
            // even when unused. IIF(0, 1/0, 2) still fails with division by zero.
            var argumentos = LeerArgumentos();
            return Aplicar(nombre, argumentos);
        }

        /// <summary>
        /// An empty "()" gives an empty list. Otherwise arguments are full expressions separated by
        /// commas, and a trailing comma fails because an expression is expected before ')'.
        /// </summary>
        private List<object?> LeerArgumentos()
        {
            var lista = new List<object?>();
            Esperar('(');
            SaltarBlancos();
            if (_i < _t.Length && _t[_i] == ')')
            {
                _i += 1;
                return lista;
            }
            while (true)
            {
                lista.Add(LeerExpresion());
                SaltarBlancos();
                if (_i < _t.Length && _t[_i] == ',')
                {
                    _i += 1;
                    continue;
                }
                break;
            }
            Esperar(')');
            return lista;
        }

        private object? Aplicar(string nombre, List<object?> a)
        {
            // Function names are case-insensitive. Arguments beyond those a function reads are
            // evaluated but ignored.
            var nombreMayus = nombre.ToUpperInvariant();
            switch (nombreMayus)
            {
                case "CAMPO":
                    Falta(2, nombre);
                    // Without a CAMPO callback the value is null, which later converts to 0 or to
                    // empty text.
                    return _campo?.Invoke(Texto(0), Texto(1));
                case "CALCULO":
                    // Si no se sabe calcular, vale 0.
                    Falta(1, nombre);
                    return _calculo?.Invoke(Texto(0)) ?? 0m;
                case "IIF":
                case "IF":
                    Falta(3, nombre);
                    // The condition is true when its number is non-zero. Comparison results (-1)
                    // and text such as '5' count as true, and 'NO' converts to 0, which counts as
                    // false.
                    return Numero(0) != 0m ? Arg(1) : Arg(2);
                case "NZ":
                    // Nullsafe: si el primer argumento está vacío/nulo devuelve el segundo si lo hay.
                    Falta(1, nombre);
                    {
                        var primero = Arg(0);
                        // Blank text counts as empty, but 0 does not, so NZ(0, 5) gives 0.
                        var vacio = primero is null || primero is DBNull || (primero is string vacia && vacia.Trim().Length == 0);
                        if (!vacio)
                            return primero;
                        // With a single argument, an empty first value becomes an empty string.
                        return a.Count > 1 ? Arg(1) : string.Empty;
                    }
                case "ABS":
                    Falta(1, nombre);
                    return Math.Abs(Numero(0));
                case "VAL":
                    Falta(1, nombre);
                    return ANumero(Arg(0));
                case "INT":
                    Falta(1, nombre);
                    // Truncation goes toward zero, so INT(-2.7) is -2.
                    return decimal.Truncate(Numero(0));
                case "ROUND":
                    Falta(1, nombre);
                    // The number of decimals is clamped to 0..15 and then truncated to int, so
                    // ROUND(1.2345, 2.9) uses 2 places and gives 1.23. Midpoints round away from
                    // zero: ROUND(2.5) is 3 and ROUND(-2.5) is -3.
                    return Math.Round(
                        Numero(0),
                        a.Count > 1 ? (int)Math.Max(0m, Math.Min(15m, Numero(1))) : 0,
                        MidpointRounding.AwayFromZero);
                case "DIV":
                    Falta(2, nombre);
                    // A zero divisor gives 0 instead of an error.
                    return Numero(1) == 0m ? 0m : Numero(0) / Numero(1);
                case "LEN":
                    Falta(1, nombre);
                    // Counts the length of the text form and returns it as a decimal, so it can be
                    // used in arithmetic. LEN(12.50) counts "12.50", which is 5.
                    return (decimal)Texto(0).Length;
                case "TRIM$":
                case "TRIM":
                    Falta(1, nombre);
                    return Texto(0).Trim();
                case "UCASE":
                case "UCASE$":
                    Falta(1, nombre);
                    return Texto(0).ToUpperInvariant();
                case "LCASE":
                case "LCASE$":
                    Falta(1, nombre);
                    return Texto(0).ToLowerInvariant();
                case "LEFT$":
                case "LEFT":
                {
                    Falta(2, nombre);
                    var texto = Texto(0);
                    // Counts are truncated, so LEFT('ABC', 1.9) is "A". A zero or negative count
                    // gives empty text, and a count past the end returns the whole text.
                    var cuantos = (int)Math.Truncate(Numero(1));
                    if (cuantos <= 0) return string.Empty;
                    return cuantos >= texto.Length ? texto : texto[..cuantos];
                }
                case "RIGHT":
                case "RIGHT$":
                {
                    Falta(2, nombre);
                    var texto = Texto(0);
                    var cuantos = (int)Math.Truncate(Numero(1));
                    if (cuantos <= 0) return string.Empty;
                    // The range ^cuantos.. takes the last cuantos characters, so RIGHT('ABCDEF',
                    // 2) is "EF".
                    return cuantos >= texto.Length ? texto : texto[^cuantos..];
                }
                case "MID":
                case "MID$":
                {
                    Falta(2, nombre);
                    var texto = Texto(0);
                    // Positions are 1-based, and a start below 1 is treated as 1.
                    var inicio = (int)Math.Truncate(Numero(1));
                    if (inicio < 1) inicio = 1;
                    if (inicio > texto.Length) return string.Empty;
                    // VB6: Mid(texto, pos, cuantos) — cuantos opcional.
                    var maximo = texto.Length - (inicio - 1);
                    var cuantos = a.Count > 2 ? (int)Math.Truncate(Numero(2)) : maximo;
                    if (cuantos <= 0) return string.Empty;
                    if (cuantos > maximo) cuantos = maximo;
                    return texto.Substring(inicio - 1, cuantos);
                }
                default:
                    // Unknown names fail here instead of evaluating to an empty value.
                    throw new ErrorFormula($"La función \"{nombre}\" todavía no está implementada en el motor de impresos.");
            }

            // Missing optional arguments read as null, which means 0 as a number and "" as text.
            object? Arg(int i) => i < a.Count ? a[i] : null;
            decimal Numero(int i) => ANumero(Arg(i));
            string Texto(int i) => ATexto(Arg(i));
            // Only a minimum count is checked, and only after all arguments have already been
            // evaluated.
            void Falta(int cuantos, string quien)
            {
                if (a.Count < cuantos)
                    throw new ErrorFormula($"{quien} necesita {cuantos} argumento(s) y le has dado {a.Count}.");
            }
        }

        /// <summary>
        /// Blanks before the expected character are skipped. The reported position is 1-based and
        /// points at the unexpected character, or one past the end.
        /// </summary>
        private void Esperar(char c)
        {
            SaltarBlancos();
            if (_i >= _t.Length || _t[_i] != c)
                throw new ErrorFormula($"Falta un '{c}' en la posición {_i + 1}.");
            _i += 1;
        }

        /// <summary>
        /// Uses char.IsWhiteSpace, so tabs and line breaks inside a formula separate tokens just
        /// like spaces.
        /// </summary>
        private void SaltarBlancos()
        {
            while (_i < _t.Length && char.IsWhiteSpace(_t[_i]))
                _i += 1;
        }
    }
}
