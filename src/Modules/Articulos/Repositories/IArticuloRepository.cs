/*
 * Declares the data-access contract for articles: one read that returns the whole article list,
 * and two writes that take every column as a separate argument. The insert and the update share
 * the same parameter list except for the first argument, so one form can feed both from the same
 * fields. Codes, prices, discounts, weights and the leave date all travel as strings, and only the
 * four flags are bool.
 */
using System.Collections.Generic;
using SolvaDor.Shared.Models;

namespace SolvaDor.Modules.Articulos.Repositories;

public interface IArticuloRepository
{
    /// <summary>
    /// Takes no filter or paging arguments, so any narrowing of the list is done by whoever
    /// receives it.
    /// </summary>
    List<Articulo> ObtenerTodos();

    /// <summary>
    /// The first argument is the new article's code, while the update instead takes the code that
    /// identifies an existing record. Callers pass raw field text rather than typed numbers or
    /// dates. codCentroCoste may be omitted, and then it arrives as an empty string, the same
    /// default the update uses.
    /// </summary>
    void InsertarArticuloCompleto(
        string codArticulo,
        string nombreArticulo,
        string codTipoArticulo,
        string codFamilia,
        string codSubFamilia,
        string codProveedor,
        string codIva,
        string codArticuloProveedor,
        string tipoUnidad,
        string unidadBulto,
        string peso,
        string volumen,
        string comision,
        string ecoTasa,
        string codMercanciaIntrastat,
        string codNatAdicCombIntrastat,
        string codAcabado,
        string codLibre,
        string codLibre1,
        string codLibre2,
        string codLibre3,
        string precioCoste,
        string precioCosteMedio,
        string precioVentaMedio,
        string pvp1,
        string pvp2,
        string pvp3,
        string pvp4,
        string pvpIva,
        string descuento1,
        string descuento2,
        string descuento3,
        string descuento4,
        string descuento5,
        string descuento6,
        string contrapartidaCompras,
        string contrapartidaVentas,
        string observaciones,
        string descripcionAmpliada,
        string imagenArchivo,
        string entrada,
        string fechaBaja,
        bool stockable,
        bool dadoDeBaja,
        bool deposito,
        bool imprimirDescAmpliada,
        string codCentroCoste = "");

    /// <summary>
    /// codArticuloOriginal identifies the record to update; the code itself is not changed through
    /// this call.
    /// </summary>
    void ActualizarArticuloCompleto(
        string codArticuloOriginal,
        string nombreArticulo,
        string codTipoArticulo,
        string codFamilia,
        string codSubFamilia,
        string codProveedor,
        string codIva,
        string codArticuloProveedor,
        string tipoUnidad,
        string unidadBulto,
        string peso,
        string volumen,
        string comision,
        string ecoTasa,
        string codMercanciaIntrastat,
        string codNatAdicCombIntrastat,
        string codAcabado,
        string codLibre,
        string codLibre1,
        string codLibre2,
        string codLibre3,
        string precioCoste,
        string precioCosteMedio,
        string precioVentaMedio,
        string pvp1,
        string pvp2,
        string pvp3,
        string pvp4,
        string pvpIva,
        string descuento1,
        string descuento2,
        string descuento3,
        string descuento4,
        string descuento5,
        string descuento6,
        string contrapartidaCompras,
        string contrapartidaVentas,
        string observaciones,
        string descripcionAmpliada,
        string imagenArchivo,
        string entrada,
        string fechaBaja,
        bool stockable,
        bool dadoDeBaja,
        bool deposito,
        bool imprimirDescAmpliada,
        string codCentroCoste = "");
}
