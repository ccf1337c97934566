using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Si el domicilio de la empresa está en un territorio español SIN IVA —Canarias, Ceuta o
/// Melilla—, allí las facturas no llevan IVA: llevan IGIC o IPSI, que este programa no sabe
/// emitir.
///
/// Se usa para negarse a emitir una venta si el domicilio de la empresa es de uno de estos
/// territorios: no tiene sentido emitir una factura con IVA allí.
/// </summary>
public static class TerritorioFueraDelIva
{
    public const string CodigoLasPalmas = "35";
    public const string CodigoTenerife = "38";
    public const string CodigoCeuta = "51";
    public const string CodigoMelilla = "52";

    /// <summary>Mira la provincia y, si no hay, el código postal (los dos primeros dígitos son el código de provincia).</summary>
    public static TerritorioEspanolSinIva Detectar(string provincia, string codigoPostal = null)
    {
        // A province made only of spaces counts as empty, so the postal code decides; a province
        // with text never falls back to the postal code, even when it names no territory.
        return (provincia ?? "").Trim().Length > 0 ? PorProvincia(provincia) : PorCodigoPostal(codigoPostal);
    }

    public static bool Apunta(string provincia, string codigoPostal = null)
        => Detectar(provincia, codigoPostal) != TerritorioEspanolSinIva.Ninguno;

    /// <summary>
    /// Ninguno maps to an empty name; it is only shown once a territory has been detected.
    /// </summary>
    public static string Nombre(TerritorioEspanolSinIva t) => t switch
    {
        TerritorioEspanolSinIva.Canarias => "Canarias",
        TerritorioEspanolSinIva.Ceuta => "Ceuta",
        TerritorioEspanolSinIva.Melilla => "Melilla",
        _ => "",
    };

    /// <summary>
    /// El mensaje de por qué NO se puede emitir, o <c>null</c> si sí se puede.
    ///
    /// Solo mira el domicilio de la empresa.
    /// </summary>
    public static string PorQueNoPuedeEmitirLaEmpresa(string provinciaEmpresa, string codigoPostalEmpresa)
    {
        // Returning null means emission is allowed. Callers must treat any non-null text as a
        // refusal.
        TerritorioEspanolSinIva donde = Detectar(provinciaEmpresa, codigoPostalEmpresa);
        if (donde == TerritorioEspanolSinIva.Ninguno) return null;

        string impuesto = ImpuestoDelTerritorio(donde);
        return $"La empresa tiene su domicilio en {Nombre(donde)}, y allí las facturas no llevan IVA sino {impuesto}. "
               + $"Este programa todavía no sabe emitir con {impuesto} (sus tipos y sus claves en la AEAT son otros), así que no "
               + "emite ninguna factura: saldría registrada en la AEAT con IVA, y sería falso. Si el domicilio está mal, corrígelo en Tablas → Empresas (la provincia y el código postal).";
    }

    public static string ImpuestoDelTerritorio(TerritorioEspanolSinIva t) => t switch
    {
        TerritorioEspanolSinIva.Canarias => "IGIC",
        TerritorioEspanolSinIva.Ceuta or TerritorioEspanolSinIva.Melilla => "IPSI",
        _ => "",
    };

    private static TerritorioEspanolSinIva PorProvincia(string provincia)
    {
        string p = Normalizar(provincia);
        if (p.Length == 0) return TerritorioEspanolSinIva.Ninguno;

        string digitos = new(p.Where(char.IsDigit).ToArray());
        // Only a pure number is read as a province code: "7" becomes "07", and "350" is cut to
        // "35".
        if (digitos.Length > 0 && digitos.Length == p.Length)
        {
            // Viene solo el código numérico de provincia (35, 38, 51 o 52).
            string dosCifras = digitos.Length == 1 ? "0" + digitos : digitos.PadLeft(2, '0');
            if (dosCifras.Length > 2) dosCifras = dosCifras[..2];
            return PorCodigoDeProvincia(dosCifras);
        }

        // These checks look for substrings, so any province whose name contains PALMAS, CANARIA
        // and so on counts as Canarias.
        if (p.Contains("PALMAS", StringComparison.Ordinal)) return TerritorioEspanolSinIva.Canarias;
        if (p.Contains("TENERIFE", StringComparison.Ordinal)) return TerritorioEspanolSinIva.Canarias;
        if (p.Contains("CANARIA", StringComparison.Ordinal)) return TerritorioEspanolSinIva.Canarias;
        if (p.Contains("CEUTA", StringComparison.Ordinal)) return TerritorioEspanolSinIva.Ceuta;
        if (p.Contains("MELILLA", StringComparison.Ordinal)) return TerritorioEspanolSinIva.Melilla;

        return TerritorioEspanolSinIva.Ninguno;
    }

    private static TerritorioEspanolSinIva PorCodigoPostal(string codigoPostal)
    {
        string digitos = new(Normalizar(codigoPostal).Where(char.IsDigit).ToArray());
        // Fewer than five digits says nothing. For example, "35001" gives "35" (Canarias), and
        // "3500" gives Ninguno.
        if (digitos.Length < 4) return TerritorioEspanolSinIva.Ninguno;

        // El código postal tiene 5 cifras en España: con solo 4 no se sabe cuál es la provincia,
        // así que no se afirma nada.
        if (digitos.Length == 4) return TerritorioEspanolSinIva.Ninguno;
        // Any extra digits past five are ignored; only the first two are used.
        return PorCodigoDeProvincia(digitos[..2]);
    }

    private static TerritorioEspanolSinIva PorCodigoDeProvincia(string dosDigitos) => dosDigitos switch
    {
        CodigoLasPalmas or CodigoTenerife => TerritorioEspanolSinIva.Canarias,
        CodigoCeuta => TerritorioEspanolSinIva.Ceuta,
        CodigoMelilla => TerritorioEspanolSinIva.Melilla,
        _ => TerritorioEspanolSinIva.Ninguno,
    };

    private static string Normalizar(string texto)
    {
        // Upper case comes before accent removal, so the substring checks compare against capitals
        // with no accents.
        string t = (texto ?? "").Trim().ToUpperInvariant();
        if (t.Length == 0) return "";
        // Sin acentos, para que «CÁDIZ» y «CADIZ» no se traten distinto.
        string descompuesto = t.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        foreach (char c in descompuesto)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        // Recomposing after removing the marks leaves letters such as "Ñ" as plain "N", since the
        // tilde is removed too.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
