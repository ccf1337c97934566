using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Documentos.Models;

namespace SolvaDor.Modules.Documentos.Services
{
    /// <summary>
    /// Totales de un documento tal como vienen gravados en sus líneas —col. Iva/Recargo, ya
    /// traspasados a <c>LineaBase.Iva</c>/<c>LineaBase.Recargo</c>—, en vez del porcentaje que
    /// manda la pestaña de Condiciones.
    /// </summary>
    public static class DesgloseDocumentoTraspasado
    {
        /// <summary>
        /// Totales del documento a partir de sus líneas ya traspasadas, el IRPF a aplicar y
        /// (en su caso) los portes con su IVA.
        /// </summary>
        public static TotalesDocumento Calcular(
            IEnumerable<DocumentoLinea> lineas,
            decimal porcentajeIrpf,
            decimal descuento1, decimal descuento2, decimal descuento3, decimal descuentoPP,
            decimal portes, decimal ivaPortes)
            => Calcular(lineas, porcentajeIrpf, descuento1, descuento2, descuento3, descuentoPP,
                        portes, ivaPortes, sinIva: false);

        /// <summary>
        /// Igual, pero si va sin IVA se anulan las cuotas una vez calculados los tramos. La
        /// retención no está afectada: se aplica sobre la base.
        /// </summary>
        public static TotalesDocumento Calcular(
            IEnumerable<DocumentoLinea> lineas,
            decimal porcentajeIrpf,
            decimal descuento1, decimal descuento2, decimal descuento3, decimal descuentoPP,
            decimal portes, decimal ivaPortes,
            bool sinIva)
        {
            // Las líneas se pasan a decimales y el cálculo lo hace CalculoTotalesDocumento.
            var listaLineas = new List<LineaImporteDocumento>();
            // Null lines are skipped, and cells that do not parse come in as 0, so a bad cell adds
            // nothing to the totals.
            if (lineas != null)
            {
                foreach (var l in lineas)
                {
                    if (l == null) continue;
                    listaLineas.Add(new LineaImporteDocumento
                    {
                        Cantidad  = ImporteDeTexto(l.Cantidad),
                        Precio    = ImporteDeTexto(l.Precio),
                        Descuento1 = ImporteDeTexto(l.Descuento1),
                        Descuento2 = ImporteDeTexto(l.Descuento2),
                        Descuento3 = ImporteDeTexto(l.Descuento3),
                        Iva = ImporteDeTexto(l.Iva),
                        Recargo = ImporteDeTexto(l.Recargo),
                        LineaNeta = l.LineaNeta
                    });
                }
            }

            return CalculoTotalesDocumento.Calcular(listaLineas, porcentajeIrpf,
                                                    descuento1, descuento2, descuento3, descuentoPP,
                                                    portes, ivaPortes, sinIva);
        }

        /// <summary>
        /// ¿El campo es el número de un documento posterior al pedido (albarán, factura u orden)?
        /// </summary>
        public static bool EsNumeroPosteriorAlPedido(string? campoPreferido)
        {
            if (string.IsNullOrWhiteSpace(campoPreferido)) return false;
            string campo = campoPreferido.Trim();
            return campo.Equals("NumAlbaran",  StringComparison.OrdinalIgnoreCase)
                || campo.Equals("NAlbaran",    StringComparison.OrdinalIgnoreCase)
                || campo.Equals("NumAlba",     StringComparison.OrdinalIgnoreCase)
                || campo.Equals("NumFactura",  StringComparison.OrdinalIgnoreCase)
                || campo.Equals("NFactura",    StringComparison.OrdinalIgnoreCase)
                || campo.Equals("NOrden",      StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Campos donde buscar el número del documento del que cuelga la ficha, en el orden que
        /// corresponde según su clase y sin pisar nunca el suyo propio.
        /// </summary>
        public static IReadOnlyList<string> CamposNumeroDelDocumento(string? campoPreferido, Func<string, bool> existeCampo)
        {
            if (existeCampo is null) throw new ArgumentNullException(nameof(existeCampo));

            // "NumFactura" solo entra en la lista cuando es el campo preferido.
            bool propio = string.Equals(campoPreferido, "NumFactura", StringComparison.OrdinalIgnoreCase);
            bool posteriorAPedido = EsNumeroPosteriorAlPedido(campoPreferido);

            var candidatos = new List<string>
            {
                campoPreferido!,
                // Nombres genéricos para otros repositorios que pudieran exponer el numero
                // del documento bajo un alias distinto.
                "Numero", "NumPresupuesto", "NumPrev", "Presupuesto"
            };
            if (!posteriorAPedido)
                // En un albarán o factura, "NumPedido" es el número del pedido de origen, no
                // el del propio documento.
                candidatos.Add("NumPedido");
            candidatos.Add("NumDoc");
            candidatos.Add("NumAlbaran");
            candidatos.Add("NAlbaran");
            if (propio)
                candidatos.Add("NumFactura");
            candidatos.Add("NFactura");

            // Repeated names are removed ignoring case, keeping the first one, so the preferred
            // field keeps its place at the front.
            return candidatos
                .Where(c => !string.IsNullOrWhiteSpace(c) && existeCampo(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Convierte a decimal el texto de una celda numérica, con coma o punto decimal y con o
        /// sin separador de miles.
        /// </summary>
        public static decimal ImporteDeTexto(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0m;

            string trimmed = value.Trim();

            // Algunos documentos dejan un espacio detrás de los separadores.
            trimmed = trimmed.Replace(" ", string.Empty);

            bool hayComa = trimmed.Contains(',');
            bool hayPunto = trimmed.Contains('.');

            // Formato español: "19998,90"
            if (hayComa &&  !hayPunto &&
                decimal.TryParse(trimmed.Replace(".", string.Empty).Replace(",", "."),
                                 NumberStyles.Number, CultureInfo.InvariantCulture, out decimal esp))
                return esp;

            // With only a dot it is read as the decimal mark, so "1.234" is 1.234 and not 1234.
            if (hayPunto && !hayComa &&
                decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal puntu))
                return puntu;

            // Mezcla de ambos o formato americano "1,234.56" -> "1234.56"
            if (hayComa && hayPunto)
            {
                int idxComa   = trimmed.LastIndexOf(',');
                int idxPunto  = trimmed.LastIndexOf('.');
                // Whichever mark appears last is the decimal one: "1.234,56" and "1,234.56" both
                // give 1234.56.
                bool esEs = idxComa > idxPunto;

                if (decimal.TryParse(
                        esEs ? trimmed.Replace(".", string.Empty).Replace(",", ".")
                             : trimmed.Replace(",", string.Empty),
                        NumberStyles.Number, CultureInfo.InvariantCulture, out decimal mixto))
                    return mixto;
            }

            // Último intento con la cultura actual de la máquina y, si no, con la invariante.
            if (decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal culture))
                return culture;

            if (decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal inv))
                return inv;

            // Text that cannot be parsed gives 0 and throws no error.
            return 0m;
        }
    }
}
