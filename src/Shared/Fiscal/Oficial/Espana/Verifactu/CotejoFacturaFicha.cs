namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Los datos del cliente en la factura contra los que tiene su ficha AHORA.
/// <para>
/// Una factura es un documento: guarda el NIF y el nombre que tenía EL DÍA
/// en que se emitió. Si después se corrige la ficha del cliente, la factura
/// no cambia. Aquí solo se le enseña la diferencia a quien está emitiendo,
/// para que él decida cuál de los dos datos es el malo.
/// </para>
/// </summary>
public sealed class CotejoFacturaFicha
{
    /// <summary>True si la ficha del cliente no se encontró y no se ha cotejado nada.</summary>
    public bool FichaNoEncontrada { get; init; }

    /// <summary>Lo que hay de distinto, en la forma de mirarlo: «el NIF de la factura es X y el de la ficha Y».</summary>
    public List<string> Diferencias { get; } = [];

    /// <summary>True si hay algo distinto.</summary>
    public bool HayDiferencias => Diferencias.Count > 0;

    /// <summary>
    /// Cotejar el NIF, el nombre y el país de una factura con los de su ficha.
    /// <para>
    /// El nombre y el país se miran sin distinguir mayúsculas ni espacios
    /// dobles. El NIF, sin espacios, guiones ni puntos.
    /// </para>
    /// <para>
    /// Con <paramref name="fichaEncontrada"/> a false no se coteja nada y se
    /// marca <see cref="FichaNoEncontrada"/>.
    /// </para>
    /// </summary>
    public static CotejoFacturaFicha Comparar(
        string nifEnLaFactura, string nombreEnLaFactura, string paisEnLaFactura,
        string nifEnLaFicha, string nombreEnLaFicha, string paisEnLaFicha,
        bool fichaEncontrada = true)
    {
        // With no customer file found, nothing is compared and Diferencias stays empty.
        // HayDiferencias is then false, so callers must check FichaNoEncontrada on its own.
        CotejoFacturaFicha cotejo = new() { FichaNoEncontrada = !fichaEncontrada };
        if (!fichaEncontrada) return cotejo;

        Mirar("El NIF", nifEnLaFactura, nifEnLaFicha, NormalizarNif, cotejo);
        Mirar("El nombre fiscal", nombreEnLaFactura, nombreEnLaFicha, NormalizarTexto, cotejo);
        Mirar("El país", paisEnLaFactura, paisEnLaFicha, NormalizarTexto, cotejo);
        return cotejo;
    }

    private static void Mirar(string que, string enFactura, string enFicha, Func<string, string> normalizar, CotejoFacturaFicha cotejo)
    {
        string delDocumento = normalizar(enFactura);
        string delCliente = normalizar(enFicha);
        // A field that is blank on either side is never reported. An invoice without a NIF, or a
        // file without a country, gives no row for that field.
        if (delDocumento.Length == 0 || delCliente.Length == 0) return;
        // The comparison is exact on the normalized forms. "b-12.345" against "B12345" matches,
        // while accented and unaccented letters still differ.
        if (string.Equals(delDocumento, delCliente, StringComparison.Ordinal)) return;
        // The message shows the values as typed, only trimmed, not their normalized forms. That
        // way the user sees what is actually printed on each side.
        cotejo.Diferencias.Add($"{que}: la factura dice «{enFactura.Trim()}» y la ficha dice «{enFicha.Trim()}»");
    }

    /// <summary>La frase entera que se le enseña a quien está emitiendo, en castellano llano y sin juzgar.</summary>
    public string Explicacion()
    {
        if (!HayDiferencias) return "";

        List<string> lineas =
        [
            "⚠ OJO: los datos del cliente NO son los mismos en la factura y en su ficha.",
            "",
        ];
        foreach (string dif in Diferencias)
        {
            lineas.Add("   " + dif);
        }

        lineas.Add("");
        lineas.Add("Esto casi siempre significa lo mismo: alguien corrigió la ficha DESPUÉS de emitir esta factura. " +
                   "Es normal y no es un fallo. Al facturar, los datos del cliente se copian a la factura, y desde " +
                   "ese momento la factura lleva su propia copia. Tiene que ser así: una factura no puede cambiar " +
                   "porque alguien toque una ficha meses después.");
        lineas.Add("");
        lineas.Add("Lo que importa ahora es DÓNDE está el dato malo, y eso solo lo sabes tú:");
        lineas.Add("");
        lineas.Add("• Si el bueno es el de la FACTURA (la ficha se cambió por otra cosa: el cliente cambió de " +
                   "nombre, se mudó, se corrigió una errata posterior), aquí no pasa nada. Sigue adelante. El " +
                   "registro se mandará con lo que dice la factura, que es lo correcto.");
        lineas.Add("");
        lineas.Add("• Si el dato malo está en la FACTURA —o sea, el papel que tiene tu cliente lleva el NIF " +
                   "equivocado—, esto NO se arregla desde aquí. Corregir el registro dejaría el registro bien " +
                   "y la factura mal, y a la AEAT le llegaría un registro que no coincide con la factura que " +
                   "tiene tu cliente. Eso se arregla emitiendo una FACTURA RECTIFICATIVA: una rectificativa en " +
                   "negativo que deja la original a cero, y después la factura buena. Acabas con tres facturas, " +
                   "y es lo correcto.");
        lineas.Add("");
        lineas.Add("¿Cómo salir de dudas? Mira la factura que le mandaste al cliente. Si lo que sale impreso ahí es " +
                   "el dato malo, es RECTIFICATIVA, no esto.");
        return string.Join(Environment.NewLine, lineas);
    }

    /// <summary>
    /// Example: " b-12.345 " becomes "B12345". Only spaces, hyphens and dots are removed; other
    /// separators stay.
    /// </summary>
    private static string NormalizarNif(string? v) => (v ?? "").Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "").Replace(".", "");

    private static string NormalizarTexto(string? v)
    {
        string t = (v ?? "").Trim().ToUpperInvariant();
        while (t.Contains("  ", StringComparison.Ordinal)) t = t.Replace("  ", " ");
        return t;
    }
}
