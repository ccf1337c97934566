using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.SoporteWhatsApp;

/// <summary>
/// Interprete de mensajes de WhatsApp sin datos correctos, basado en palabras
/// clave y reglas de exclusion para no atender por error mensajes mal formados.
/// </summary>
public static class InterpreteWhatsApp
{
    /// <summary>
    /// Palabras que por si solas entienden como un saludo o una peticion de menu.
    /// </summary>
    private static readonly HashSet<string> PalabrasMenu = new(StringComparer.Ordinal)
    {
        "hola",
        "buenas",
        "menu",
        "ayuda",
        "opciones",
        "inicio"
    };

    /// <summary>
    /// Verbos con los que se ordena reenviar un documento por correo.
    /// </summary>
    private static readonly string[] VerbosEnvio =
    [
        "reenvia",
        "reenviar",
        "reenviame",
        "reenviadme",
        "reenvio",
        "reenvien",
        "reenvieme",
        "reenviarme",
        "envia",
        "enviar",
        "enviame",
        "enviadme",
        "envien",
        "envieme",
        "enviarme",
        "manda",
        "mandar",
        "mandame",
        "mandadme",
        "manden",
        "mandeme",
        "mandarme",
        "pasa",
        "pasame",
        "pasadme",
        "pasarme"
    ];

    /// <summary>
    /// Palabras con las que se pregunta por el precio de compra de un articulo.
    /// </summary>
    private static readonly string[] PalabrasPrecio =
    [
        "precio",
        "precios",
        "cuanto",
        "cuesta",
        "costo",
        "vale",
        "valia",
        "cobrasteis",
        "cobrais",
        "vendisteis",
        "vendeis"
    ];

    /// <summary>
    /// Palabras que se apartan de una consulta de precio para quedarse solo
    /// con el articulo por el que se pregunta.
    /// </summary>
    private static readonly HashSet<string> PalabrasVacias = new(StringComparer.Ordinal)
    {
        "a",
        "al",
        "como",
        "que",
        "el",
        "la",
        "los",
        "las",
        "lo",
        "le",
        "les",
        "un",
        "una",
        "unos",
        "unas",
        "de",
        "del",
        "me",
        "nos",
        "mi",
        "mis",
        "por",
        "para",
        "en",
        "y",
        "o",
        "se",
        "es",
        "esta",
        "estan",
        "fue",
        "hola",
        "buenas",
        "favor",
        "gracias",
        "ultimo",
        "ultima",
        "ultimos",
        "ultimas",
        "ultimamente",
        "habeis",
        "hemos",
        "han",
        "ha",
        "has",
        "vez",
        "saber",
        "quiero",
        "querria",
        "necesito",
        "podeis",
        "puedes",
        "decir",
        "decirme",
        "dime",
        "decidme",
        "compre",
        "compramos",
        "pague",
        "pagamos",
        "precio",
        "precios",
        "cuanto",
        "cuesta",
        "costo",
        "vale",
        "valia",
        "cobrasteis",
        "cobrais",
        "cobrado",
        "vendisteis",
        "vendeis",
        "vendido"
    };

    /// <summary>
    /// Palabras de relleno que pueden acompañar a una consulta sin cambiar
    /// su sentido.
    /// </summary>
    private static readonly HashSet<string> PalabrasDeRelleno = new(StringComparer.Ordinal)
    {
        "a",
        "al",
        "de",
        "del",
        "el",
        "la",
        "los",
        "las",
        "lo",
        "un",
        "una",
        "unos",
        "unas",
        "y",
        "o",
        "en",
        "me",
        "mi",
        "mis",
        "nos",
        "nuestra",
        "nuestras",
        "nuestro",
        "nuestros",
        "su",
        "sus",
        "que",
        "cual",
        "cuales",
        "cuantas",
        "cuantos",
        "todas",
        "todos",
        "ultima",
        "ultimo",
        "ultimas",
        "ultimos",
        "numero",
        "num",
        "nro",
        "n",
        "tengo",
        "tenemos",
        "ver",
        "veo",
        "lista",
        "listado",
        "dame",
        "dime",
        "decidme",
        "quiero",
        "querria",
        "necesito",
        "puedes",
        "podeis",
        "podrias",
        "podriais",
        "por",
        "favor",
        "porfa",
        "gracias",
        "hola",
        "buenas",
        "buenos",
        "dias",
        "tardes",
        "noches"
    };

    /// <summary>
    /// Palabras que delatan la peticion de hablar con una persona.
    /// </summary>
    private static readonly HashSet<string> PalabrasDePersona = new(StringComparer.Ordinal)
    {
        "persona",
        "humano",
        "humana",
        "agente",
        "comercial",
        "operador",
        "operadora",
        "hablar",
        "llamar",
        "telefono",
        "contacto"
    };

    /// <summary>
    /// Palabras con las que se pregunta por las facturas impagadas.
    /// </summary>
    private static readonly HashSet<string> PalabrasDeDeuda = new(StringComparer.Ordinal)
    {
        "debo",
        "debemos",
        "deuda",
        "deudas",
        "saldo",
        "impagada",
        "impagadas",
        "vencida",
        "vencidas",
        "vencido",
        "vencidos"
    };

    /// <summary>
    /// Palabras que delatan que la pregunta es por facturas vencidas.
    /// </summary>
    private static readonly HashSet<string> PalabrasDeVencido = new(StringComparer.Ordinal)
    {
        "vencida",
        "vencidas",
        "vencido",
        "vencidos"
    };

    /// <summary>
    /// Palabras con las que se pregunta o anuncia el pago de facturas.
    /// </summary>
    private static readonly HashSet<string> PalabrasDePago = new(StringComparer.Ordinal)
    {
        "pagar",
        "pago",
        "pagos"
    };

    /// <summary>
    /// Palabras con las que se alude a los recibos de cobro.
    /// </summary>
    private static readonly HashSet<string> PalabrasDeRecibo = new(StringComparer.Ordinal)
    {
        "recibo",
        "recibos"
    };

    /// <summary>
    /// Palabras que delatan algo pendiente de pagar o de entregar.
    /// </summary>
    private static readonly HashSet<string> PalabrasDePendiente = new(StringComparer.Ordinal)
    {
        "pendiente",
        "pendientes"
    };

    /// <summary>
    /// Palabras con las que se pregunta por las entregas en el reparto.
    /// </summary>
    private static readonly HashSet<string> PalabrasDeEntrega = new(StringComparer.Ordinal)
    {
        "entrega",
        "entregas",
        "entregar",
        "entregais",
        "entregareis",
        "entregan",
        "llega",
        "llegan",
        "llegara",
        "llegaran",
        "llegada",
        "llegar",
        "recibire"
    };

    /// <summary>
    /// Palabras que, ademas del relleno, admite la consulta de pendientes.
    /// </summary>
    private static readonly HashSet<string> RellenoDePendientes = new(StringComparer.Ordinal)
    {
        "pendiente",
        "pendientes",
        "pagar",
        "pago",
        "pagos",
        "debo",
        "debemos",
        "deuda",
        "deudas",
        "saldo",
        "impagada",
        "impagadas",
        "vencida",
        "vencidas",
        "vencido",
        "vencidos",
        "recibo",
        "recibos",
        "cuanto",
        "sin",
        "hay",
        "os",
        "es"
    };

    /// <summary>
    /// Palabras que, ademas del relleno, admite la consulta de entregas.
    /// </summary>
    private static readonly HashSet<string> RellenoDeEntregas = new(StringComparer.Ordinal)
    {
        "entrega",
        "entregas",
        "entregar",
        "entregais",
        "entregareis",
        "entregan",
        "llega",
        "llegan",
        "llegara",
        "llegaran",
        "llegada",
        "llegar",
        "recibire",
        "fecha",
        "fechas",
        "prevista",
        "previstas",
        "previsto",
        "previstos",
        "pendiente",
        "pendientes",
        "servir",
        "sin",
        "cuando",
        "ya",
        "va",
        "van",
        "hay",
        "os",
        "es"
    };

    /// <summary>
    /// Nombres de los tipos de documento que se reconocen en un mensaje.
    /// </summary>
    private static readonly (string Palabra, TipoDocumentoWhatsApp Tipo)[] PalabrasDocumento =
    [
        ("factura", TipoDocumentoWhatsApp.Factura),
        ("albaran", TipoDocumentoWhatsApp.Albaran),
        ("pedido", TipoDocumentoWhatsApp.Pedido),
        ("presupuesto", TipoDocumentoWhatsApp.Presupuesto)
    ];

    /// <summary>
    /// Interpreta el texto de un cliente. No comprueba que el mensaje traiga
    /// los datos correctos, solo que hay seguridad razonable en la intencion.
    /// </summary>
    public static PeticionWhatsApp Interpretar(string mensaje)
    {
        // Null, empty or whitespace-only text gives no words and is answered with the main menu,
        // not as an unknown message.
        var palabras = Palabras(mensaje);
        if (palabras.Count == 0)
        {
            return new PeticionWhatsApp(IntencionWhatsApp.Menu);
        }

        // El tipo de documento se busca primero porque decide que consultas
        // caben en el mensaje.
        var (tipoEnMensaje, posicionTipo) = BuscarTipoDocumento(palabras);

        // Sin verbo de envio, las consultas de pendientes y de entregas se
        // comprueban antes que los documentos.
        if (!palabras.Any(p => Parecida(p, VerbosEnvio)))
        {
            if (PreguntaPorPendientes(palabras, tipoEnMensaje))
            {
                // The pending-payments intent is accepted only if every other word is known. The
                // type word is exempt, and so are words with digits, which become the number. Any
                // unrelated word makes the message not understood instead of guessing.
                return !SoloPalabrasConocidas(palabras, posicionTipo, RellenoDePendientes)
                    ? NoEntendida()
                    : new PeticionWhatsApp(
                        IntencionWhatsApp.FacturasPendientes,
                        NumeroDocumento: BuscarNumeroDocumento(palabras, posicionTipo),
                        Anio: BuscarAnio(palabras),
                        SoloVencidas: palabras.Any(PalabrasDeVencido.Contains));
            }

            // This is checked after pending payments. A message that fits both, such as "pedido
            // pendiente" with a debt word, is treated as pending payments.
            if (PreguntaPorEntregas(palabras, tipoEnMensaje))
            {
                // Un albaran con numero, o palabras ajenas a la consulta de
                // entregas, dejan el mensaje sin entender.
                var numeroEnMensaje = BuscarNumeroDocumento(palabras, posicionTipo);
                // A numbered delivery note is a document that has already been issued, so it is
                // not read as a question about an upcoming delivery. An order number is still
                // passed on.
                if ((tipoEnMensaje == TipoDocumentoWhatsApp.Albaran && numeroEnMensaje is not null)
                    || !SoloPalabrasConocidas(palabras, posicionTipo, RellenoDeEntregas))
                {
                    return NoEntendida();
                }

                return new PeticionWhatsApp(
                    IntencionWhatsApp.EntregasPrevistas,
                    NumeroDocumento: numeroEnMensaje);
            }
        }

        // From here on, a message with a document type always ends in InterpretarDocumento. The
        // price, person and menu checks below never see it.
        if (tipoEnMensaje is not null)
        {
            return InterpretarDocumento(palabras, tipoEnMensaje.Value, posicionTipo);
        }

        // The pair "a como" catches price questions that have no price word, such as "a como esta
        // el tornillo". The single words are too common to trigger alone.
        if (palabras.Any(p => Parecida(p, PalabrasPrecio)) || ContieneSecuencia(palabras, "a", "como"))
        {
            // El articulo es lo que queda al apartar el relleno de la pregunta
            // y las palabras del precio.
            var articulo = string.Join(
                " ",
                palabras.Where(p => !PalabrasVacias.Contains(p) && !Parecida(p, PalabrasPrecio)));

            // A question made only of filler and price words, such as "cuanto cuesta", names no
            // item and is rejected.
            return articulo.Length == 0
                ? NoEntendida()
                : new PeticionWhatsApp(IntencionWhatsApp.PrecioVendido, Articulo: articulo);
        }

        // This is checked after price, so "cuanto vale llamar" is read as a price query about
        // "llamar".
        if (palabras.Any(PalabrasDePersona.Contains))
        {
            return new PeticionWhatsApp(IntencionWhatsApp.HablarConPersona);
        }

        // Greeting and menu words count only in short messages of up to three words. Longer texts
        // that merely start with "hola" are not taken as a menu request.
        if (palabras.Count <= 3 && palabras.Any(PalabrasMenu.Contains))
        {
            return new PeticionWhatsApp(IntencionWhatsApp.Menu);
        }

        return NoEntendida();
    }

    /// <summary>
    /// Dice si el mensaje pregunta por facturas pendientes de pago. Solo cabe
    /// sin tipo de documento o con el de factura.
    /// </summary>
    private static bool PreguntaPorPendientes(List<string> palabras, TipoDocumentoWhatsApp? tipo)
    {
        // Any type other than an invoice, such as a delivery note or order, rules out a
        // pending-payments query.
        if (tipo is not null and not TipoDocumentoWhatsApp.Factura)
        {
            return false;
        }

        var pide = palabras.Any(PalabrasDePendiente.Contains);
        var paga = palabras.Any(PalabrasDePago.Contains);
        var facturado = palabras.Any(PalabrasDeRecibo.Contains);

        // A debt word alone is enough. "pendiente" needs an invoice, a payment word or a receipt
        // word beside it. A payment word alone needs an invoice.
        return palabras.Any(PalabrasDeDeuda.Contains)
               || (pide && (tipo == TipoDocumentoWhatsApp.Factura || paga || facturado))
               || paga && tipo == TipoDocumentoWhatsApp.Factura;
    }

    /// <summary>
    /// Dice si el mensaje pregunta por entregas. No cabe con facturas ni
    /// presupuestos.
    /// </summary>
    private static bool PreguntaPorEntregas(List<string> palabras, TipoDocumentoWhatsApp? tipo)
    {
        // Deliveries make sense only with no type, an order or a delivery note.
        if (tipo is TipoDocumentoWhatsApp.Factura or TipoDocumentoWhatsApp.Presupuesto)
        {
            return false;
        }

        return palabras.Any(PalabrasDeEntrega.Contains)
               || tipo == TipoDocumentoWhatsApp.Pedido && palabras.Any(p => PalabrasDePendiente.Contains(p) || p == "servir");
    }

    /// <summary>
    /// Interpreta los mensajes que traen un tipo de documento: listar los
    /// documentos o reenviar uno.
    /// </summary>
    private static PeticionWhatsApp InterpretarDocumento(
        List<string> palabras,
        TipoDocumentoWhatsApp tipo,
        int posicionTipo)
    {
        var ultimo = palabras.Any(p => p is "ultima" or "ultimo");
        var anio = BuscarAnio(palabras);
        var numero = BuscarNumeroDocumento(palabras, posicionTipo);
        var envia = palabras.Any(p => Parecida(p, VerbosEnvio));

        // A send verb plus a number skips the unknown-word check. Free text around a resend
        // request is tolerated, but listing requests must contain only known words.
        if (!(envia && numero is not null) && !SoloPalabrasConocidas(palabras, posicionTipo))
        {
            return NoEntendida();
        }

        if (envia)
        {
            // A send verb with no number and no "ultima" or "ultimo" lists documents, keeping any
            // year. With a number, that number is resent, and "ultimo" is set only when no number
            // was given.
            return numero is null && !ultimo
                ? new PeticionWhatsApp(IntencionWhatsApp.ListarDocumentos, TipoDocumento: tipo, Anio: anio)
                : new PeticionWhatsApp(
                    IntencionWhatsApp.ReenviarDocumento,
                    TipoDocumento: tipo,
                    NumeroDocumento: numero,
                    ElUltimo: numero is null && ultimo);
        }

        // Without a send verb, the result is always a listing. The number, last flag and year act
        // as filters.
        return new PeticionWhatsApp(
            IntencionWhatsApp.ListarDocumentos,
            TipoDocumento: tipo,
            NumeroDocumento: numero,
            ElUltimo: ultimo,
            Anio: anio);
    }

    private static PeticionWhatsApp NoEntendida()
    {
        return new PeticionWhatsApp(IntencionWhatsApp.NoEntendida);
    }

    /// <summary>
    /// Dice si todas las palabras, salvo la del tipo de documento, son relleno,
    /// verbos de envio, palabras de la lista adicional o llevan cifras.
    /// </summary>
    private static bool SoloPalabrasConocidas(List<string> palabras, int posicionTipo, HashSet<string>? masPalabras = null)
    {
        for (var i = 0; i < palabras.Count; i++)
        {
            var palabra = palabras[i];
            // Any word with digits passes, so numbers and years never cause a rejection.
            if (i == posicionTipo
                || palabra.Any(char.IsAsciiDigit)
                || (masPalabras?.Contains(palabra) ?? false)
                || PalabrasDeRelleno.Contains(palabra)
                || Parecida(palabra, VerbosEnvio))
            {
                continue;
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Busca la primera palabra que sea un tipo de documento, admitiendo un
    /// error de escritura.
    /// </summary>
    private static (TipoDocumentoWhatsApp? Tipo, int Posicion) BuscarTipoDocumento(List<string> palabras)
    {
        // Only the first matching word counts. Its index is what later lets the type word be
        // skipped and anchors the number search.
        for (var i = 0; i < palabras.Count; i++)
        {
            var palabra = palabras[i];

            // Se quita el plural antes de comparar: "albaranes" pasa a
            // "albaran" y el resto pierde la "s" final.
            if (palabra.EndsWith("es", StringComparison.Ordinal)
                && palabra.StartsWith("albaran", StringComparison.Ordinal))
            {
                palabra = "albaran";
            }
            else if (palabra.EndsWith('s'))
            {
                // Every other word loses a final "s", even one that is not a plural. This is
                // harmless because the result only has to come within distance 1 of a type name.
                palabra = palabra[..^1];
            }

            foreach (var (nombre, tipo) in PalabrasDocumento)
            {
                // One edit is allowed, so "fatcura" and "pedio" are both found.
                if (Distancia(palabra, nombre) <= 1)
                {
                    return (tipo, i);
                }
            }
        }

        return (null, -1);
    }

    /// <summary>
    /// Busca un año de cuatro cifras que empiece por 1 o 2 y vaya detras de
    /// "de" o "del".
    /// </summary>
    private static int? BuscarAnio(List<string> palabras)
    {
        // The loop starts at 1 because a year is taken only right after "de" or "del". A bare
        // "2024" is not read as a year.
        for (var i = 1; i < palabras.Count; i++)
        {
            if ((palabras[i - 1] is "de" or "del") && EsAnio(palabras[i]))
            {
                return int.Parse(palabras[i], System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        return null;
    }

    private static bool EsAnio(string palabra)
    {
        // Four ASCII digits starting with 1 or 2, so "2024" passes and "0123" or "3000" do not.
        return palabra.Length == 4
               && palabra.All(char.IsAsciiDigit)
               && palabra[0] is '1' or '2';
    }

    /// <summary>
    /// Busca el numero de documento: el primero con cifras detras de la palabra
    /// con el tipo y, si no lo hay, el primero delante. Un año detras de "de" o
    /// "del" no cuenta como numero.
    /// </summary>
    private static string? BuscarNumeroDocumento(List<string> palabras, int posicionTipo)
    {
        bool EsNumero(int i)
        {
            // A year after "de" or "del" is kept out of the number, so "factura 15 de 2024" gives
            // number "15". A bare "2024" can still be a number.
            return palabras[i].Any(char.IsAsciiDigit)
                   && !(i > 0 && palabras[i - 1] is "de" or "del" && EsAnio(palabras[i]));
        }

        // Words after the type are searched first. When the position is -1, this loop covers the
        // whole message and the next one does nothing.
        for (var i = posicionTipo + 1; i < palabras.Count; i++)
        {
            if (EsNumero(i))
            {
                // Numbers are returned upper-cased, so "f-15" becomes "F-15".
                return palabras[i].ToUpperInvariant();
            }
        }

        for (var i = 0; i < posicionTipo; i++)
        {
            if (EsNumero(i))
            {
                return palabras[i].ToUpperInvariant();
            }
        }

        return null;
    }

    private static bool ContieneSecuencia(List<string> palabras, string primera, string segunda)
    {
        for (var i = 1; i < palabras.Count; i++)
        {
            if (palabras[i - 1] == primera && palabras[i] == segunda)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Dice si la palabra es igual a alguna de la lista o, en las de seis
    /// letras o mas, difiere de ella en un error de escritura.
    /// </summary>
    private static bool Parecida(string palabra, string[] lista)
    {
        // Typos are tolerated only against entries of six or more letters. Short ones such as
        // "pasa", "manda" or "vale" must match exactly, so nearby common words are not taken for
        // them.
        return lista.Any(l => palabra == l
                              || (l.Length >= 6 && palabra is not ("cuando" or "cuenta") && Distancia(palabra, l) <= 1));
    }

    /// <summary>
    /// Parte el mensaje en palabras en minuscula y sin acentos. Las que llevan
    /// cifras solo pierden los guiones y barras de los extremos; las demas los
    /// pierden todos.
    /// </summary>
    public static List<string> Palabras(string? mensaje)
    {
        if (string.IsNullOrWhiteSpace(mensaje))
        {
            return [];
        }

        var normalizado = new System.Text.StringBuilder(mensaje.Length);
        // FormD splits accented letters into base letter plus mark, and the marks are dropped
        // below. "factúra" becomes "factura", and "ñ" becomes "n".
        var descompuesto = mensaje.Normalize(System.Text.NormalizationForm.FormD);
        for (var i = 0; i < descompuesto.Length; i++)
        {
            var car = descompuesto[i];

            // Las marcas de tilde y demas acentos quedan como caracteres aparte
            // tras la descomposicion y no aportan nada al comparar palabras.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(car)
                == System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Only letters, digits, "-" and "/" survive. Everything else becomes a space, so
            // punctuation splits words.
            normalizado.Append(char.IsLetterOrDigit(car) || car is '-' or '/' ? char.ToLowerInvariant(car) : ' ');
        }

        return normalizado.ToString()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Any(char.IsAsciiDigit)
                ? p.Trim('-', '/')
                : p.Replace("-", string.Empty).Replace("/", string.Empty))
            .Where(p => p.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Distancia de edicion con trasposiciones. Si las longitudes difieren en
    /// mas de dos letras devuelve 3 sin calcular.
    /// </summary>
    private static int Distancia(string a, string b)
    {
        // Callers only compare the result against 1, so any value above 1 means no match. Three is
        // returned early to skip building the matrix.
        if (Math.Abs(a.Length - b.Length) > 2)
        {
            return 3;
        }

        // Row i and column j hold the cost of turning the first i letters of a into the first j
        // letters of b. Row 0 and column 0 are plain insertions and deletions.
        var m = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++)
        {
            m[i, 0] = i;
        }

        for (var j = 0; j <= b.Length; j++)
        {
            m[0, j] = j;
        }

        for (var i = 1; i <= a.Length; i++)
        {
            for (var j = 1; j <= b.Length; j++)
            {
                var coste = a[i - 1] == b[j - 1] ? 0 : 1;
                m[i, j] = Math.Min(Math.Min(m[i - 1, j] + 1, m[i, j - 1] + 1), m[i - 1, j - 1] + coste);

                // Trasposiciones de dos caracteres contiguos, "dnis" por "dins".
                if (i > 1
                    && j > 1
                    && a[i - 1] == b[j - 2]
                    && a[i - 2] == b[j - 1])
                {
                    // A swap of two adjacent letters costs 1 instead of 2. This keeps "fatcura"
                    // within one edit of "factura".
                    m[i, j] = Math.Min(m[i, j], m[i - 2, j - 2] + 1);
                }
            }
        }

        return m[a.Length, b.Length];
    }
}
