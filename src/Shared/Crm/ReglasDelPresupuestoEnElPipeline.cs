namespace SolvaDor.Shared.Crm;

/// <summary>
/// Un presupuesto, en el lado del CRM: lo justo para saber si cuelga de una oportunidad, cuánto
/// vale y a quién se le vendió. Las reglas de enlazar y de crear necesitan mirarlos SIN ir a la
/// base de datos, y por eso van aquí.
/// </summary>
public sealed class PresupuestoDelCrm
{
    /// <summary>
    /// Number of the quote; used as tiebreak in ordering and to pick the newest one.
    /// </summary>
    public int Numero { get; init; }
    public DateTime? Fecha { get; init; }
    public string CodCliente { get; init; } = "";
    public string NombreCliente { get; init; } = "";
    public decimal Total { get; init; }

    /// <summary>La oportunidad a la que cuelga. 0 = no cuelga de ninguna.</summary>
    public int IdOportunidad { get; init; }

    /// <summary>
    /// Que ya sea un pedido y no un presupuesto. Un pedido no se <i>enlaza</i>.
    /// </summary>
    public bool EsPedido { get; init; }

    public string Observaciones { get; init; } = "";
}

/// <summary>
/// La confirmación que se hace ANTES de llevarse el importe de un presupuesto a la oportunidad.
/// </summary>
public sealed class DecisionDelImporte
{
    /// <summary>Que el usuario tiene que responder antes de seguir. Si no, el importe se queda como está.</summary>
    public bool SePregunta { get; init; }

    public decimal ImporteDeLaOportunidad { get; init; }
    public decimal ImporteDelPresupuesto { get; init; }

    public static DecisionDelImporte NoHaceFalta() => new();
}

/// <summary>
/// La carta que dice si se puede hacer una cosa y, si no, por qué. Una regla pura no lanza la
/// excepción que la pantalla tendría que cazar.
/// </summary>
public sealed class DecisionDeEnlace
{
    public bool SePuede { get; init; }
    public string Motivo { get; init; } = "";

    public static DecisionDeEnlace Si() => new() { SePuede = true };
    public static DecisionDeEnlace No(string motivo) => new() { SePuede = false, Motivo = motivo };
}

/// <summary>
/// UNA OPORTUNIDAD PROPUESTA, que todavía no se ha guardado en ningún sitio. Sale de un
/// presupuesto y no se da de alta hasta que la persona la mira y la crea.
/// </summary>
public sealed class OportunidadPropuesta
{
    public string CodCliente { get; init; } = "";
    public string Titulo { get; init; } = "";
    public decimal ImporteEstimado { get; init; }
    public string UsuarioResponsable { get; init; } = "";

    /// <summary>El presupuesto del que sale.</summary>
    public int NumeroDelPresupuesto { get; init; }
}

/// <summary>
/// Las reglas de los presupuestos EN el CRM: cuáles son los de una oportunidad, cómo se ordenan,
/// cuánto llevan y cuáles se pueden enlazar o a partir de los cuales proponer una. Puras, como las
/// del pipeline: ni BD ni reloj ni pantalla.
/// </summary>
public static class ReglasPresupuestos
{
    /// <summary>
    /// Los presupuestos que cuelgan de esta oportunidad, EL MÁS NUEVO PRIMERO.
    /// </summary>
    public static List<PresupuestoDelCrm> DeLaOportunidad(
        IEnumerable<PresupuestoDelCrm> todos, int idOportunidad)
    {
        var propios = new List<PresupuestoDelCrm>();
        // Id 0 means "no opportunity"; without this guard, 0 would return every unlinked quote.
        if (idOportunidad <= 0) return propios;       // si no, se llevaría a los sin oportunidad.

        foreach (var p in todos ?? [])
            if (p is not null && !p.EsPedido && p.IdOportunidad == idOportunidad)
                propios.Add(p);

        OrdenarDelMasNuevo(propios);
        return propios;
    }

    /// <summary>El más nuevo primero. El que no trae fecha va abajo: no se sabe cuándo salió.</summary>
    public static void OrdenarDelMasNuevo(List<PresupuestoDelCrm> lista)
    {
        if (lista is null || lista.Count < 2) return;
        lista.Sort((a, b) =>
        {
            bool ta = a.Fecha.HasValue, tb = b.Fecha.HasValue;
            // A dated quote always sorts above an undated one.
            if (ta != tb) return ta ? -1 : 1;          // el que trae fecha, arriba.
            if (ta) {
                // Only the date part is compared, so two quotes of the same day fall through to
                // the number tiebreak.
                int d = b.Fecha!.Value.Date.CompareTo(a.Fecha!.Value.Date);
                if (d != 0) return d;                  // el día más nuevo, arriba.
            }
            // Undated quotes also land here and are ordered by number, highest first.
            return b.Numero.CompareTo(a.Numero);        // y en igual día, el número más alto.
        });
    }

    /// <summary>
    /// Cuántos y por cuánto: el nº y el total de la cabecera de la sección.
    /// </summary>
    public static (int Cuantos, decimal Total) Resumir(IEnumerable<PresupuestoDelCrm> presupuestos)
    {
        int c = 0; decimal t = 0m;
        foreach (var p in presupuestos ?? [])
            if (p is not null) { c++; t += p.Total; }
        return (c, Math.Round(t, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Los que se pueden colgar de una oportunidad de UN cliente: los de ese cliente que NO cuelgan
    /// todavía de ninguna.
    /// </summary>
    public static List<PresupuestoDelCrm> CandidatosParaEnlazar(
        IEnumerable<PresupuestoDelCrm> todos, string codCliente, int idOportunidad)
    {
        var candidatos = new List<PresupuestoDelCrm>();
        // A blank client code would match every quote without a client, so it returns empty.
        if (string.IsNullOrWhiteSpace(codCliente)) return candidatos;

        foreach (var p in todos ?? [])
            if (p is not null && !p.EsPedido
                && MismoCliente(p.CodCliente, codCliente)
                && p.IdOportunidad == 0)
                candidatos.Add(p);

        OrdenarDelMasNuevo(candidatos);
        return candidatos;
    }

    /// <summary>Los que no cuelgan de nada y tienen cliente — la lista que se ofrece para CREAR una oportunidad.</summary>
    public static List<PresupuestoDelCrm> SinOportunidad(IEnumerable<PresupuestoDelCrm> todos)
    {
        var sin = new List<PresupuestoDelCrm>();
        foreach (var p in todos ?? [])
            if (p is not null && !p.EsPedido && p.IdOportunidad == 0
                && !string.IsNullOrWhiteSpace(p.CodCliente))
                sin.Add(p);
        OrdenarDelMasNuevo(sin);
        return sin;
    }

    /// <summary>
    /// El presupuesto que ACABA DE APARECER después de haberlo creado desde aquí: el de mayor
    /// número de los que no cuelgan de nada, de entre los que no estaban ANTES. Null si no se ha
    /// guardado ninguno.
    /// </summary>
    public static PresupuestoDelCrm? ElQueSeHaCreado(
        IEnumerable<PresupuestoDelCrm> candidatosDespues,
        IEnumerable<int> numerosQueYaEstaban)
    {
        // Numbers seen before the quote was created; anything outside this set is new.
        var antes = new HashSet<int>(numerosQueYaEstaban ?? []);
        PresupuestoDelCrm? nuevo = null;
        foreach (var p in candidatosDespues ?? [])
            if (p is not null && !p.EsPedido && p.IdOportunidad == 0 && !antes.Contains(p.Numero)
                && (nuevo is null || p.Numero > nuevo.Numero))
                nuevo = p;
        return nuevo;
    }

    /// <summary>
    /// El presupuesto que se le ofrece a una oportunidad recién creada: el de mayor número que no
    /// cuelga de nada y tiene fecha <i>desde</i> la de la oportunidad en adelante. Los presupuestos
    /// anteriores no se ofrecen.
    /// </summary>
    public static PresupuestoDelCrm? ElQueSePropone(
        IEnumerable<PresupuestoDelCrm> candidatos, DateTime desdeCuando)
    {
        PresupuestoDelCrm? mejor = null;
        foreach (var p in candidatos ?? [])
        {
            if (p is null || p.EsPedido || p.IdOportunidad != 0) continue;
            // Undated quotes are never proposed; a quote dated the same day as the opportunity is.
            if (!p.Fecha.HasValue || p.Fecha.Value.Date < desdeCuando.Date) continue;
            if (mejor is null || p.Numero > mejor.Numero) mejor = p;
        }
        return mejor;
    }

    public static DecisionDeEnlace PuedeEnlazarse(
        PresupuestoDelCrm presupuesto, string codClienteDeLaOportunidad, int idOportunidad)
    {
        if (presupuesto is null) return DecisionDeEnlace.No("Elige un presupuesto de la lista.");
        if (idOportunidad <= 0) return DecisionDeEnlace.No("Elige antes una oportunidad.");
        if (presupuesto.EsPedido)
            return DecisionDeEnlace.No("Eso es un pedido, no un presupuesto: ya está vendido.");
        if (!MismoCliente(presupuesto.CodCliente, codClienteDeLaOportunidad))
            return DecisionDeEnlace.No("Ese presupuesto es de otro cliente. Un presupuesto solo " +
                "puede colgar de una oportunidad del mismo cliente.");
        // Checked before the generic "already linked" case so the message names this opportunity.
        if (presupuesto.IdOportunidad == idOportunidad)
            return DecisionDeEnlace.No("Ese presupuesto ya cuelga de esta oportunidad.");
        if (presupuesto.IdOportunidad != 0)
            return DecisionDeEnlace.No("Ese presupuesto ya cuelga de otra oportunidad. Quítalo " +
                "de allí primero.");
        return DecisionDeEnlace.Si();
    }

    /// <summary>
    /// ¿Hay que preguntar qué importe se queda, antes de llevarse el del presupuesto? Si son el
    /// mismo, o el del presupuesto no es positivo, no se pregunta.
    /// </summary>
    public static DecisionDelImporte AlEnlazar(decimal importeDeLaOportunidad, decimal importeDelPresupuesto)
    {
        // A zero or negative quote total never prompts: the opportunity amount stays as it is.
        if (importeDelPresupuesto <= 0) return DecisionDelImporte.NoHaceFalta();
        var a = Math.Round(importeDeLaOportunidad, 2, MidpointRounding.AwayFromZero);
        var b = Math.Round(importeDelPresupuesto, 2, MidpointRounding.AwayFromZero);
        // Compared after rounding to cents, so 100.004 and 100.00 count as equal.
        if (a == b) return DecisionDelImporte.NoHaceFalta();
        return new DecisionDelImporte
        {
            SePregunta = true,
            ImporteDeLaOportunidad = a,
            ImporteDelPresupuesto = b,
        };
    }

    /// <summary>
    /// Una oportunidad SIN guardar, a partir de un presupuesto: el cliente, el total, el usuario y
    /// un título sacado de la primera línea de las Observaciones o, si no hay, del nombre del
    /// presupuesto y su número. No guarda.
    /// </summary>
    public static OportunidadPropuesta DesdeElPresupuesto(PresupuestoDelCrm presupuesto,
        string usuario, string comoSeLlamaUnPresupuesto)
    {
        if (presupuesto is null) return new OportunidadPropuesta();
        string titulo = PrimeraLinea(presupuesto.Observaciones);
        // Blank or whitespace-only Observaciones fall back to the name plus number, e.g.
        // "Presupuesto 512".
        if (titulo.Length == 0)
            titulo = (string.IsNullOrWhiteSpace(comoSeLlamaUnPresupuesto) ? "Presupuesto"
                                           : comoSeLlamaUnPresupuesto.Trim())
                   + " " + presupuesto.Numero.ToString(System.Globalization.CultureInfo.CurrentCulture);
        return new OportunidadPropuesta
        {
            CodCliente = presupuesto.CodCliente.Trim(),
            Titulo = titulo,
            // un importe negativo no pasa a la oportunidad: se queda en cero.
            ImporteEstimado = presupuesto.Total < 0 ? 0 : presupuesto.Total,
            UsuarioResponsable = (usuario ?? "").Trim(),
            NumeroDelPresupuesto = presupuesto.Numero,
        };
    }

    /// <summary>¿Tiene sentido mirar la oportunidad propuesta de un presupuesto?</summary>
    public static DecisionDeEnlace PuedeCrearseUnaOportunidad(PresupuestoDelCrm presupuesto)
    {
        if (presupuesto is null) return DecisionDeEnlace.No("Elige un presupuesto de la lista.");
        if (presupuesto.EsPedido)
            return DecisionDeEnlace.No("Eso es un pedido, no un presupuesto: ya está vendido.");
        if (presupuesto.IdOportunidad != 0)
            return DecisionDeEnlace.No("Ese presupuesto ya cuelga de una oportunidad.");
        if (string.IsNullOrWhiteSpace(presupuesto.CodCliente))
            return DecisionDeEnlace.No("Ese presupuesto no tiene cliente.");
        return DecisionDeEnlace.Si();
    }

    /// <summary>
    /// La primera línea de las Observaciones, cortada a 80 caracteres.
    /// </summary>
    public static string PrimeraLinea(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return "";
        // Normalises CRLF and lone CR so any line break ends the first line.
        var linea = texto.Replace("\r", "\n");
        int salto = linea.IndexOf('\n');
        if (salto >= 0) linea = linea[..salto];
        linea = linea.Trim();
        // Cut at 80 characters then trimmed again, so the title may be shorter than 80 and never
        // ends in a space.
        return linea.Length > 80 ? linea[..80].TrimEnd() : linea;
    }

    /// <summary>
    /// Null and blank codes are equal here; callers guard blank codes where that matters.
    /// </summary>
    private static bool MismoCliente(string? a, string? b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
}
