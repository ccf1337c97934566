using System;

namespace SolvaDor.Modules.Tablas.Generic.Services
{
    /// <summary>
    /// Resolver passes only trimmed, non-null strings; built directly with null, Filtra and
    /// SePuedeAbrir would throw.
    /// </summary>
    public readonly struct AperturaBuscador
    {
        public AperturaBuscador(string tabla, string campoClave, string campoTexto,
                                string campoFiltro, string valorFiltro)
        {
            Tabla = tabla;
            CampoClave = campoClave;
            CampoTexto = campoTexto;
            CampoFiltro = campoFiltro;
            ValorFiltro = valorFiltro;
        }

        public string Tabla { get; }
        public string CampoClave { get; }
        public string CampoTexto { get; }
        public string CampoFiltro { get; }
        public string ValorFiltro { get; }

        // true si la apertura filtra por un campo (con ese valor)
        public bool Filtra => CampoFiltro.Length > 0;

        // true si hay tabla que abrir en el buscador
        public bool SePuedeAbrir => Tabla.Length > 0;
    }

    /// <summary>
    /// Cuando abres un buscador desde una cabecera concreta (albarán, artículo, cliente...),
    /// los codigos se repiten entre paises (cada pais tiene sus propios Articulos, Clientes...),
    /// asi que abrir TODOS los registros mezcla paises y entre ellos hay codigos repetidos.
    /// Por eso la mayoria de buscadores se abren con un filtro oculto: CodPais = el del registro.
    ///
    /// NO aplica al buscador de Paises ni cuando el campo es el propio CodPais: ahi se busca
    /// el pais, y el filtro ocultaria justo los registros que quieres mirar.
    /// </summary>
    public static class FiltroBuscadorGenerico
    {
        public const string CampoPais = "CodPais";

        /// <param name="nombreCampo">campo de la cabecera por el que se busca (CodArticulo, CodCliente...)</param>
        /// <param name="paisDelRegistro">valor de CodPais del registro que envia la busqueda (vacio si no lo hay)</param>
        public static AperturaBuscador Resolver(
            string nombreCampo,
            string tablaEnlazada, string campoClaveEnlazado, string campoTextoEnlazado,
            string paisDelRegistro)
        {
            // Null and surrounding blanks are normalised to "" so every later check and the
            // returned struct only ever see trimmed, non-null strings.
            string campo = (nombreCampo ?? "").Trim();
            string tabla = (tablaEnlazada ?? "").Trim();

            // An empty or blank linked key falls back to the header field itself, so a lookup on
            // CodArticulo with no key given searches by CodArticulo.
            string clave = string.IsNullOrWhiteSpace(campoClaveEnlazado)
                ? campo
                : campoClaveEnlazado.Trim();

            string texto = (campoTextoEnlazado ?? "").Trim();
            string pais = (paisDelRegistro ?? "").Trim();

            bool esPaises = string.Equals(tabla, "Paises", StringComparison.OrdinalIgnoreCase);
            bool elegirPais = string.Equals(campo, CampoPais, StringComparison.OrdinalIgnoreCase);

            // solo se filtra cuando hay sentido: tenemos un pais que filtrar y no estamos
            // yendo a la tabla de paises
            bool filtrar = tabla.Length > 0 && pais.Length > 0 && !esPaises && !elegirPais;

            return new AperturaBuscador(
                tabla,
                clave,
                texto,
                filtrar ? CampoPais : "",
                filtrar ? pais : "");
        }
    }
}
