using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu
{
    /// <summary>
    /// La clave de operación de una factura VeriFactu: qué tipo de operación es y qué
    /// normativa le aplica.
    ///
    /// DOS LISTAS CERRADAS, Y HAY QUE RESPETARLAS. Fuente de verdad: «Documento Diseño de
    /// registro de facturación» v1.0 (28/10/2024), pestaña 6)Listas.
    ///
    ///   - IVA → <see cref="Todas"/>: «01»…«21», con la 20 (régimen simplificado) y la 21.
    ///   - IGIC → <see cref="TodasIgic"/>: «01»…«19», con las descripciones propias del IGIC.
    ///
    /// Las que el programa no puede declarar bien las explica <see cref="PorQueNoSePuedeUsar"/>,
    /// para que el texto se muestre en la propia pantalla y la clave no se elija a ciegas.
    /// </summary>
    public static class ClaveOperacionVerifactu
    {
        /// <summary>Operación de régimen general: la que lleva todo lo que no es exportación.</summary>
        public const string General = "01";

        /// <summary>Exportación.</summary>
        public const string Exportacion = "02";

        /// <summary>
        /// De dónde sale la lista: la pestaña 6)Listas del Documento Diseño de registro de
        /// facturación v1.0 (28/10/2024).
        /// </summary>
        public const string Fuente = "«Documento Diseño de registro de facturación» v1.0 (28/10/2024), pestaña 6)Listas";

        /// <summary>
        /// Todas las del IVA, en su orden. La primera es la general para que el desplegable
        /// la muestre como valor por defecto.
        /// </summary>
        public static IReadOnlyList<ClaveOperacion> Todas => _iva;

        /// <summary>
        /// Las del IGIC: «01»…«19», con las descripciones propias de ese impuesto.
        /// </summary>
        public static IReadOnlyList<ClaveOperacion> TodasIgic => _igic;

        /// <summary>
        /// Los textos que se ofrecen para elegir a mano: las del IVA que tienen descripción.
        /// </summary>
        public static List<string> ParaElegir()
            => _iva.Where(c => c.TieneDescripcion).Select(c => c.Texto).ToList();

        /// <summary>Sobre «02 - Exportación» o «02 Exportación», la clave solita.</summary>
        public static string CodigoDeLoElegido(string texto)
        {
            // Null and blank input both end as an empty code, so a caller never has to guard
            // before calling.
            var t = (texto ?? "").Trim();
            // One character cannot carry a two-digit key, so it gives empty here; "2" is not
            // padded like in Normalizar, because only the first two characters of the chosen text
            // are read.
            if (t.Length < 2) return "";
            // Only the first two characters are taken, so "02 - Exportación", "02 Exportación" and
            // "02" all give "02"; text without a leading two-digit key fails EsValida and gives
            // empty.
            var codigo = t.Substring(0, 2);
            return EsValida(codigo) ? codigo : "";
        }

        public static string TextoDeCodigo(string codigo)
        {
            // "2" and " 02 " both match the "02" entry after normalising.
            var c = Normalizar(codigo);
            // Only the IVA list is searched, so an IGIC description is never returned from here.
            var e = _iva.FirstOrDefault(x => x.Codigo == c);
            // Un código que no está en la lista, o que no tiene descripción, se muestra
            // como la primera, que es la 01.
            return e == null || !e.TieneDescripcion ? _iva[0].Texto : e.Texto;
        }

        /// <summary>True si el código (con o sin el cero delante) está en la lista del IVA.</summary>
        public static bool EsValida(string codigo)
            => _iva.Any(c => c.Codigo == Normalizar(codigo));

        /// <summary>
        /// Por qué una clave no se puede usar con este programa; vacío si se puede.
        /// </summary>
        public static string PorQueNoSePuedeUsar(string clave)
        {
            // The key is passed through Efectiva first, so an unknown or empty key becomes "01"
            // and yields no reason at all.
            switch (Efectiva(clave))
            {
                case "06":
                    return "La clave 06 (grupo de entidades, nivel avanzado) obliga a declarar la base imponible a coste de cada línea (Validaciones de la AEAT, 15.6.4), y el programa no la calcula.";
                case "10":
                    return "La clave 10 (cobros por cuenta de terceros) obliga a calificar la operación como no sujeta N1 (Validaciones de la AEAT, 15.6.7), y el programa no la genera.";
                case "14":
                    return "La clave 14 (IVA pendiente en certificaciones de obra a una Administración Pública) obliga a declarar una fecha de operación posterior a la de la factura y un destinatario público (Validaciones de la AEAT, 15.6.9), y el programa no lo hace.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Descripción oficial de un código, para enseñársela al gestor a su lado. Con
        /// <paramref name="impuesto"/>="03" (IGIC) busca en la lista del IGIC; si no, en la del IVA.
        /// </summary>
        public static string Descripcion(string codigo, string impuesto = null)
        {
            // The tax code is normalised too, so "3" selects the IGIC list the same as "03".
            var lista = Normalizar(impuesto) == "03" ? _igic : _iva;
            // A code that is not in the chosen list, and the IVA "21" that has no description,
            // both give an empty string.
            var e = lista.FirstOrDefault(x => x.Codigo == Normalizar(codigo));
            return e?.Descripcion ?? "";
        }

        /// <summary>
        /// La clave que de verdad se manda. Una clave que no esté en la lista cae en «01».
        /// </summary>
        public static string Efectiva(string guardada)
        {
            // The fallback is "01", never an empty string, so whatever is sent always carries a
            // key from the IVA list.
            return EsValida(guardada) ? Normalizar(guardada) : General;
        }

        /// <summary>
        /// La clave que le corresponde a una LÍNEA concreta, según su calificación, su causa
        /// de exención y su tipo: si la clave de la empresa no le aplica, va la general («01»).
        /// </summary>
        public static string ParaLaLinea(string claveEmpresa, string calificacion, string causaExencion, decimal tipoIva)
        {
            // An invalid company key has already become "01" here, and "01" always applies through
            // the default branch.
            var clave = Efectiva(claveEmpresa);
            // Qualification and exemption cause are compared trimmed and in capitals, so " s1 "
            // counts as "S1".
            var cal = (calificacion ?? "").Trim().ToUpperInvariant();
            var causa = (causaExencion ?? "").Trim().ToUpperInvariant();
            // Any non-blank exemption cause marks the line as exempt, whatever its value.
            var exenta = causa.Length > 0;

            bool aplica;
            switch (clave)
            {
                // For example, a non-exempt line taxed at 21 under key "02" is sent with "01".
                case Exportacion:
                    aplica = exenta;     // 02 solo en las exentas
                    break;
                case "03":
                    // An exempt line always keeps the key; a non-exempt one keeps it only when
                    // qualified "S1".
                    aplica = exenta ? true : cal == "S1";
                    break;
                case "04":
                    // Same as "03", except that the non-exempt qualification has to be "S2".
                    aplica = exenta ? true : cal == "S2";
                    break;
                case "07":
                    // En las exentas por E2…E5 el criterio de caja no aplica: va el 01.
                    aplica = exenta
                             ? !(causa == "E2" || causa == "E3" || causa == "E4" || causa == "E5")
                             : cal == "S1";
                    break;
                case "08":
                    // The exemption cause is not looked at: only a line qualified "N2" keeps "08".
                    aplica = cal == "N2";
                    break;
                case "11":
                    // The rate has to be exactly 21: a line at 10 or at 0 falls back to "01".
                    aplica = cal == "S1" && tipoIva == 21;
                    break;
                default:
                    // Every other valid key, including "06", "10" and "14", applies to every line
                    // unchanged.
                    aplica = true;
                    break;
            }

            return aplica ? clave : General;
        }

        private static string Normalizar(string codigo)
        {
            var c = (codigo ?? "").Trim();
            // «2» vale igual que «02».
            if (c.Length == 1 && char.IsDigit(c[0])) c = "0" + c;
            return c;
        }

        // IVA: «01» a «21», la 20 y la 21 incluidas (Documento Diseño de registro de
        // facturación v1.0, pestaña 6)Listas).
        private static readonly ClaveOperacion[] _iva =
        {
            new ClaveOperacion { Codigo = "01", Descripcion = "Operación de régimen general" },
            new ClaveOperacion { Codigo = "02", Descripcion = "Exportación" },
            new ClaveOperacion { Codigo = "03", Descripcion = "Régimen especial de bienes usados, objetos de arte, antigüedades y objetos de colección" },
            new ClaveOperacion { Codigo = "04", Descripcion = "Régimen especial del oro de inversión" },
            new ClaveOperacion { Codigo = "05", Descripcion = "Régimen especial de las agencias de viajes" },
            new ClaveOperacion { Codigo = "06", Descripcion = "Régimen especial grupo de entidades en IVA (nivel avanzado)" },
            new ClaveOperacion { Codigo = "07", Descripcion = "Régimen especial del criterio de caja" },
            new ClaveOperacion { Codigo = "08", Descripcion = "Operaciones sujetas al IPSI / IGIC" },
            new ClaveOperacion { Codigo = "09", Descripcion = "Agencias de viaje que median en nombre y por cuenta ajena (D.A.4ª RD 1619/2012)" },
            new ClaveOperacion { Codigo = "10", Descripcion = "Cobros por cuenta de terceros de honorarios profesionales o de derechos de autor" },
            new ClaveOperacion { Codigo = "11", Descripcion = "Arrendamiento de local de negocio" },
            new ClaveOperacion { Codigo = "14", Descripcion = "IVA pendiente de devengo en certificaciones de obra a una Administración Pública" },
            new ClaveOperacion { Codigo = "15", Descripcion = "IVA pendiente de devengo en operaciones de tracto sucesivo" },
            new ClaveOperacion { Codigo = "17", Descripcion = "Régimen de ventanilla única (OSS e IOSS), Capítulo XI del Título IX" },
            new ClaveOperacion { Codigo = "18", Descripcion = "Recargo de equivalencia" },
            new ClaveOperacion { Codigo = "19", Descripcion = "Régimen especial de agricultura, ganadería y pesca (REAGYP)" },
            new ClaveOperacion { Codigo = "20", Descripcion = "Régimen simplificado" },
            new ClaveOperacion { Codigo = "21" },
        };

        // IGIC: «01»…«19» (Documento Diseño de registro de facturación v1.0, pestaña
        // 6)Listas).
        private static readonly ClaveOperacion[] _igic =
        {
            new ClaveOperacion { Codigo = "01", Descripcion = "Operación de régimen general" },
            new ClaveOperacion { Codigo = "02", Descripcion = "Exportación" },
            new ClaveOperacion { Codigo = "03", Descripcion = "Régimen especial de bienes usados, objetos de arte, antigüedades y objetos de colección" },
            new ClaveOperacion { Codigo = "04", Descripcion = "Régimen especial del oro de inversión" },
            new ClaveOperacion { Codigo = "05", Descripcion = "Régimen especial de las agencias de viajes" },
            new ClaveOperacion { Codigo = "06", Descripcion = "Régimen especial grupo de entidades en IGIC (nivel avanzado)" },
            new ClaveOperacion { Codigo = "07", Descripcion = "Régimen especial del criterio de caja" },
            new ClaveOperacion { Codigo = "08", Descripcion = "Operaciones sujetas al IPSI / IVA" },
            new ClaveOperacion { Codigo = "09", Descripcion = "Agencias de viaje que median en nombre y por cuenta ajena (D.A.4ª RD 1619/2012)" },
            new ClaveOperacion { Codigo = "10", Descripcion = "Cobros por cuenta de terceros de honorarios profesionales o de derechos de autor" },
            new ClaveOperacion { Codigo = "11", Descripcion = "Arrendamiento de local de negocio" },
            new ClaveOperacion { Codigo = "14", Descripcion = "IGIC pendiente de devengo en certificaciones de obra a una Administración Pública" },
            new ClaveOperacion { Codigo = "15", Descripcion = "IGIC pendiente de devengo en operaciones de tracto sucesivo" },
            new ClaveOperacion { Codigo = "17", Descripcion = "Régimen especial de comerciante minorista" },
            new ClaveOperacion { Codigo = "18", Descripcion = "Régimen especial del pequeño empresario o profesional" },
            new ClaveOperacion { Codigo = "19", Descripcion = "Operaciones interiores exentas por el artículo 25 de la Ley 19/1994" },
        };
    }
}
