namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Los datos fiscales del destinatario de una factura, que son los que se declaran en la factura.
/// </summary>
public sealed class DatosFiscalesDeLaFactura
{
    public string Nif { get; init; } = "";

    public string NombreFiscal { get; init; } = "";

    public string CodigoPais { get; init; } = "";

    public bool Comunitario { get; init; }

    public bool Extracomunitario { get; init; }

    public bool SujetoPasivo { get; init; }

    public bool TerritorioSinIva { get; init; }

    /// <summary>
    /// A null argument keeps the current value, so this method can never set a field to null; to
    /// clear a text field, pass "".
    /// </summary>
    public DatosFiscalesDeLaFactura Con(
        string? nif = null,
        string? nombreFiscal = null,
        string? codigoPais = null,
        bool? comunitario = null,
        bool? extracomunitario = null,
        bool? sujetoPasivo = null,
        bool? territorioSinIva = null)
    {
        return new DatosFiscalesDeLaFactura
        {
            Nif = nif ?? Nif,
            NombreFiscal = nombreFiscal ?? NombreFiscal,
            CodigoPais = codigoPais ?? CodigoPais,
            Comunitario = comunitario ?? Comunitario,
            Extracomunitario = extracomunitario ?? Extracomunitario,
            SujetoPasivo = sujetoPasivo ?? SujetoPasivo,
            TerritorioSinIva = territorioSinIva ?? TerritorioSinIva,
        };
    }
}

/// <summary>
/// Si se pueden corregir los datos fiscales de una factura, y en qué términos.
/// </summary>
public sealed class DecisionCorreccion
{
    public bool SePuede { get; init; }

    public string PorQueNo { get; init; } = "";

    public string Advertencia { get; init; } = "";
}

/// <summary>
/// La puerta para corregir los datos fiscales del destinatario de una factura. Solo se abre cuando la AEAT ha
/// RECHAZADO su registro: entonces no tiene nada de ella en sus libros y corregirlos no contradice nada declarado.
///
/// Lo que queda fuera, y se queda fuera a propósito:
/// - El número, la fecha, la base, la cuota y el total, y el tipo de factura. Lo que está mal en una factura YA
///   emitida se corrige con una RECTIFICATIVA y no aquí.
/// </summary>
public static class CorreccionDatosFiscalesFactura
{
    public static readonly IReadOnlyList<string> CamposQueSePuedenCorregir =
    [
        "NIF del destinatario",
        "Nombre fiscal del destinatario",
        "País del destinatario",
        "Comunitario",
        "Extracomunitario",
        "Sujeto pasivo",
        "Canarias, Ceuta y Melilla (fuera del IVA)",
    ];

    /// <summary>
    /// These lists are only labels for display; Decidir and Cambios do not read them.
    /// </summary>
    public static readonly IReadOnlyList<string> CamposQueNoSeTocanNunca =
    [
        "Número de factura",
        "Fecha de expedición",
        "Base imponible",
        "Cuota de IVA",
        "Importe total",
        "Tipo de factura",
    ];

    /// <summary>
    /// Decide si se pueden corregir los datos fiscales de la factura según su situación en la AEAT.
    /// </summary>
    public static DecisionCorreccion Decidir(SituacionFacturaEnAeat situacion)
    {
        if (situacion is null)
        {
            throw new ArgumentNullException(nameof(situacion));
        }

        // The correction is allowed only when the sending decision for the same situation is
        // AltaPorRechazo, so both screens agree on which invoices count as rejected.
        var operativa = OperativaAltaVerifactu.Decidir(situacion);

        if (operativa.Operativa == OperativaAlta.AltaPorRechazo)
        {
            // El único caso en el que se permite.
            return new DecisionCorreccion
            {
                SePuede = true,
                Advertencia =
                    "La AEAT RECHAZÓ el registro de esta factura, así que NO TIENE NADA de ella en sus libros. Ese es el único " +
                    "caso en el que corregir sus datos fiscales no contradice nada de lo declarado, y por eso es el único en el " +
                    "que solvaDor lo permite.\n\n" +
                    "Lo que se corrige son los datos del DESTINATARIO: NIF, nombre fiscal, país y las casillas fiscales. El número " +
                    "de factura, la fecha y los importes NO se tocan: son lo que la identifica y lo que la hace valer.\n\n" +
                    "⚠ Si la factura YA se la has entregado al cliente, esto no es lo que toca. Un dato fiscal equivocado en una " +
                    "factura que ya está en manos del cliente se arregla con una RECTIFICATIVA, no retocándola (RD 1619/2012, arts. " +
                    "6.1.d y 15). Esta puerta es para la factura que se quedó atascada antes de llegar a ningún sitio.\n\n" +
                    "El cambio queda apuntado en la Vitácora con el antes y el después, siempre, aunque tengas la Vitácora apagada.",
            };
        }

        // PorQueNo is filled only when SePuede is false; Advertencia is filled only when it is
        // true.
        var porQueNo = PorQueNoSePuede(situacion, operativa);
        return new DecisionCorreccion { SePuede = false, PorQueNo = porQueNo };
    }

    private static string PorQueNoSePuede(SituacionFacturaEnAeat situacion, DecisionOperativaAlta operativa)
    {
        // The order of the checks sets which reason wins: a record waiting for a reply comes
        // before any state already known. This is needed because that state may still change.
        if (situacion.HayAlgoEsperandoRespuesta)
        {
            return "Hay un registro de esta factura esperando respuesta de la AEAT. Hasta que conteste no se sabe si va a quedar registrada, y de eso depende si sus datos se pueden tocar o no. Espera y vuelve a mirarlo.";
        }

        // This must come before the plain AltaEnAeat check, or a cancelled invoice would be
        // described as simply registered.
        if (situacion.AltaEnAeat && situacion.AnulacionEnAeat)
        {
            return "Para la AEAT esta factura está ANULADA: tiene el alta y tiene la anulación. Sus datos no se tocan. Si la operación tiene que volver a existir, se emite una factura nueva.";
        }

        if (situacion.AltaEnAeat)
        {
            return
                "La AEAT TIENE esta factura registrada, así que sus datos fiscales ya están declarados y no se retocan.\n\n" +
                "Lo que toca aquí es «Corregir el registro (subsanar)»: manda un alta nueva con los datos de ahora y la AEAT la sustituye, " +
                "quedando las dos en la cadena. Y si lo que está mal son los IMPORTES, entonces no es ni una cosa ni la otra: es una RECTIFICATIVA.";
        }

        if (situacion.AnulacionEnAeat)
        {
            return "La AEAT no tiene el alta de esta factura pero SÍ tiene una anulación suya. Con cualquier registro de esa factura en sus libros, un alta nueva se rechaza siempre (ERROR 2 del anexo), así que corregirla no serviría de nada. Si la operación tiene que quedar registrada, se emite otra factura.";
        }

        if (situacion.HayAlgoApartado)
        {
            return "El registro de esta factura está apartado a propósito («No enviable» o «Anulado»): no ha llegado a la AEAT, pero tampoco lo ha rechazado. Si lo que quieres es mandarla, sácala de apartados e inténtalo: si la AEAT la rechaza, entonces sí podrás corregir sus datos desde aquí.";
        }

        // Falls back to Explicacion when the operation gives no PorQueNo, so the message never
        // ends with only the fixed sentence.
        return "La AEAT no ha rechazado nada de esta factura, así que no hay ningún dato que esta pantalla pueda corregir. " + (operativa.PorQueNo.Length > 0 ? operativa.PorQueNo : operativa.Explicacion);
    }

    /// <summary>
    /// Los cambios entre los datos de antes y los de después, uno por elemento, para la línea de la Vitácora.
    /// </summary>
    public static IReadOnlyList<string> Cambios(DatosFiscalesDeLaFactura antes, DatosFiscalesDeLaFactura despues)
    {
        if (antes is null)
        {
            throw new ArgumentNullException(nameof(antes));
        }

        if (despues is null)
        {
            throw new ArgumentNullException(nameof(despues));
        }

        var lista = new List<string>();

        // The order of these calls is the order of the log entries. Text fields come first, then
        // the check boxes.
        Texto(lista, "NIF", antes.Nif, despues.Nif);
        Texto(lista, "Nombre fiscal", antes.NombreFiscal, despues.NombreFiscal);
        Texto(lista, "País", antes.CodigoPais, despues.CodigoPais);

        Casilla(lista, "Comunitario", antes.Comunitario, despues.Comunitario);
        Casilla(lista, "Extracomunitario", antes.Extracomunitario, despues.Extracomunitario);
        Casilla(lista, "Sujeto pasivo", antes.SujetoPasivo, despues.SujetoPasivo);
        Casilla(lista, "Canarias, Ceuta y Melilla", antes.TerritorioSinIva, despues.TerritorioSinIva);

        return lista;
    }

    public static bool NoCambiaNada(DatosFiscalesDeLaFactura antes, DatosFiscalesDeLaFactura despues)
    {
        return Cambios(antes, despues).Count == 0;
    }

    /// <summary>
    /// La línea de la Vitácora
    /// </summary>
    public static string TextoParaLaVitacora(string numSerieFactura, IReadOnlyList<string> cambios)
    {
        var serie = (numSerieFactura ?? "").Trim();
        if (serie.Length == 0)
        {
            serie = "(sin número)";
        }

        // A null list and an empty one both print "(nada)".
        var texto = cambios is null || cambios.Count == 0 ? "(nada)" : string.Join("; ", cambios);

        return "Corrección de los datos fiscales de la factura " + serie +
               " (permitida porque la AEAT había RECHAZADO su registro y no la tiene en sus libros). " + texto + ".";
    }

    private static void Texto(List<string> cambios, string campo, string? antes, string? despues)
    {
        // Values are trimmed and null counts as "", so null → "" and "ABC " → "ABC" record no
        // change.
        var a = (antes ?? "").Trim();
        var d = (despues ?? "").Trim();
        if (string.Equals(a, d, StringComparison.Ordinal))
        {
            return;
        }

        // An empty value is shown as "(vacío)" so a cleared field can be seen; for example "NIF:
        // B1 → (vacío)".
        cambios.Add(campo + ": " + Visible(a) + " → " + Visible(d));
    }

    private static void Casilla(List<string> cambios, string campo, bool antes, bool despues)
    {
        if (antes == despues)
        {
            return;
        }

        cambios.Add(campo + ": " + (antes ? "sí" : "no") + " → " + (despues ? "sí" : "no"));
    }

    private static string Visible(string valor)
    {
        return valor.Length == 0 ? "(vacío)" : valor;
    }
}
