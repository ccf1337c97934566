/*
 * Turns a reply from the AEAT into a text the user can act on. Traducir takes the raw message and
 * uses the code it is given, or pulls one out of the message with ExtraerCodigo. It looks that
 * code up with Explicar, and EsAviso decides whether the text opens as "registered, only a
 * warning" or as "not admitted". The explanations sit in one static table keyed by code, and a
 * code missing from it leaves the message untouched. The table is never changed after it is built,
 * so the methods keep no state between calls and can be called in any order.
 */
using System.Text;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// El mensaje que devuelve la AEAT, en claro: el qué, el porqué y el qué hacer para cada
/// código de error funcional conocido.
/// </summary>
public static class ErroresAeat
{
    /// <summary>
    /// Keys are codes exactly as ExtraerCodigo returns them: digits only, with no padding. Explicar
    /// trims the code but does not strip leading zeros, so "04104" would not find the "4104" entry.
    /// Each value is shown after the prefix that Traducir builds, which already names the code. The
    /// case-insensitive comparer makes no difference for keys made only of digits.
    /// </summary>
    private static readonly Dictionary<string, string> Explicaciones =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["4104"] =
                "La AEAT no reconoce el NIF de TU EMPRESA (\"ObligadoEmision\" es quien factura). " +
                "Lo comprueba junto con el nombre, así que casi siempre falla porque el nombre fiscal " +
                "no es el que consta en el censo, o está sin rellenar. Ve a Tablas > Empresas y repasa " +
                "NIF y Nombre fiscal: tienen que ser los que Hacienda tiene de ese NIF (una persona " +
                "física va con apellidos y luego nombre).",

            ["4116"] =
                "El NIF de tu empresa tiene un formato que no es de NIF. Repásalo en Tablas > Empresas: " +
                "nueve caracteres, sin espacios, sin guiones y sin el prefijo ES.",

            ["4112"] =
                "El certificado con el que se firma el envío NO está autorizado a presentar por el " +
                "NIF de tu empresa. OJO, que esto se confunde siempre: el NIF del certificado NO tiene " +
                "que ser el mismo que el de la empresa. Lo que hace falta es que la AEAT admita a ese " +
                "titular para presentar por ese NIF (el propio titular, un apoderado, un colaborador " +
                "social o el sello de la sociedad). Dos salidas: si el NIF de la empresa es el " +
                "correcto, el arreglo está en la AEAT, apoderando a esa persona; si el NIF de la " +
                "empresa estaba mal puesto, se corrige en Tablas > Empresas.",

            ["4105"] =
                "La AEAT no reconoce el NIF del REPRESENTANTE (quien presenta por la empresa).",

            ["4123"] =
                "El NIF del representante no está en el censo de la AEAT.",

            ["4117"] =
                "El NIF del representante tiene un formato incorrecto.",

            ["4102"] =
                "Al envío le falta un campo obligatorio, o no cumple el esquema oficial. Esto es cosa " +
                "del programa, no tuya: mándame la captura.",

            ["4106"] =
                "Hay una fecha con formato incorrecto. Cosa del programa: mándame la captura.",

            ["2001"] =
                "La AEAT no reconoce el NIF del CLIENTE de esa factura. Repásalo en su ficha " +
                "(Clientes > NIF): si es español tiene que existir en el censo; si es de fuera, el " +
                "cliente debe estar marcado como comunitario o extracomunitario, y entonces no se " +
                "manda como NIF español.",

            ["1193"] =
                "El NIF del cliente tiene que estar identificado y ser distinto del de tu empresa. " +
                "Repasa la ficha del cliente: no puedes facturarte a ti mismo.",

            ["2004"] =
                "La AEAT quiere que la marca de tiempo del registro sea de hace menos de 4 minutos, y " +
                "ésta se generó antes — es lo que pasa siempre que una factura se manda con retraso " +
                "(sin internet, la AEAT caída, o un registro que se quedó atascado y se reenvía días " +
                "después). No se puede \"arreglar\": esa marca de tiempo entra en la huella, y cambiarla " +
                "rompería el encadenamiento. Mientras las facturas salgan en el momento, no aparece.",

            ["2007"] =
                "Esta factura iba marcada como la PRIMERA de la cadena, pero cuando llegó la AEAT ya " +
                "tenía otras facturas tuyas con este mismo programa. Pasa cuando los registros llegan " +
                "desordenados: normalmente porque uno anterior se quedó rechazado, se siguieron emitiendo " +
                "facturas detrás, y al arreglarlo el viejo llegó después que los nuevos. No hay nada que " +
                "hacer con la que ya está; lo que conviene es no dejar registros rechazados sin resolver " +
                "mientras se sigue facturando.",

            ["2005"] =
                "El importe total de la factura no le cuadra a la AEAT con las bases, cuotas y recargos " +
                "del desglose. La factura ha entrado igual, pero hay que corregirla con una subsanación.",

            ["2006"] =
                "La cuota total no le cuadra a la AEAT con las cuotas de IVA y de recargo del desglose. " +
                "La factura ha entrado igual, pero hay que corregirla con una subsanación.",

            ["2008"] =
                "La huella del registro anterior es igual que la de este. Es de la cadena: avísame.",

            ["2009"] =
                "Falta la clave de régimen en una línea con IPSI. Cosa del programa: avísame.",

            ["2000"] =
                "La huella de ese registro no le cuadra a la AEAT. Es un fallo del programa calculándola, " +
                "no un dato mal puesto: no lo toques y avísame — es lo más serio que puede salir aquí.",

            ["2002"] =
                "La huella del registro anterior no tiene la longitud que debe. Avísame: es de la cadena.",

            ["2003"] =
                "La huella del registro anterior no cumple el formato. Avísame: es de la cadena.",

            ["3000"] =
                "La AEAT ya tenía un registro con este número y fecha. Si este ya se había intentado mandar y se perdió la respuesta, es el mismo y queda como aceptado. Si salía por primera vez, el que tiene la AEAT es OTRO con el mismo número (casi siempre, una copia de seguridad restaurada que ha vuelto a usar números): esta factura NO está declarada y hay que revisarlo antes de seguir.",

            ["3001"] =
                "Esa factura ya estaba dada de baja (anulada) en la AEAT: no se puede volver a anular ni " +
                "dar de alta con el mismo número.",

            ["3002"] =
                "La AEAT no tiene ese registro: no se puede anular ni subsanar algo que no le consta. Si el alta se rechazó, la anulación va «sin registro previo».",

            ["3003"] =
                "El certificado con el que se envía no tiene permiso para tocar ese registro (lo " +
                "presentó otro).",

            ["1105"] =
                "La fecha de la factura no es válida. Repásala en la propia factura.",

            ["1112"] =
                "La fecha de la factura es posterior a hoy. No se puede presentar una factura del " +
                "futuro: corrige la fecha.",

            ["1125"] =
                "La fecha de operación va más allá de lo que la AEAT admite. Repásala en la factura.",

            ["1142"] =
                "La cuota de IVA no cuadra con la base y el tipo de esa línea. Repasa los importes de " +
                "la factura.",

            ["1210"] =
                "El total de la factura no cuadra con la suma de bases y cuotas. Repasa los importes.",

            ["1216"] =
                "La cuota total no cuadra con la suma de las cuotas de IVA y de recargo. Repasa los " +
                "importes.",

            ["1176"] =
                "El NIF del productor del programa que va en el registro no es correcto. Cosa del " +
                "programa: avísame.",

            ["1177"] =
                "El identificador del sistema informático no es correcto. Cosa del programa: avísame.",

            ["1242"] =
                "La AEAT no reconoce este sistema informático. Cosa del programa: avísame.",

            ["1108"] =
                "El emisor del registro no coincide con el obligado a emitir la factura. Cosa del " +
                "programa: avísame.",

            ["1109"] =
                "La AEAT no reconoce un NIF de los que van en el registro. Mira en el texto de abajo de " +
                "cuál se queja: si dice \"SistemaInformatico\" es el del PRODUCTOR del programa (Tablas > " +
                "Empresas > Productor del programa); si dice \"emisor\", el de tu empresa.",

            ["1110"] =
                "La AEAT no reconoce un NIF de los que van en el registro. **Lo comprueba junto con el " +
                "nombre**, así que casi siempre el NIF está bien y lo que no cuadra es el nombre que va " +
                "a su lado. Mira en el texto de abajo de cuál se queja:\n" +
                "• \"bloque de SistemaInformatico\": es el PRODUCTOR del programa. Ve a Tablas > Empresas > Productor del " +
                "programa y pon el nombre tal y como consta en el censo para ese NIF (si el programa es " +
                "tuyo, es tu propio nombre fiscal; nada de \"prueba\" ni \"test\").\n" +
                "• \"Nombre o razon social del emisor\": es tu empresa. Repasa el Nombre fiscal en Tablas " +
                "> Empresas."
        };

    /// <summary>
    /// El código de error que trae un mensaje de la AEAT: el mensaje entero si es solo
    /// cifras, las cuatro cifras con que empieza, o las cifras que siguen a «código». Vacío
    /// si no hay ninguno.
    /// </summary>
    public static string ExtraerCodigo(string texto)
    {
        // Null becomes empty and surrounding spaces are dropped. The three tries below run in
        // order, and the first one that matches wins. A bare number of up to six digits comes back
        // whole, so "41045" gives "41045", but a seven-digit string falls through to the later
        // tries.
        var t = (texto ?? "").Trim();
        if (t.Length == 0) return "";
        // Viene pelado (4104).
        if (t.Length <= 6 && EsSoloDigitos(t)) return t;

        // Empieza por cuatro cifras seguidas de algo que no es cifra: «4104 ...».
        if (t.Length > 4 && !char.IsDigit(t[4]))
        {
            // This is reached only when a fifth character exists and is not a digit. So "4104 NIF
            // no identificado" gives "4104", while "41045 texto" skips this branch and returns
            // empty unless the word for code appears later.
            bool cuatroCifras = true;
            for (int i = 0; i < 4; i++)
            {
                if (!char.IsDigit(t[i])) { cuatroCifras = false; break; }
            }
            if (cuatroCifras) return t.Substring(0, 4);
        }

        // «código» o «codigo», con o sin tilde: las cifras que le siguen.
        int marca = t.Replace('ó', 'o').Replace('Ó', 'O').IndexOf("odigo", StringComparison.OrdinalIgnoreCase);
        // Swapping ó for o keeps the length, so the index found in the copy points to the same
        // place in t. Only the tail "odigo" is searched, which matches código, Código, CÓDIGO and
        // codigo alike; marca + 5 is the first character after that word.
        if (marca < 0) return "";

        var cifras = new StringBuilder();
        // Separator characters before the number are skipped, and any other character there ends
        // the search with nothing. After that, digits are taken until the first non-digit or until
        // six have been collected. Example: "Error código: 1110 (...)" skips ": ", collects 1110
        // and stops at the space. "código de error 1110" stops at the "d" and returns empty.
        for (int i = marca + 5; i < t.Length && cifras.Length < 6; i++)
        {
            char ch = t[i];
            if (char.IsDigit(ch))
                cifras.Append(ch);
            else if (cifras.Length > 0)
                break;
            else if (ch is not (' ' or '(' or '.' or ':' or '=' or '[' or '´'))
                break;
        }
        // Empty when nothing but separators, or no digit at all, followed the word.
        return cifras.ToString();
    }

    /// <summary>Si el código es un AVISO de la AEAT (2xxx) y no un error.</summary>
    public static bool EsAviso(string codigo)
    {
        var c = (codigo ?? "").Trim();
        // Exactly four digits starting with 2. So "2004" counts as a warning, while "1110",
        // "20041" and " 2004x" do not. The decision rests on this pattern alone, not on the table.
        return c.Length == 4 && c[0] == '2' && EsSoloDigitos(c);
    }

    /// <summary>La explicación de un código, o vacío si no se conoce.</summary>
    public static string Explicar(string codigo)
    {
        var c = (codigo ?? "").Trim();
        // Null or blank input gives empty without touching the table. A code not in the table also
        // gives empty, and Traducir reads that as "no explanation".
        return c.Length > 0 && Explicaciones.TryGetValue(c, out var v) ? v : "";
    }

    /// <summary>El texto que se enseña al gestor: el diagnóstico, y el mensaje de la AEAT
    /// debajo.</summary>
    public static string Traducir(string mensajeAeat, string codigoConocido = null)
    {
        var mensaje = (mensajeAeat ?? "").Trim();
        // A code the caller already holds takes priority over parsing the text. This way a message
        // that carries no code can still be explained, and a code found in the message cannot
        // override the caller's.
        var codigo = string.IsNullOrWhiteSpace(codigoConocido) ? ExtraerCodigo(mensaje) : codigoConocido.Trim();

        var explicacion = Explicar(codigo);
        // For an unknown or absent code, the AEAT's own text is returned alone, trimmed, with no
        // prefix.
        if (explicacion.Length == 0) return mensaje;

        var sb = new StringBuilder();
        // The opening sentence depends only on EsAviso, and the code inside it is the trimmed code
        // that was actually looked up.
        sb.Append(EsAviso(codigo)
            ? "La factura está REGISTRADA en la AEAT; esto es solo un aviso (" + codigo + "). "
            : "La AEAT no lo ha admitido (error " + codigo + "). ");
        sb.Append(explicacion);
        // The raw reply goes under the explanation, on a new line, only when there is one.
        // Example: Traducir("4104 NIF no identificado") gives "La AEAT no lo ha admitido (error
        // 4104). ", then the 4104 explanation, a line break and "Lo que contestó la AEAT: 4104 NIF
        // no identificado".
        if (mensaje.Length > 0)
            sb.Append(Environment.NewLine).Append("Lo que contestó la AEAT: ").Append(mensaje);
        return sb.ToString();
    }

    /// <summary>
    /// An empty string counts as not digits, so EsAviso("") is false. char.IsDigit also accepts
    /// decimal digits from other scripts, not just 0 to 9.
    /// </summary>
    private static bool EsSoloDigitos(string t) { foreach (var c in t) if (!char.IsDigit(c)) return false; return t.Length > 0; }
}
