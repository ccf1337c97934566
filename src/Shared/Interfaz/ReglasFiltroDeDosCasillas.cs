using SolvaDor.Shared.Models;

namespace SolvaDor.Shared.Interfaz;

/// <summary>
/// El filtro de dos casillas: quién pasa por el campo elegido y por cualquiera, que se
/// combinan (Y). No tocan nada: la página decide qué filas le da. Se puede calcular y
/// comprobar sin pantalla.
/// </summary>
public static class ReglasFiltroDeDosCasillas
{
    /// <summary>
    /// El campo "Población": no es una columna de la tabla del tercero, sale de sus
    /// direcciones y de los códigos postales (ver <see cref="PoblacionesDeCadaTercero"/>).
    /// </summary>
    public const string Poblacion = "(Poblacion)";

    /// <summary>
    /// Las filas que pasan los dos filtros: <paramref name="porElCampo"/> se busca en lo que
    /// da <paramref name="textoDelCampo"/> (o en todos los campos si es null) y
    /// <paramref name="porCualquiera"/> en todos los campos. Con
    /// <paramref name="quitarLasDeBaja"/> se quitan las que están de baja. null si no hay
    /// nada que filtrar, para que ni se copie la lista.
    /// </summary>
    public static System.Collections.Generic.List<LookupRow>? LasQuePasan(
        System.Collections.Generic.IEnumerable<LookupRow> filas, string porElCampo,
        System.Func<LookupRow, System.Collections.Generic.IEnumerable<string>>? textoDelCampo,
        string porCualquiera,
        bool quitarLasDeBaja = false)
    {
        var p = (porElCampo ?? "").Trim();
        var c = (porCualquiera ?? "").Trim();
        // With nothing to filter, null lets the caller keep its own list without copying it.
        if (p.Length == 0 && c.Length == 0 && !quitarLasDeBaja)
        {
            return null;
        }

        // null: no se entiende lo que hay en el campo y sirve el comparador de abajo.
        var del = textoDelCampo;
        var van = new System.Collections.Generic.List<LookupRow>();

        foreach (var fila in filas)
        {
            // Null rows are always dropped, even when no filter text is given.
            if (fila is null
                || (quitarLasDeBaja && Datos.ReglasBajaYBorrado.EstaDeBaja(fila)))
            {
                continue;
            }

            // The chosen-field filter and the any-field filter must both match; a blank box counts
            // as a pass.
            if (p.Length > 0
                && !(del is null ? AlgunCampoContiene(fila, p) : AlgunoContiene(del(fila), p)))
            {
                continue;
            }

            if (c.Length > 0 && !AlgunCampoContiene(fila, c))
            {
                continue;
            }

            van.Add(fila);
        }

        return van;
    }

    /// <summary>Si el texto aparece en algún campo de la fila.</summary>
    public static bool AlgunCampoContiene(LookupRow fila, string texto)
    {
        foreach (var campo in fila.Values.Keys)
        {
            // Case-insensitive substring match: "mad" matches "Madrid".
            if (fila.GetString(campo).Contains(texto, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Los campos por los que se filtra a un tercero (cliente, proveedor o acreedor), con el
    /// nombre que se enseña y el campo que se mira; <paramref name="campoCodigo"/> es su código.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, string> CamposDeUnTercero(string campoCodigo)
        => new(){
            ["Nombre"] = "Nombre",
            ["Código"] = campoCodigo,
            ["NIF"] = "NIF",
            ["Teléfono"] = "Telefono",
            ["eMail"] = "Mail",
            ["Población"] = Poblacion,
        };

    /// <summary>
    /// Los textos que se miran del <paramref name="campo"/> de un tercero: el nombre en sus
    /// cuatro sitios, los dos correos y la población, que se le pasa aparte
    /// (<paramref name="poblaciones"/>, la de <see cref="PoblacionesDeCadaTercero"/>) por su
    /// <paramref name="campoCodigo"/>. Cualquier otro campo se mira tal cual.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> LoQueSeMiraDeUnTercero(
        LookupRow fila, string campo, string campoCodigo,
        System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.List<string>>? poblaciones)
    {
        switch (campo)
        {
            case "Nombre":
                return new[]
                {
                    fila.GetString("Nombre"), fila.GetString("NombreFiscal"),
                    fila.GetString("NombrePersonaFisica"), fila.GetString("Apellidos"),
                };
            case "Mail":
                return new[] { fila.GetString("Mail"), fila.GetString("mailEnvio") };
            case Poblacion:
            {
                // The code is trimmed but keeps its case; matching depends on the map's
                // case-insensitive comparer.
                return (poblaciones is not null
                        && poblaciones.TryGetValue(fila.GetString(campoCodigo).Trim(), out var pueblos))
                    ? pueblos
                    : System.Array.Empty<string>();
            }
            default:
                return new[] { fila.GetString(campo) };
        }
    }

    /// <summary>
    /// La población de cada tercero, por su código: la dirección del tercero
    /// (CodCliente y CodDireccion) da el CodPostal, y CodigosPostales las ciudades de ese
    /// código. Un tercero sin dirección o sin código postal conocido no sale.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string,
        System.Collections.Generic.List<string>> PoblacionesDeCadaTercero(
        System.Collections.Generic.IEnumerable<LookupRow> terceros, string campoCodigo,
        System.Collections.Generic.IEnumerable<LookupRow> direcciones,
        System.Collections.Generic.IEnumerable<LookupRow> codigosPostales)
    {
        // CodPostal → las ciudades a las que casa (pueden ser varias, sin repetir).
        var pueblosDeCadaPostal = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(
            System.StringComparer.OrdinalIgnoreCase);
        foreach (var p in codigosPostales)
        {
            // Postal codes are matched case-insensitively and blank codes or cities are skipped,
            // so a bad row adds no empty town.
            var cp = p.GetString("CodPostal").Trim();
            var ciudad = p.GetString("Ciudad").Trim();
            if (cp.Length == 0 || ciudad.Length == 0)
            {
                continue;
            }

            if (!pueblosDeCadaPostal.TryGetValue(cp, out var lista))
            {
                pueblosDeCadaPostal[cp] = lista = new System.Collections.Generic.List<string>();
            }
            // Each city appears only once per postal code whatever its case; the first spelling
            // seen is kept.
            if (!lista.Contains(ciudad, System.StringComparer.OrdinalIgnoreCase))
            {
                lista.Add(ciudad);
            }
        }

        // (CodCliente, CodDireccion) → el CodPostal de la línea.
        var postalDeCadaDireccion = new System.Collections.Generic.Dictionary<(string, string), string>();
        foreach (var d in direcciones)
        {
            // Both key parts are upper-cased so the lookup from the party further down matches
            // regardless of case; a repeated address overwrites the earlier one.
            var codCliente = d.GetString("CodCliente").Trim().ToUpperInvariant();
            var codDireccion = d.GetString("CodDireccion").Trim().ToUpperInvariant();
            postalDeCadaDireccion[(codCliente, codDireccion)] = d.GetString("CodPostal").Trim();
        }

        var poblacioinDeCadaTercero = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(
            System.StringComparer.OrdinalIgnoreCase);
        foreach (var t in terceros)
        {
            var codigo = t.GetString(campoCodigo).Trim();
            var codDireccion = t.GetString("CodDireccion").Trim();
            // A party with no code, no address code or an unknown address is left out of the map
            // rather than given an empty list.
            if (codigo.Length == 0 || codDireccion.Length == 0
                || !postalDeCadaDireccion.TryGetValue((codigo.ToUpperInvariant(), codDireccion.ToUpperInvariant()), out var postal))
            {
                continue;
            }

            if (pueblosDeCadaPostal.TryGetValue(postal, out var pueblos))
            {
                // Parties with the same postal code share one list instance, so changing one
                // party's list changes the others.
                poblacioinDeCadaTercero[codigo] = pueblos;
            }
        }
        return poblacioinDeCadaTercero;
    }

    private static bool AlgunoContiene(System.Collections.Generic.IEnumerable<string> textos, string texto)
    {
        if (textos is null)
        {
            return false;
        }
        foreach (var t in textos)
        {
            if (!string.IsNullOrEmpty(t) && t.Contains(texto, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
