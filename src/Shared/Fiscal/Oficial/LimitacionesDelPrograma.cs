/*
 * Holds the fixed list of program limitations in Todas and turns it into two things: a text for
 * the screen and a stored acknowledgement. Texto walks Todas twice, first the entries with Bloquea
 * set and then the rest, and wraps each explanation with Partir. ComponerAcuse writes a
 * pipe-separated record whose first field is Version, and HayQuePreguntar and DescribirAcuse read
 * that same record back, so the field order and the invariant formatting must stay in step across
 * the three. Raising Version makes every stored record older than the list, which brings the
 * notice back.
 */
using System.Globalization;
using System.Text;

namespace SolvaDor.Shared.Fiscal.Oficial;

/// <summary>
/// Lo que WELBEVIO todavía NO hace, escrito dentro del programa a propósito.
///
/// Un programa de facturación que calla lo que no cubre deja que el usuario se
/// entere cuando ya ha emitido facturas con él. Esta lista existe para evitar
/// eso, y el usuario la tiene que aceptar una vez como acuse escrito.
/// </summary>
public static class LimitacionesDelPrograma
{
    /// <summary>Número de la versión de la lista. El acuse guarda este número: si algún
    /// día la lista crece, el aviso vuelve a salir aunque el usuario ya la hubiera leído.</summary>
    public const int Version = 5;

    /// <summary>
    /// Entries that can stop the user from issuing an invoice they must issue, kept in the same
    /// order as in Todas.
    /// </summary>
    public static IReadOnlyList<LimitacionDelPrograma> Bloqueantes
    {
        // Filters and copies on every access, so each caller gets a fresh list and changing it
        // never touches Todas; with the current entries it holds the four marked Bloquea = true.
        get { return Todas.Where(l => l.Bloquea).ToList(); }
    }

    /// <summary>El texto de la lista tal y como se muestra en pantalla.</summary>
    public static string Texto(string versionPrograma, DateTime hoy)
    {
        // One builder is shared by the local Bloque function and by the header and footer lines
        // below, so the order of the calls is the order of the text.
        var sb = new StringBuilder();

        // Writes one titled section; it closes over sb, so it only works inside Texto.
        void Bloque(string titulo, IEnumerable<LimitacionDelPrograma> cuales)
        {
            // Materialised once, so the count check and the loop below run the filter a single
            // time.
            var lista = cuales.ToList();
            // A section with no entries is left out entirely, heading included, so the screen
            // never shows an empty title.
            if (lista.Count == 0) return;

            sb.AppendLine(titulo);
            // The underline is as long as the title: a 10-character title gets 10 dashes.
            sb.AppendLine(new string('-', titulo.Length));
            sb.AppendLine();

            foreach (var l in lista)
            {
                // Each entry shows its area in brackets, then its title; the explanation goes
                // under it, indented by four spaces.
                sb.AppendLine($"[{l.Area}] {l.Titulo}");
                // Width 92 plus the four-space indent keeps each explanation line at 96 characters
                // at most, unless a single word is longer than 92.
                foreach (var linea in Partir(l.Explicacion, 92))
                    sb.AppendLine("    " + linea);
                // A blank line separates one entry from the next and also closes the section.
                sb.AppendLine();
            }
        }

        sb.AppendLine("LO QUE solvaDor TODAVÍA NO HACE");
        sb.AppendLine("============================");
        sb.AppendLine();
        // The list number printed here is Version, the same value ComponerAcuse stores, so the
        // screen and the acknowledgement refer to the same list. The date goes through
        // interpolation, so the current culture supplies the date separator.
        sb.AppendLine($"Versión del programa: {versionPrograma}    Lista nº {Version}    " +
                      $"Generado el {hoy:dd/MM/yyyy}");
        sb.AppendLine();
        sb.AppendLine("Esta lista está dentro del programa a propósito. Un programa de facturación que");
        sb.AppendLine("calla lo que no cubre deja que te enteres cuando ya has emitido facturas con él.");
        sb.AppendLine("Lo que NO aparece aquí sí está hecho y probado; lo que aparece, no.");
        sb.AppendLine();

        // Blocking entries come first, then the minor ones; both filters keep the order of Todas,
        // and since Bloquea is a bool each entry falls in exactly one of the two sections.
        Bloque("ESTO PUEDE IMPEDIRTE EMITIR ALGO QUE TENGAS QUE EMITIR", Todas.Where(l => l.Bloquea));
        Bloque("Y ESTO SON LIMITACIONES MENORES, QUE CONVIENE SABER", Todas.Where(l => !l.Bloquea));

        // Closing lines, written after both sections whether or not either one was printed.
        sb.AppendLine("La lista se mantiene al día: cuando algo de aquí se termina, desaparece de esta");
        sb.AppendLine("pantalla y se cuenta en el fichero de cambios de esa entrega.");

        return sb.ToString();
    }

    /// <summary>Parte un texto en líneas de como mucho <paramref name="ancho"/> caracteres, sin cortar palabras.</summary>
    internal static List<string> Partir(string texto, int ancho)
    {
        // Holds the finished lines, while actual holds the line still being built.
        var salida = new List<string>();
        var actual = new StringBuilder();

        // Splits on spaces only and drops empty pieces, so runs of spaces collapse to one; a null
        // text gives an empty list.
        foreach (var palabra in (texto ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Flushes the current line when a space plus the next word would pass ancho. With
            // ancho 10 and «uno dos tres cuatro»: «uno dos» is 7, adding «tres» would make 12, so
            // «uno dos» is emitted; «tres» plus «cuatro» would make 11, so «tres» is emitted and
            // «cuatro» ends on its own line. The Length > 0 check stops an empty line from being
            // emitted before a word longer than ancho, which then stands alone.
            if (actual.Length > 0 && actual.Length + 1 + palabra.Length > ancho)
            {
                salida.Add(actual.ToString());
                actual.Clear();
            }
            // The separator goes only between words, never at the start of a line.
            if (actual.Length > 0) actual.Append(' ');
            actual.Append(palabra);
        }
        // The last line is never flushed inside the loop, so it is added here.
        if (actual.Length > 0) salida.Add(actual.ToString());

        return salida;
    }

    /// <summary>
    /// El acuse que se guarda cuando el usuario acepta la lista:
    /// nº de la lista, cuándo, quién y en qué versión del programa.
    /// </summary>
    public static string ComponerAcuse(string usuario, DateTime cuando, string versionPrograma)
    {
        // The fields go in this order: list number, moment of acceptance, user, program version.
        // Numbers and time are written with the invariant culture, so HayQuePreguntar can parse
        // the first field whatever culture the machine uses; a null user or version becomes an
        // empty field instead of failing.
        return string.Join("|", new[]
        {
            Version.ToString(CultureInfo.InvariantCulture),
            cuando.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            (usuario ?? "").Trim(),
            (versionPrograma ?? "").Trim()
        });
    }

    /// <summary>
    /// Un cambio de lista vuelve a molestar al usuario con ella aunque ya la hubiera leído.
    /// Por eso el acuse guarda el número de la versión.
    /// </summary>
    public static bool HayQuePreguntar(string acuseGuardado)
    {
        // A missing or blank record means the list was never accepted, so the user is asked.
        var s = (acuseGuardado ?? "").Trim();
        if (s.Length == 0) return true;

        // Split always returns at least one element, so a[0] exists even when there is no pipe.
        var a = s.Split('|');
        // A first field that is not a plain integer counts as no acceptance.
        if (!int.TryParse(a[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return true;

        // Only records from an earlier list ask again: with Version 5, a record starting with 4
        // returns true, and one starting with 5 or higher returns false.
        return n < Version;
    }

    /// <summary>Texto de la línea de acuse, para enseñarlo en pantalla. Vacío si no hay acuse válido.</summary>
    public static string DescribirAcuse(string acuseGuardado)
    {
        // Reads the fields in the order ComponerAcuse writes them: number, time, user.
        var partes = (acuseGuardado ?? "").Split('|');
        // With fewer than three fields there is no user field to read, so nothing is shown; unlike
        // HayQuePreguntar, this does not check that the first field is a number.
        if (partes.Length < 3) return "";

        var quien = partes[2].Trim();
        var cuando = partes[1].Trim();
        // It needs at least the user or the time to say anything.
        if (quien.Length == 0 && cuando.Length == 0) return "";

        // A missing user becomes «un usuario» and a missing time drops the « el …» part, so a
        // record with an empty user field but a time present yields a sentence naming «un usuario»
        // at that time.
        return "Esta lista (nº " + partes[0].Trim() + ") ya la leyó y aceptó " +
               (quien.Length > 0 ? quien : "un usuario") +
               (cuando.Length > 0 ? " el " + cuando : "") + ".";
    }

    /// <summary>
    /// Lo que todavía NO hace WELBEVIO. Cuando algo de aquí se termina, se quita de la lista.
    /// </summary>
    public static IReadOnlyList<LimitacionDelPrograma> Todas { get; } = new List<LimitacionDelPrograma>
    {
        // --------------------------------------------------- Listados ---

        new LimitacionDelPrograma
        {
            // Texto shows only Area, Titulo and Explicacion; Bloquea = false puts this entry in
            // the minor section and keeps it out of Bloqueantes.
            Clave = "TICKET_CANJEADO_EN_TRES_LISTADOS",
            Area = "Listados",
            Bloquea = false,
            Titulo = "Tres listados suman el ticket canjeado y su factura sustitutiva",
            Explicacion = "Cuando un ticket se canjea por una factura a nombre del cliente, " +
                          "la misma venta queda en dos facturas: el ticket y la sustitutiva. " +
                          "Los números que van a Hacienda (modelos 347 y 340), el panel de " +
                          "inicio y los listados que totalizan ya cuentan esa venta UNA vez. " +
                          "Pero el Diario de Ventas, el Listado de Facturas y su variante de " +
                          "gastos financieros sacan una fila por factura y suman en el pie " +
                          "las dos: su total sale de más por el importe de los tickets que " +
                          "hayas canjeado. Las dos facturas existen de verdad y la AEAT " +
                          "tiene las dos, así que las filas están bien; lo que no descuenta " +
                          "es el total del pie."
        },

        // ------------------------------------------------ Facturación ---

        new LimitacionDelPrograma
        {
            Clave = "AUTOFACTURA",
            Area = "Facturación",
            Bloquea = true,
            Titulo = "No se puede emitir una autofactura ni una factura expedida por un tercero",
            Explicacion = "Son los dos casos en los que la factura no la expide quien vende: " +
                          "la hace el comprador (autofactura) o se la encarga a una asesoría o a un tercero. " +
                          "El esquema de la AEAT los contempla y solvaDor siempre emite como " +
                          "«expedida por el propio obligado». Si tu actividad necesita alguno de los dos, " +
                          "este programa todavía no te sirve para esa parte."
        },
        new LimitacionDelPrograma
        {
            Clave = "IGIC_IPSI",
            Area = "Impuestos",
            Bloquea = true,
            Titulo = "No se puede EMITIR con IGIC (Canarias) ni con IPSI (Ceuta y Melilla)",
            Explicacion = "El programa calcula, declara y registra con IVA. Si tu empresa está en " +
                          "Canarias, Ceuta o Melilla y tiene que repercutir IGIC o IPSI, este programa " +
                          "todavía no te sirve: no están sus tipos, y la lista de claves de operación " +
                          "de la AEAT es DISTINTA para el IGIC (seis códigos significan otra cosa). " +
                          "Lo que sí puedes hacer, desde la entrega 644, es facturar A un cliente de " +
                          "esos territorios siendo peninsular o balear: eso no lleva IGIC, es una " +
                          "entrega exenta por el artículo 21 igual que una exportación, y se activa " +
                          "con la casilla «Canarias, Ceuta y Melilla (fuera del IVA)» de su ficha. " +
                          "Ojo: a ese cliente no se le puede vender por el TPV, porque una operación " +
                          "exenta necesita factura completa. " +
                          "Si el domicilio de tu empresa (Tablas → Empresas) es de Canarias, Ceuta o " +
                          "Melilla, el programa no emite ninguna factura: saldría registrada en la AEAT con IVA."
        },
        new LimitacionDelPrograma
        {
            Clave = "NO_SUJETA_N1",
            Area = "Impuestos",
            Bloquea = true,
            Titulo = "No se puede facturar una operación NO SUJETA al IVA por los artículos 7 o 14 (N1)",
            Explicacion = "El registro de la AEAT distingue dos clases de «no sujeta»: la de las " +
                          "reglas de localización (N2: un servicio a un cliente de fuera, que el " +
                          "programa sí hace) y la de los artículos 7 y 14 de la Ley del IVA (N1: por " +
                          "ejemplo, la transmisión de un negocio entero). La N1 no se puede generar. " +
                          "Si tienes que facturar una operación así, consúltalo con tu asesor antes: " +
                          "facturarla con IVA o como exenta sería declarar otra cosa."
        },
        new LimitacionDelPrograma
        {
            Clave = "IDENTIFICACION_03_07",
            Area = "Facturación",
            Bloquea = false,
            Titulo = "Un cliente no se puede identificar con pasaporte ni como «no censado»",
            Explicacion = "El registro admite identificar al cliente con su pasaporte (tipo 03) o, " +
                          "si es una persona con NIF español que no está en el censo de la AEAT, como " +
                          "«no censado» (tipo 07). El programa identifica a los clientes españoles por " +
                          "su NIF y a los extranjeros por su NIF-IVA o el documento de su país (tipo 04). " +
                          "A un cliente con NIF español que la AEAT no encuentra en su censo, la AEAT " +
                          "le rechaza la factura completa: hazle un ticket o pídele un NIF censado."
        },

        new LimitacionDelPrograma
        {
            Clave = "REPRESENTANTE",
            Area = "Facturación",
            Bloquea = false,
            Titulo = "No se declara el representante de la empresa",
            Explicacion = "El registro de la AEAT admite un representante del obligado tributario. " +
                          "solvaDor no lo envía. Solo importa si alguien factura en tu nombre con representación."
        },
        new LimitacionDelPrograma
        {
            Clave = "COTEJO_NIF_LOCAL",
            Area = "Control",
            Bloquea = false,
            Titulo = "La comprobación automática de manipulación no mira el NIF del cliente",
            Explicacion = "El programa comprueba solo, al arrancar y cada pocas horas, que nadie " +
                          "haya cambiado por fuera el número, la fecha, el total ni la cuota de " +
                          "una factura ya declarada, y avisa si lo han hecho. El NIF del " +
                          "destinatario no entra en esa comprobación local. SÍ lo detecta " +
                          "«Cotejar con la AEAT» (Tablas > Empresas > VERI*FACTU), que compara " +
                          "el registro entero."
        },
        new LimitacionDelPrograma
        {
            Clave = "TIPO_FACTURA_NO_SUBSANABLE",
            Area = "Facturación",
            Bloquea = false,
            Titulo = "El tipo de una factura ya registrada no se puede corregir subsanando",
            Explicacion = "Si una factura se emitió con el tipo equivocado (por ejemplo una " +
                          "rectificativa como si fuera normal), la subsanación no puede cambiarlo: " +
                          "hay que anular el registro y volver a emitir. Es una limitación del propio " +
                          "sistema de la AEAT, no del programa."
        },

        // --------------------------------------------------- Idiomas ---

        new LimitacionDelPrograma
        {
            Clave = "AVISOS_SOLO_ES",
            Area = "Idiomas",
            Bloquea = false,
            Titulo = "Los avisos de VERI*FACTU están solo en castellano",
            Explicacion = "El programa está en castellano, catalán, gallego, aranés, inglés y " +
                          "francés, pero los mensajes de VERI*FACTU se muestran siempre en castellano. " +
                          "Es una obligación española y los textos son largos y delicados; traducirlos " +
                          "mal sería peor."
        },
        new LimitacionDelPrograma
        {
            Clave = "ARANES_SIN_REVISAR",
            Area = "Idiomas",
            Bloquea = false,
            Titulo = "La traducción al aranés está sin revisar por un hablante",
            Explicacion = "Se hizo siguiendo la norma del Conselh Generau d'Aran, pero sin dominar " +
                          "la lengua. Antes de usarla de cara a un cliente conviene que la lea alguien que la hable."
        },

        // ---------------------------------------------------- Impresión ---

        new LimitacionDelPrograma
        {
            Clave = "TICKET_ROLLO",
            Area = "Impresión",
            Bloquea = false,
            Titulo = "El ticket sale con un alto fijo, no «a medida» del rollo",
            Explicacion = "El motor de impresos trabaja por páginas de alto fijo, así que un ticket " +
                          "de una sola línea gasta el mismo papel que uno de cuatro. Se puede ajustar " +
                          "el alto en el propio impreso."
        },

        // -------------------------------------------------- Producción ---

        new LimitacionDelPrograma
        {
            Clave = "SIN_PRODUCCION",
            Area = "Control",
            Bloquea = true,
            Titulo = "Todavía no se ha probado contra el entorno de PRODUCCIÓN de la AEAT",
            Explicacion = "Todo el ciclo —emitir, enviar, anular, subsanar, cotejar— está probado " +
                          "contra la sede de la AEAT, pero en su entorno de PRUEBAS. Antes de facturar " +
                          "de verdad con este programa, haz una factura de prueba en Producción y " +
                          "comprueba que la AEAT la admite."
        },
    };
}
