namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// El destinatario de una factura, resuelto una sola vez.
///
/// En el XML de la AEAT el destinatario solo admite UNO de los tres identificadores
/// (art. 6.1.d. del RD 1007/2023): un NIF español —en España NUNCA se admite el NIF-IVA,
/// no hay equivalencia—, el NIF-IVA de OTRO país de la UE, o la identificación fiscal de
/// un país que NO es de la UE. Usar uno donde no toca «no se valida automáticamente, pero
/// puede rechazarse el registro», así que mandar un NIF español a un cliente extranjero
/// sale ACEPTADO aun estando mal.
///
/// Esta clase es lo único que lee el cliente y lo único que decide si vale.
/// </summary>
public sealed class DestinatarioFactura
{
    /// <summary>
    /// Message keys and their Spanish fallback go through TextoFiscal. The key must stay stable
    /// even if the fallback text is reworded.
    /// </summary>
    private static string T(string clave, string castellano) => TextoFiscal.T(clave, castellano);

    private static string T(string clave, string castellano, params object[] valores) =>
        TextoFiscal.T(clave, castellano, valores);

    // `init` y no `set`: la factura es algo que se CONSTRUYE y se emite; nada cambia su
    // destinatario a mitad de camino, y el que valida y el que manda ven lo mismo.
    public string NombreFiscal { get; init; } = "";
    /// <summary>
    /// Always stored normalised by the factories De and DesdeFicha. DeLaFactura copies it as it
    /// already was on the invoice.
    /// </summary>
    public string Nif { get; init; } = "";
    /// <summary>
    /// Upper case, two letters A to Z or empty when it comes through De. An empty value means the
    /// record carries no country.
    /// </summary>
    public string CodigoPais { get; init; } = "";
    /// <summary>
    /// Comunitario, Extracomunitario and TerritorioSinIva are the record's tick-boxes. Comprobar
    /// turns impossible combinations into errors rather than rejecting them here.
    /// </summary>
    public bool Comunitario { get; init; }
    public bool Extracomunitario { get; init; }

    /// <summary>
    /// Venta a Canarias, Ceuta o Melilla: territorio español SIN IVA. Es incompatible con
    /// Comunitario y Extracomunitario, y
    /// <see cref="Comprobar(DestinatarioFactura, DateTime, bool, bool, int, Func{string, bool}, Action{string}, Action{string})"/>
    /// da error si se marcan a la vez.
    /// </summary>
    public bool TerritorioSinIva { get; init; }
    /// <summary>
    /// Worked out once in De from the country and tick-boxes, and copied as is by DeLaFactura. It
    /// is not recomputed if the other properties differ.
    /// </summary>
    public bool Extranjero { get; init; }

    /// <summary>
    /// ¿El cliente es de FUERA de España? Si la ficha trae país, decide el país; si no,
    /// bastan las casillas Comunitario o Extracomunitario de su ficha.
    /// </summary>
    public static bool EsExtranjero(string codigoPais, bool comunitario, bool extracomunitario)
    {
        // A null country is treated like an empty one, so a missing value never throws.
        string pais = (codigoPais ?? "").Trim();
        // With no country, only the tick-boxes count: a customer with no country and no box ticked
        // is Spanish.
        if (pais.Length == 0) return comunitario || extracomunitario;
        // Once a country is present it outweighs the tick-boxes, so a customer ticked Comunitario
        // but with country ES is not foreign.
        return !MapeoFacturaVerifactu.EsPaisEspana(pais);
    }

    /// <summary>Construidor directo, para las llamadas por posición.</summary>
    public static DestinatarioFactura De(string nombreFiscal, string nif, string codigoPais,
        bool comunitario, bool extracomunitario, bool territorioSinIva = false)
    {
        // The country is trimmed and upper-cased before it is used for Extranjero, so "fr " and
        // "FR" give the same result.
        string pais = (codigoPais ?? "").Trim().ToUpperInvariant();
        return new DestinatarioFactura
        {
            NombreFiscal = (nombreFiscal ?? "").Trim(),
            Nif = NormalizarNif(nif),
            CodigoPais = pais,
            Comunitario = comunitario,
            Extracomunitario = extracomunitario,
            TerritorioSinIva = territorioSinIva,
            Extranjero = EsExtranjero(pais, comunitario, extracomunitario)
        };
    }

    /// <summary>
    /// Copia del destinatario de una factura ya resuelta — quien RECTIFICA no rellena su
    /// ficha, porque hereda el del original.
    /// </summary>
    public static DestinatarioFactura DeLaFactura(FacturaVerifactu f) => new()
    {
        NombreFiscal = f.NombreDestinatario,
        Nif = f.NifDestinatario,
        CodigoPais = f.CodigoPaisDestinatario,
        Comunitario = f.ClienteComunitario,
        Extracomunitario = f.ClienteExtracomunitario,
        TerritorioSinIva = f.ClienteTerritorioSinIva,
        Extranjero = f.DestinatarioExtranjero
    };

    /// <summary>Sin espacios, sin guiones y en mayúsculas.</summary>
    public static string NormalizarNif(string nif)
        => (nif ?? "").Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "");

    /// <summary>
    /// A partir de la ficha del cliente (los mismos nombres de columna que usa toda la
    /// aplicación).
    /// </summary>
    public static DestinatarioFactura DesdeFicha(IReadOnlyDictionary<string, object> ficha)
    {
        // Several possible column names, and the first non-empty one wins, in this order. A record
        // with both NIF and CIF uses NIF.
        string nif = Primero(ficha, "NIF", "CIF", "NifCif", "CifNif");
        string nombre = Primero(ficha, "NombreFiscal", "Nombre", "RazonSocial");
        // El país se lee de `CodPais` o de `Pais`, el primero que dé un código válido: hay
        // tablas que lo guardan en uno u otro sitio.
        string pais = NormalizarPais(Primero(ficha, "CodPais"), Primero(ficha, "Pais"));
        // Any of the three column spellings, as they stand, marks the customer as Comunitario.
        bool comunitario = MapeoFacturaVerifactu.Bool(ficha, "IntraComunitario")
            || MapeoFacturaVerifactu.Bool(ficha, "Intracomunitario") || MapeoFacturaVerifactu.Bool(ficha, "Comunitario");
        bool extra = MapeoFacturaVerifactu.Bool(ficha, "ExtraComunitario");
        bool territorio = MapeoFacturaVerifactu.Bool(ficha, "TerritorioSinIva");
        // Everything goes through De, so a record ends up with the same normalisation as a
        // positional call.
        return De(nombre, nif, pais, comunitario, extra, territorio);
    }

    // ── La ficha puede traer el mismo dato bajo varios nombres de columna: gana el
    //    primero que tenga algo dentro. ──
    private static string Primero(IReadOnlyDictionary<string, object> ficha, params string[] nombres)
    {
        foreach (var n in nombres)
        {
            // Texto must return a non-null string, because Length is read straight away. Empty
            // means "keep looking".
            var v = MapeoFacturaVerifactu.Texto(ficha, n);
            if (v.Length > 0) return v;
        }
        return "";
    }

    // El país se guarda de varias maneras según la tabla y el programa. Se toma lo que
    // sigue al último guion, si lo hay: si lo que sale es DOS letras de A a Z sin más, es
    // un país y no otra cosa.
    public static string NormalizarPais(params string[] candidatos)
    {
        // The candidates are tried in order. The first one that yields two letters wins, even if a
        // later one also does.
        foreach (var c in candidatos)
        {
            var t = (c ?? "").Trim().ToUpperInvariant();
            if (t.Length == 0) continue;
            // Only what follows the last hyphen is kept. "Francia - FR" gives "FR", while a value
            // with no hyphen is tested whole.
            var cola = t.LastIndexOf('-');
            if (cola >= 0) t = t[(cola + 1)..].Trim();
            // Exactly two ASCII letters. "ESPAÑA" or a three-letter code is skipped, and Ñ does
            // not count as A to Z.
            if (t.Length == 2 && t[0] is >= 'A' and <= 'Z' && t[1] is >= 'A' and <= 'Z')
                return t;
        }
        // When no candidate fits, the country is left empty. It is not guessed from the tax ID.
        return "";
    }

    /// <summary>
    /// Comprueba el destinatario antes de emitir. Los errores bloquean; el único aviso es
    /// el de un país sin estructura de NIF-IVA conocida, que no se puede comprobar.
    /// </summary>
    public static void Comprobar(DestinatarioFactura d, DateTime fechaExpedicion,
        bool esSimplificada, bool ticketSinCliente, int maxNombre,
        Func<string, bool> esNifValido, Action<string> error, Action<string> aviso)
    {
        // A ticket without a customer needs no name. But if the ticket does carry a customer, a
        // missing name gets its own message explaining why it is required.
        if (!ticketSinCliente)
        {
            if (string.IsNullOrWhiteSpace(d.NombreFiscal))
                error(T(esSimplificada
                    ? "Vf.Cliente.TicketConNifSinNombre"
                    : "Vf.Cliente.FaltaNombreFiscal", esSimplificada
                    ? "Este ticket lleva el NIF del cliente, así que también tiene que llevar su nombre fiscal: el registro oficial no admite un destinatario identificado sin nombre."
                    : "Falta el nombre fiscal del cliente."));
            else if (d.NombreFiscal.Length > maxNombre)
                error(T("Vf.Cliente.NombreDemasiadoLargo",
                    "El nombre fiscal del cliente pasa de {0} caracteres.", maxNombre));
        }

        // Foreign customers go down this branch even on tickets without a customer. Their ID is
        // never checked against the Spanish tax-ID rule here.
        if (d.Extranjero)
        {
            // Un cliente extranjero sin número no se puede facturar.
            if (string.IsNullOrWhiteSpace(d.Nif))
                error(T("Vf.Cliente.FaltaIdExtranjero",
                    "Falta el número de identificación fiscal del cliente extranjero (NIF-IVA o documento de su país)."));
            // La identificación extranjera admite como mucho 20 caracteres.
            else if (d.Nif.Length > 20)
                error(T("Vf.Cliente.IdExtranjeroLargo", "La identificación fiscal del cliente extranjero pasa de 20 caracteres."));
            else if (d.Comunitario)
            {
                // Forma del número identificador UE (EstructuraNifIva).
                var formaMal = EstructuraNifIva.Comprobar(d.CodigoPais, d.Nif);
                // Comprobar on the structure returns null when the form is fine. Otherwise it
                // returns a description that goes into the message.
                if (formaMal != null)
                    error(T("Vf.Cliente.NifIvaMalFormado",
                        "El NIF-IVA del cliente ({0}) no tiene la forma que le toca: {1}. Compruébalo en su ficha, y si no estás seguro consúltalo en el censo VIES de la Comisión Europea.", d.Nif, formaMal));
                // This depends on the issue date and not on today's date, so an invoice issued in
                // the past is judged by the rules of its own date.
                var brexit = EstructuraNifIva.ComprobarBrexit(d.CodigoPais, fechaExpedicion);
                if (brexit != null)
                    error(T("Vf.Cliente.Brexit", "Reino Unido: {0}.", brexit));
                // Código de país sin estructura conocida: aviso, no error.
                if (!EstructuraNifIva.HayReglaPara(EstructuraNifIva.CodigoParaNifIva(d.CodigoPais))
                    && !string.IsNullOrWhiteSpace(d.CodigoPais))
                    aviso(T("Vf.Cliente.SinEstructuraNifIva",
                        "No hay estructura de NIF-IVA conocida para el país {0}, así que no se ha podido comprobar la forma del número del cliente.", d.CodigoPais));
            }
        }
        else if (!ticketSinCliente)
        {
            // For a Spanish customer on a full invoice the tax ID is required and must pass
            // esNifValido. There is no warning stage.
            if (string.IsNullOrWhiteSpace(d.Nif))
                error(T("Vf.Cliente.FaltaNif", "Falta el NIF del cliente. Una factura completa lleva siempre el NIF del destinatario."));
            else if (!esNifValido(d.Nif))
                error(T("Vf.Cliente.NifNoValido",
                    "El NIF del cliente ({0}) no es válido: revisa la letra o el dígito de control en su ficha.", d.Nif));
        }

        // Runs after both branches and whatever came before. A single record can therefore pile up
        // several errors for one call.
        ComprobarCoherenciaPaisYCasillas(d, esNifValido, error);
    }

    /// <summary>
    /// La coherencia entre el país de la ficha y las casillas de origen, y entre el país y
    /// el NIF. Se comprueba siempre, también en los tickets sin cliente.
    /// </summary>
    private static void ComprobarCoherenciaPaisYCasillas(DestinatarioFactura d,
        Func<string, bool> esNifValido, Action<string> error)
    {
        // The country is assumed to be already normalised, non-null and upper case. Length is read
        // directly.
        string pais = d.CodigoPais;
        bool hayPais = pais.Length > 0;
        // The EU checks below exclude Spain explicitly. A customer ticked Extracomunitario with
        // country ES does not raise the "inside the EU" error.
        bool esEspana = MapeoFacturaVerifactu.EsPaisEspana(pais);

        // Extranjero por sus casillas, pero sin país en la ficha.
        if (d.Extranjero && !hayPais)
            error(T("Vf.Cliente.ExtranjeroSinPais",
                "El cliente es extranjero pero su ficha no dice de qué país. El registro tiene que llevar el código de país (ES, FR, DE...) junto a su identificación fiscal, y sin él la AEAT no lo admite."));

        // Marcado Comunitario con un país que no es de la UE.
        if (d.Comunitario && hayPais && !VerifactuValidador.EsPaisDeLaUe(pais))
            error(T("Vf.Cliente.ComunitarioFueraDeLaUe",
                "El cliente está marcado como Comunitario en su ficha, pero su país ({0}) no es de la Unión Europea. Una entrega intracomunitaria exenta solo puede ir a un país de la UE. Si es una exportación, márcalo como Extracomunitario; si el país está mal, corrígelo en su ficha.", pais));

        // Marcado Extracomunitario con un país de la UE distinto de España.
        if (d.Extracomunitario && hayPais && VerifactuValidador.EsPaisDeLaUe(pais)
            && !esEspana)
            error(T("Vf.Cliente.ExtracomunitarioDentroDeLaUe",
                "El cliente está marcado como Extracomunitario en su ficha, pero su país ({0}) SÍ es de la Unión Europea. Una exportación exenta es una venta a fuera de la UE. Si es una venta a otro país de la Unión, márcalo como Comunitario; si el país está mal, corrígelo en su ficha.", pais));

        // Canarias, Ceuta y Melilla son España: con otro país, la ficha está mal, y la
        // casilla no puede ir junto a Comunitario ni a Extracomunitario.
        if (d.TerritorioSinIva && hayPais && !esEspana)
            error(T("Vf.Cliente.TerritorioConPaisQueNoEsEspana",
                "El cliente está marcado como Canarias, Ceuta o Melilla en su ficha, pero su país es {0}. Esos territorios son España: o el país está mal, o lo que corresponde es la casilla de Extracomunitario. Corrígelo en su ficha antes de facturar.", pais));
        // The incompatibility is reported regardless of the country, so it is raised even if the
        // country check above has already fired.
        if (d.TerritorioSinIva)
        {
            if (d.Extracomunitario || d.Comunitario)
            {
                // When both boxes are ticked as well as the territory box, the message names
                // Comunitario.
                string que = d.Comunitario ? "Comunitario" : "Extracomunitario";
                error(T("Vf.Cliente.TerritorioIncompatible",
                    "El cliente tiene marcadas a la vez las casillas de {0} y de Canarias, Ceuta y Melilla, y son incompatibles. Deja solo la que corresponda: de las dos depende con qué exención sale la factura y si sus operaciones salen en el modelo 347.", que));
            }
        }

        // País extranjero con un NIF español válido en la ficha: uno de los dos está mal.
        if (hayPais && !esEspana && !string.IsNullOrWhiteSpace(d.Nif) && esNifValido(d.Nif))
            error(T("Vf.Cliente.PaisYNifSeContradicen",
                "La ficha del cliente se contradice: su país es {0} pero su identificación ({1}) tiene forma de NIF español. O el país o el NIF está mal. Corrige uno de los dos en la ficha antes de facturar.", pais, d.Nif));
    }

    /// <summary>Los mismos avisos y errores, envueltos en listas.</summary>
    public static (IReadOnlyList<string> Errores, IReadOnlyList<string> Avisos) Problemas(
        DestinatarioFactura d, DateTime fechaExpedicion, int maxNombre, Func<string, bool> esNifValido)
    {
        // Comprobar reports through callbacks. Here they are just the lists' Add methods, kept in
        // the order found.
        var e = new List<string>();
        var a = new List<string>();
        // It always checks as a full invoice. esSimplificada and ticketSinCliente are false, so
        // name and Spanish tax ID are always required.
        Comprobar(d, fechaExpedicion, false, false, maxNombre, esNifValido, e.Add, a.Add);
        return (e, a);
    }
}
