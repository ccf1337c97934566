using System;
using System.Collections.Generic;

namespace SolvaDor.Shared.Services;

// Infraestructura TECNICA de la propia app: enlaza un nombre de campo ya conocido a su
// tabla y campo de busqueda. No es logica de dominio de ningun modulo concreto.
//
// Devolver null es expresamente SILENCIOSO: un campo de texto normal sin enlace no abre
// ningun buscador.
public static class EnlacesCamposComunes
{
    /// <summary>
    /// Lookups ignore case: "codpais" resolves like "CodPais".
    /// </summary>
    private static readonly Dictionary<string, EnlaceCampo> Conocidos =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["CodPais"] = new EnlaceCampo("Paises", "CodPais", "Pais"),
            ["CodProvincia"] = new EnlaceCampo("Provincias", "CodProvincia", "Provincia"),
            ["CodPostal"] = new EnlaceCampo("CodigosPostales", "CodPostal", "Ciudad"),
        };

    // Devuelve el enlace definido para el campo, o null si no tiene.
    public static EnlaceCampo? Resolver(string? nombreCampo)
    {
        var campo = (nombreCampo ?? "").Trim();
        // Empty or whitespace names return null without touching the dictionary.
        if (campo.Length == 0) return null;
        return Conocidos.TryGetValue(campo, out var enlace) ? enlace : null;
    }

    // Verdadero si el campo tiene tabla y campo enlazados definidos en la app.
    public static bool EsEnlazable(string? nombreCampo) => Resolver(nombreCampo) is not null;

    // Verdadero si el campo tiene enlace declarado Y su buscador apunta a una tabla
    // DISTINTA de la de la ficha actual: una columna cuyo enlace apunta a su propia
    // tabla no recibe buscador.
    public static bool EsEnlazableEn(string? nombreCampo, string tablaActual)
    {
        var enlace = Resolver(nombreCampo);
        if (enlace is null) return false;
        // Example: CodPais in a form on table "Paises" gets no search window; in one on table
        // "Alumnos" it does.
        return !string.Equals(enlace.Tabla, (tablaActual ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
