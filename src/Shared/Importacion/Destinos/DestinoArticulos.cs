/*
 * Declares the import target for articles: one DefinicionDestino whose field list gives each field
 * a key, a screen label, a table group, a column, an optional maximum length, a value type and
 * lowercase header synonyms. The first two fields take their keys from DestinosTerceros.Claves,
 * and the rest take theirs from the nested Claves class here. Those keys are const strings, so
 * they are inlined at compile time, and building Articulos does not depend on DestinosTerceros
 * being initialized first. DestinosTerceros.Para returns this same definition for
 * TipoTercero.Articulo.
 */
using System.Collections.Generic;

namespace SolvaDor.Shared.Importacion.Destinos;

/// <summary>
/// Holds no state besides the one definition, which is built once when the type is initialized and
/// then shared by every caller.
/// </summary>
public static class DestinoArticulos
{
    /// <summary>
    /// The article code is typed CodigoFicha with length 16, wider than the 10 that
    /// DestinosTerceros uses for client and supplier codes. Most fields write to TablaCampo.Ficha,
    /// and only the last four (current, minimum and maximum stock and location) go to
    /// TablaCampo.Stock. Fields without a Longitud are numeric, integer, yes/no or long text.
    /// Synonyms are lowercase, often in both accented and unaccented spellings such as
    /// "descripcion" and "descripción". Some are close across fields, such as "proveedor" against
    /// "ref proveedor", or "uds" for stock against "uds bulto".
    /// </summary>
    public static DefinicionDestino Articulos { get; } = new(
        "Artículos", "Articulos", "CodArticulo",
        new List<CampoDestino>
        {
            new() { Clave = DestinosTerceros.Claves.Codigo, Etiqueta = "Código", Tabla = TablaCampo.Ficha,
                Columna = "CodArticulo", Longitud = 16, Tipo = TipoCampo.CodigoFicha,
                Sinonimos = new[] { "codigo", "cod", "código", "codi", "code", "referencia", "ref", "cod articulo", "codigo articulo", "articulo", "artículo", "sku", "id" } },
            new() { Clave = DestinosTerceros.Claves.Nombre, Etiqueta = "Descripción", Tabla = TablaCampo.Ficha,
                Columna = "Descripcion", Longitud = 50,
                Sinonimos = new[] { "descripcion", "descripción", "descripcio", "nombre", "denominacion", "producto", "concepto", "description", "designacion", "nom" } },
            new() { Clave = Claves.DescripcionAmpliada, Etiqueta = "Descripción ampliada", Tabla = TablaCampo.Ficha,
                Columna = "DescripcionAmpliada", Tipo = TipoCampo.TextoLargo,
                Sinonimos = new[] { "descripcion ampliada", "descripcion larga", "descripcion detallada", "detalle", "caracteristicas", "texto largo" } },
            new() { Clave = Claves.Familia, Etiqueta = "Familia", Tabla = TablaCampo.Ficha,
                Columna = "CodFamilia", Longitud = 3, Tipo = TipoCampo.CodigoPropio,
                Sinonimos = new[] { "familia", "cod familia", "familia articulo", "categoria", "categoría", "grupo", "familia producto" } },
            new() { Clave = Claves.SubFamilia, Etiqueta = "Subfamilia", Tabla = TablaCampo.Ficha,
                Columna = "CodSubFamilia", Longitud = 3, Tipo = TipoCampo.CodigoPropio,
                Sinonimos = new[] { "subfamilia", "sub familia", "cod subfamilia", "subcategoria", "subgrupo" } },
            new() { Clave = Claves.Iva, Etiqueta = "IVA", Tabla = TablaCampo.Ficha,
                Columna = "CodIva", Longitud = 3, Tipo = TipoCampo.CodigoMaestro,
                Sinonimos = new[] { "iva", "cod iva", "tipo iva", "% iva", "iva %", "impuesto", "tipo de iva", "vat" } },
            new() { Clave = Claves.TipoArticulo, Etiqueta = "Tipo de artículo", Tabla = TablaCampo.Ficha,
                Columna = "TipoArticulo", Longitud = 3, Tipo = TipoCampo.CodigoMaestro,
                Sinonimos = new[] { "tipo articulo", "tipo de articulo", "tipo producto", "tipo" } },
            new() { Clave = Claves.Proveedor, Etiqueta = "Proveedor habitual", Tabla = TablaCampo.Ficha,
                Columna = "CodProveedor", Longitud = 10, Tipo = TipoCampo.CodigoMaestro,
                Sinonimos = new[] { "proveedor", "cod proveedor", "proveedor habitual", "fabricante", "marca" } },
            new() { Clave = Claves.RefProveedor, Etiqueta = "Referencia del proveedor", Tabla = TablaCampo.Ficha,
                Columna = "CodArticuloProveedor", Longitud = 15,
                Sinonimos = new[] { "ref proveedor", "referencia proveedor", "codigo proveedor articulo", "cod articulo proveedor", "ref fabricante", "referencia fabricante" } },
            new() { Clave = Claves.PrecioCoste, Etiqueta = "Precio de coste", Tabla = TablaCampo.Ficha,
                Columna = "PrecioCoste", Tipo = TipoCampo.Numero,
                Sinonimos = new[] { "precio coste", "precio de coste", "coste", "costo", "precio compra", "precio de compra", "pc", "cost" } },
            new() { Clave = Claves.Pvp1, Etiqueta = "PVP 1 (precio de venta)", Tabla = TablaCampo.Ficha,
                Columna = "PVP1", Tipo = TipoCampo.Numero,
                Sinonimos = new[] { "pvp", "pvp1", "pvp 1", "precio", "precio venta", "precio de venta", "pv", "tarifa 1", "precio 1", "price" } },
            new() { Clave = Claves.Pvp2, Etiqueta = "PVP 2", Tabla = TablaCampo.Ficha,
                Columna = "PVP2", Tipo = TipoCampo.Numero, Sinonimos = new[] { "pvp2", "pvp 2", "tarifa 2", "precio 2" } },
            new() { Clave = Claves.Pvp3, Etiqueta = "PVP 3", Tabla = TablaCampo.Ficha,
                Columna = "PVP3", Tipo = TipoCampo.Numero, Sinonimos = new[] { "pvp3", "pvp 3", "tarifa 3", "precio 3" } },
            new() { Clave = Claves.Pvp4, Etiqueta = "PVP 4", Tabla = TablaCampo.Ficha,
                Columna = "PVP4", Tipo = TipoCampo.Numero, Sinonimos = new[] { "pvp4", "pvp 4", "tarifa 4", "precio 4" } },
            new() { Clave = Claves.PvpConIva, Etiqueta = "PVP con IVA", Tabla = TablaCampo.Ficha,
                Columna = "PVP+Iva", Tipo = TipoCampo.Numero,
                Sinonimos = new[] { "pvp+iva", "pvp con iva", "precio con iva", "pvp iva incluido", "precio iva incluido", "pvp iva" } },
            new() { Clave = Claves.Peso, Etiqueta = "Peso", Tabla = TablaCampo.Ficha,
                Columna = "Peso", Tipo = TipoCampo.Numero, Sinonimos = new[] { "peso", "peso kg", "kg", "pes", "weight" } },
            new() { Clave = Claves.Volumen, Etiqueta = "Volumen", Tabla = TablaCampo.Ficha,
                Columna = "Volumen", Tipo = TipoCampo.Numero, Sinonimos = new[] { "volumen", "volum", "m3" } },
            new() { Clave = Claves.UnidadBulto, Etiqueta = "Unidades por bulto", Tabla = TablaCampo.Ficha,
                Columna = "UnidadBulto", Tipo = TipoCampo.Entero,
                Sinonimos = new[] { "unidad bulto", "unidades bulto", "uds bulto", "unidades por caja", "uds caja", "caja", "embalaje" } },
            new() { Clave = Claves.TipoUnidad, Etiqueta = "Tipo de unidad", Tabla = TablaCampo.Ficha,
                Columna = "TipoUnidad", Longitud = 15,
                Sinonimos = new[] { "unidad", "tipo unidad", "unidad de medida", "um", "medida", "ud" } },
            new() { Clave = Claves.Comision, Etiqueta = "Comisión (%)", Tabla = TablaCampo.Ficha,
                Columna = "Comision", Tipo = TipoCampo.Numero, Sinonimos = new[] { "comision", "comisión", "% comision" } },
            new() { Clave = Claves.Stockable, Etiqueta = "Sin stocks (Sí/No)", Tabla = TablaCampo.Ficha,
                Columna = "Stockable", Tipo = TipoCampo.SiNo,
                Sinonimos = new[] { "sin stocks", "sin stock", "no lleva stock", "no controla stock", "no gestiona stock", "stockable" } },
            new() { Clave = Claves.DadoDeBaja, Etiqueta = "Dado de baja (Sí/No)", Tabla = TablaCampo.Ficha,
                Columna = "DadoDeBaja", Tipo = TipoCampo.SiNo,
                Sinonimos = new[] { "baja", "dado de baja", "descatalogado", "obsoleto" } },
            new() { Clave = Claves.Intrastat, Etiqueta = "Código Intrastat (TARIC)", Tabla = TablaCampo.Ficha,
                Columna = "CodNatCombIntrastat", Longitud = 15,
                Sinonimos = new[] { "intrastat", "taric", "codigo taric", "nc", "nomenclatura combinada", "hs code" } },
            new() { Clave = Claves.Imagen, Etiqueta = "Imagen (ruta)", Tabla = TablaCampo.Ficha,
                Columna = "Imagen", Longitud = 255, Sinonimos = new[] { "imagen", "foto", "image", "ruta imagen" } },
            new() { Clave = Claves.CodLibre, Etiqueta = "Código libre", Tabla = TablaCampo.Ficha,
                Columna = "CodLibre", Longitud = 5, Sinonimos = new[] { "cod libre", "codigo libre" } },
            new() { Clave = Claves.ObservacionesArt, Etiqueta = "Observaciones", Tabla = TablaCampo.Ficha,
                Columna = "Observaciones", Tipo = TipoCampo.TextoLargo,
                Sinonimos = new[] { "observaciones", "notas", "nota", "comentarios", "notes", "obs" } },
            new() { Clave = Claves.StockActual, Etiqueta = "Stock actual", Tabla = TablaCampo.Stock,
                Columna = "StockActual", Tipo = TipoCampo.Numero,
                Sinonimos = new[] { "stock", "stock actual", "existencias", "cantidad", "unidades", "uds", "inventario", "estoc", "qty" } },
            new() { Clave = Claves.StockMinimo, Etiqueta = "Stock mínimo", Tabla = TablaCampo.Stock,
                Columna = "StockMinimo", Tipo = TipoCampo.Numero,
                Sinonimos = new[] { "stock minimo", "stock mínimo", "minimo", "mínimo", "stock min" } },
            new() { Clave = Claves.StockMaximo, Etiqueta = "Stock máximo", Tabla = TablaCampo.Stock,
                Columna = "StockMaximo", Tipo = TipoCampo.Numero,
                Sinonimos = new[] { "stock maximo", "stock máximo", "maximo", "máximo", "stock max" } },
            new() { Clave = Claves.Localizacion, Etiqueta = "Localización (estantería)", Tabla = TablaCampo.Stock,
                Columna = "Localizacion", Longitud = 30,
                Sinonimos = new[] { "localizacion", "localización", "ubicacion", "ubicación", "estanteria", "pasillo", "hueco" } },
        },
        true, false, ModoDestino.Fichas);

    /// <summary>
    /// Key strings for the article-specific fields; code and description reuse
    /// DestinosTerceros.Claves.Codigo and Nombre instead of being declared again here. A key's
    /// value does not always equal its constant name, as with Proveedor and ObservacionesArt, so
    /// compare keys against these constants rather than against the names.
    /// </summary>
    public static class Claves
    {
        public const string DescripcionAmpliada = "DescripcionAmpliada";
        /// <summary>
        /// Familia and SubFamilia are CodigoPropio codes of length 3, whereas Iva, TipoArticulo and
        /// Proveedor are CodigoMaestro codes.
        /// </summary>
        public const string Familia = "Familia";
        public const string SubFamilia = "SubFamilia";
        public const string Iva = "Iva";
        public const string TipoArticulo = "TipoArticulo";
        /// <summary>
        /// Maps to column CodProveedor with length 10; "fabricante" and "marca" are also listed as
        /// header synonyms for it.
        /// </summary>
        public const string Proveedor = "ProveedorHabitual";
        public const string RefProveedor = "RefProveedor";
        public const string PrecioCoste = "PrecioCoste";
        /// <summary>
        /// Only Pvp1 takes the generic headers such as "precio", "pv" and "price"; Pvp2 to Pvp4
        /// list only numbered forms like "tarifa 2" or "pvp 3".
        /// </summary>
        public const string Pvp1 = "Pvp1";
        public const string Pvp2 = "Pvp2";
        public const string Pvp3 = "Pvp3";
        public const string Pvp4 = "Pvp4";
        /// <summary>
        /// Its column name PVP+Iva contains a plus sign, unlike the other price columns PVP1 to
        /// PVP4.
        /// </summary>
        public const string PvpConIva = "PvpConIva";
        public const string Peso = "Peso";
        public const string Volumen = "Volumen";
        public const string UnidadBulto = "UnidadBulto";
        public const string TipoUnidad = "TipoUnidad";
        public const string Comision = "Comision";
        public const string Stockable = "Stockable";
        public const string DadoDeBaja = "DadoDeBaja";
        /// <summary>
        /// Written as text of up to 15 characters to CodNatCombIntrastat, with no TipoCampo set on
        /// the field.
        /// </summary>
        public const string Intrastat = "Intrastat";
        /// <summary>
        /// Holds an image path of up to 255 characters, the largest Longitud in the article field
        /// list.
        /// </summary>
        public const string Imagen = "Imagen";
        public const string CodLibre = "CodLibre";
        /// <summary>
        /// The suffix keeps this key apart from DestinosTerceros.Claves.Observaciones, whose value
        /// is "Observaciones", even though both fields write a long-text column named
        /// Observaciones.
        /// </summary>
        public const string ObservacionesArt = "ObservacionesArticulo";
        /// <summary>
        /// StockActual and the three keys after it belong to the only article fields whose Tabla is
        /// TablaCampo.Stock rather than Ficha.
        /// </summary>
        public const string StockActual = "StockActual";
        public const string StockMinimo = "StockMinimo";
        public const string StockMaximo = "StockMaximo";
        public const string Localizacion = "Localizacion";
    }
}
