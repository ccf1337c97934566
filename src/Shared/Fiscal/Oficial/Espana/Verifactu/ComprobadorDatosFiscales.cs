using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Comprueba que los datos FISCALES de la empresa y del productor son los que la AEAT
/// espera. Vive en Shared y devuelve textos, de modo que el mismo criterio sirve para
/// frenar una emisión y para avisar en la pestaña VERI*FACTU.
///
/// La AEAT contrasta cada NIF junto con su nombre contra el censo, tanto el de la empresa
/// como el del productor (bloque SistemaInformatico de cada registro), así que un nombre
/// vacío, de relleno o distinto para un mismo NIF acaba en un rechazo.
/// </summary>
public static class ComprobadorDatosFiscales
{
    /// <summary>Un nombre normalizado más corto que esto se toma por relleno.</summary>
    public const int LargoMinimoCreible = 3;

    /// <summary>
    /// <paramref name="nifValido"/> es el criterio de validez del NIF (letra o dígito de
    /// control), que se recibe de fuera para no duplicarlo aquí.
    /// </summary>
    public static List<ReparoDatosFiscales> Revisar(
        string nifEmpresa,
        string nombreEmpresa,
        string nifProductor,
        string nombreProductor,
        string numeroInstalacion,
        Func<string, bool> nifValido)
    {
        // The rule is required; checking it up front avoids a null call halfway through.
        if (nifValido is null)
            throw new ArgumentNullException(nameof(nifValido));

        List<ReparoDatosFiscales> primero = new List<ReparoDatosFiscales>();

        // Los valores pueden venir con espacios de relleno: se quitan antes de mirarlos.
        string nif = (nifEmpresa ?? "").Trim();
        string nombre = (nombreEmpresa ?? "").Trim();
        string nifP = (nifProductor ?? "").Trim();
        string nombreP = (nombreProductor ?? "").Trim();
        string instalacion = (numeroInstalacion ?? "").Trim();

        // --- Los datos de la empresa ---
        if (nif.Length == 0)
        {
            primero.Add(Grave("Empresa (NIF)",
                "está vacío. Sin NIF no se puede presentar nada a la AEAT."));
        }
        else if (!nifValido(nif))
        {
            primero.Add(Grave("Empresa (NIF)",
                $"«{nif}» no es un NIF válido (la letra o el dígito de control no cuadran)."));
        }

        if (nombre.Length == 0)
        {
            primero.Add(Grave("Empresa (nombre fiscal)",
                "está vacío. La AEAT valida el NIF JUNTO CON EL NOMBRE contra su censo, así que sin nombre rechaza el registro."));
        }
        else if (EsRelleno(nombre))
        {
            primero.Add(Aviso("Empresa (nombre fiscal)",
                $"«{nombre}» no parece un nombre fiscal de verdad. La AEAT comprueba el NIF junto con el nombre contra su censo: " +
                "si no es el que ella tiene, rechaza el registro con un 1109 o un 1110. Tiene que ser el nombre exacto que figura en el censo para ese NIF."));
        }

        // --- Los datos del productor del programa, que van dentro de CADA registro
        //     (bloque SistemaInformatico) ---
        if (nifP.Length == 0)
        {
            primero.Add(Grave("Productor (NIF)",
                "está vacío. Cada registro declara quién hace el programa, y ese bloque también lo valida la AEAT."));
        }
        else if (!nifValido(nifP))
        {
            primero.Add(Grave("Productor (NIF)", $"«{nifP}» no es un NIF válido."));
        }

        if (nombreP.Length == 0)
        {
            primero.Add(Grave("Productor (nombre fiscal)",
                "está vacío. El bloque SistemaInformatico de cada registro lo lleva, y la AEAT lo contrasta con el censo."));
        }
        else if (EsRelleno(nombreP))
        {
            primero.Add(Aviso("Productor (nombre fiscal)",
                $"«{nombreP}» no parece un nombre fiscal de verdad. " +
                "Es exactamente lo que provocó el rechazo 1110 «Error en el bloque de SistemaInformatico» de septiembre."));
        }

        // --- El mismo NIF con dos nombres distintos: la AEAT solo conoce un nombre por
        //     NIF, así que uno de los dos fallará. Si alguno es de relleno es grave ---
        if (nif.Length > 0 && nifP.Length > 0 && nombre.Length > 0 && nombreP.Length > 0
            && string.Equals(nif, nifP, StringComparison.OrdinalIgnoreCase)
            && !MismoNombre(nombre, nombreP))
        {
            // Filler on either side turns the mismatch into a blocking error, since at least one
            // name is surely wrong.
            bool rellenos = EsRelleno(nombre) || EsRelleno(nombreP);
            string texto =
                $"el productor tiene el MISMO NIF que la empresa ({nif}) pero otro nombre: la empresa es «{nombre}» y el " +
                $"productor «{nombreP}». La AEAT solo conoce un nombre para cada NIF, así que uno de los dos va a fallar. " +
                "Pon el mismo en los dos, tal como figura en el censo" + (rellenos ? "." : " (si son el mismo nombre escrito de otra manera, déjalos idénticos y este aviso desaparece).");
            primero.Add(rellenos ? Grave("Productor (nombre fiscal)", texto) : Aviso("Productor (nombre fiscal)", texto));
        }

        if (instalacion.Length == 0)
        {
            primero.Add(Aviso("Nº de instalación",
                "está vacío. Normalmente lo genera el programa solo al abrir la pestaña VERI*FACTU, " +
                "así que si sigue vacío es que a la base de datos le faltan los campos del productor: pasa Actualiza.dbq en esta empresa."));
        }

        // Errors first, warnings after; OrderByDescending is stable, so within each group the
        // order added above is kept.
        return primero.OrderByDescending(r => r.EsGrave).ToList();
    }

    public static List<ReparoDatosFiscales> Graves(IEnumerable<ReparoDatosFiscales> reparos) =>
        reparos.Where(r => r.EsGrave).ToList();

    public static List<ReparoDatosFiscales> Avisos(IEnumerable<ReparoDatosFiscales> reparos) =>
        reparos.Where(r => !r.EsGrave).ToList();

    /// <summary>
    /// Texto para interrumpir una emisión: UNA línea por cada reparo grave. Vacío si no
    /// hay ninguno.
    /// </summary>
    public static string TextoParaNoEmitir(IEnumerable<ReparoDatosFiscales> reparos)
    {
        // Only errors block issuing; warnings are left out of this text.
        List<ReparoDatosFiscales> graves = Graves(reparos);
        if (graves.Count == 0)
            return "";

        StringBuilder sb = new StringBuilder();
        sb.Append("No se puede emitir con estos datos: la AEAT rechazaría el registro. ");
        sb.Append("Arréglalo en Tablas → Empresas → VERI*FACTU y vuelve a facturar.");
        foreach (ReparoDatosFiscales r in graves)
            sb.Append(Environment.NewLine).Append("• ").Append(r);
        return sb.ToString();
    }

    /// <summary>
    /// ¿Es el MISMO nombre escrito dos veces? No cuentan las mayúsculas, los acentos, la
    /// puntuación ni la forma societaria del final.
    /// </summary>
    public static bool MismoNombre(string a, string b) =>
        string.Equals(NormalizarNombre(a), NormalizarNombre(b), StringComparison.Ordinal);

    /// <summary>
    /// ¿Es un valor de relleno en lugar de un nombre fiscal de verdad? Vacío, demasiado
    /// corto, uno de los rellenos habituales, con un trozo que lo delata, un solo carácter
    /// repetido o solo dígitos.
    /// </summary>
    public static bool EsRelleno(string texto)
    {
        // Normalising first makes every check below blind to case, accents and punctuation, so
        // "T.E.S.T" becomes "t e s t".
        string n = Normalizar(texto);
        if (n.Length == 0)
            return true;
        // Names of one or two letters or digits are taken as filler, e.g. "xy".
        if (n.Length < LargoMinimoCreible)
            return true;
        if (Rellenos.Contains(n))
            return true;
        foreach (string trozo in TrozosDelatores)
        {
            // Substring match: any name containing one of these fragments counts as filler, even a
            // long one.
            if (n.Contains(trozo, StringComparison.Ordinal))
                return true;
        }

        string noEspacios = n.Replace(" ", "", StringComparison.Ordinal);
        // Spaces are removed first so "a a a a" counts as one repeated character.
        if (noEspacios.Length > 0 && noEspacios.All(c => c == noEspacios[0]))
            return true;
        // char.IsDigit accepts any Unicode decimal digit, not only 0-9.
        if (noEspacios.Length > 0 && noEspacios.All(char.IsDigit))
            return true;
        return false;
    }

    public static string Normalizar(string texto)
    {
        string n = (texto ?? "").Trim().ToLowerInvariant();
        // FormD splits "ú" into "u" plus a combining accent, which the loop then drops; malformed
        // text that cannot be normalised goes on as it is.
        try { n = n.Normalize(NormalizationForm.FormD); }
        catch (ArgumentException) { /* el texto sale tal cual */ }
        StringBuilder sb = new StringBuilder(n.Length);
        bool separador = false;
        foreach (char c in n)
        {
            // The mark is skipped without setting the separator, so the accent does not split the
            // word.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue; // el acento suelto de «ú» tras FormD
            if (char.IsLetterOrDigit(c))
            {
                // Any run of non-letter, non-digit characters becomes one space, and never at the
                // start: "  S.L." gives "s l".
                if (separador && sb.Length > 0)
                    sb.Append(' ');
                separador = false;
                sb.Append(c);
            }
            else
            {
                separador = true;
            }
        }

        string sinAcentos = sb.ToString();
        string sinBasura = sinAcentos;
        // Recomposes what is left; with the accents already gone this mostly leaves letters as
        // they are.
        try { sinBasura = sinBasura.Normalize(NormalizationForm.FormC); } catch (ArgumentException) { }
        return sinBasura;
    }

    /// <summary>
    /// Como <see cref="Normalizar"/> pero sin la forma societaria del final, para que
    /// «Sánchez Hermanos SL» y «Sánchez Hermanos» cuenten como el mismo nombre.
    /// </summary>
    public static string NormalizarNombre(string texto)
    {
        string n = Normalizar(texto);
        // An empty name has no ending to remove.
        if (n.Length == 0)
            return n;

        // Primero las de varias palabras («sociedad limitada», «comunidad de bienes», «u t e»)
        // y luego las de una («sl», «sau», «sc», «coop»…): así «Sociedad Limitada» no deja
        // un «limitada» colgado. Solo en el FINAL: «sc» o «sa» dentro del nombre quieren decir otra cosa.
        foreach (string forma in FormasSocietarias.Where(f => f.Contains(' ', StringComparison.Ordinal)))
        {
            // The leading space means only a whole ending word matches: "xsa" does not lose its
            // "sa".
            if (n.EndsWith(" " + forma, StringComparison.Ordinal))
                return n[..^(forma.Length + 1)].Trim();
        }
        string[] palabras = n.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Needs more than one word, so a name that is only a company form, like "SL", is kept.
        if (palabras.Length > 1 && FormasSocietarias.Contains(palabras[^1]))
            return string.Join(" ", palabras[..^1]);

        return n;
    }

    /// <summary>Valores de relleno habituales, ya normalizados.</summary>
    private static readonly HashSet<string> Rellenos = new HashSet<string>(StringComparer.Ordinal)
    {
        "prueba", "pruebas", "test", "testing", "demo", "ejemplo", "muestra",
        "nombre", "nombre fiscal", "razon social", "su nombre", "tu nombre",
        "mi empresa", "empresa", "nombre de la empresa", "nombre empresa",
        "productor", "sin nombre", "ninguno", "nadie", "na", "n a",
        "pendiente", "por definir", "tbd", "cambiar", "rellenar", "completar",
        "asdf", "qwerty", "aaa", "bbb", "xxx", "yyy", "zzz", "123", "1234",
    };

    /// <summary>
    /// Searched as substrings of the normalised name, so they must be written lowercase, unaccented
    /// and single-spaced.
    /// </summary>
    private static readonly string[] TrozosDelatores =
    {
        "modificar desde", "cambiar desde", "tablas empresas", "por rellenar",
        "sin definir", "poner aqui", "escribe aqui", "lorem ipsum",
    };

    /// <summary>Formas societarias que se quitan del final del nombre al compararlo.</summary>
    private static readonly HashSet<string> FormasSocietarias = new HashSet<string>(StringComparer.Ordinal)
    {
        "sl", "sll", "slu", "sa", "sau", "scp", "sc", "scoop", "coop", "slne", "sat", "cb", "ute",
        "sociedad limitada", "sociedad anonima", "sociedad civil", "comunidad de bienes",
        "s l", "s a", "s l u", "s a u", "s l l", "s c p", "s c", "s coop", "s l n e", "s a t", "c b", "u t e",
    };

    private static ReparoDatosFiscales Grave(string campo, string texto) => new ReparoDatosFiscales
    {
        Campo = campo, Texto = texto, EsGrave = true,
    };

    private static ReparoDatosFiscales Aviso(string campo, string texto) => new ReparoDatosFiscales
    {
        Campo = campo, Texto = texto, EsGrave = false,
    };
}

/// <summary>Un reparo sobre un dato fiscal: grave o solo un aviso.</summary>
public sealed class ReparoDatosFiscales
{
    public string Campo { get; init; } = "";
    public string Texto { get; init; } = "";
    public bool EsGrave { get; init; }

    public override string ToString() => Campo.Length > 0 ? $"{Campo}: {Texto}" : Texto;
}
