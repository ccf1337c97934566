using System;

namespace SolvaDor.Shared.Services;

// Calcula el contexto de apertura del buscador GENERICO por campo. Aplica la misma
// pauta a CUALQUIER campo enlazado de la ficha: cuando el registro trae un pais, la
// ventana no debe mezclar datos de varios paises.
//
// Regla aplicada, generica y sin tablas/campos concretos (excepto el campo "CodPais",
// que es del MODELO comun y significa lo mismo en cualquier ficha del ERP):
//   un campo se enlaza a otra tabla si la tabla enlazada esta informada;
//   y, ademas, SE FILTRA por CodPais cuando el registro en curso SI trae un
//   CodPais informado.
// Nunca se filtra la propia tabla Paises, ni cuando el propio campo es CodPais.
//
// Puro y sin dependencias de UI ni de BD: es una regla de negocio barata de testear
// de forma aislada.
public static class FiltroBuscadorGenerico
{
    public const string CampoPais = "CodPais";

    public static AperturaBuscador Resolver(
        string nombreCampo,
        string tablaEnlazada,
        string campoClaveEnlazado,
        string campoTextoEnlazado,
        string paisDelRegistro)
    {
        // Null inputs become "" and everything is trimmed, so the struct never holds null.
        var campo = (nombreCampo ?? "").Trim();
        var tabla = (tablaEnlazada ?? "").Trim();
        // Without an explicit key field, the field's own name is used as the key.
        var clave = string.IsNullOrWhiteSpace(campoClaveEnlazado) ? campo : campoClaveEnlazado.Trim();
        var texto = (campoTextoEnlazado ?? "").Trim();
        var pais  = (paisDelRegistro ?? "").Trim();

        // Matched case-insensitively: "paises" also counts as the countries table itself.
        var esPaisesPropio = string.Equals(tabla, "Paises", StringComparison.OrdinalIgnoreCase);
        var esCampoPais    = string.Equals(campo, CampoPais, StringComparison.OrdinalIgnoreCase);

        // Filtrar cuando se abre un campo enlazado a una tabla distinta de "Paises"
        // y el registro en curso SI tiene el CodPais informado.
        var filtra = tabla.Length > 0 && pais.Length > 0 && !esPaisesPropio && !esCampoPais;

        return new AperturaBuscador(
            tabla: tabla,
            campoClave: clave,
            campoTexto: texto,
            campoFiltro: filtra ? CampoPais : "",
            valorFiltro: filtra ? pais : "");
    }
}
