using System.Globalization;

namespace SolvaDor.Modules.Documentos.Services
{
    /// <summary>Lo que se le cuenta al usuario en pantalla: qué regimen de IVA manda y con qué color.</summary>
    public sealed class ResumenCondicionFiscal
    {
        public ResumenCondicionFiscal(string texto, string color, string aviso, bool coincideConLaFicha)
        {
            Texto = texto;
            Color = color;
            Aviso = aviso;
            CoincideConLaFicha = coincideConLaFicha;
        }

        /// <summary>Una linea corta que resume el regimen, para la cinta de estado.</summary>
        public string Texto { get; }

        /// <summary>Color hex de esa misma cinta: verde cuando hay IVA, ambar cuando no lo hay, rojo si se contradicen.</summary>
        public string Color { get; }

        /// <summary>Texto largo para el panel de aviso de la pestana de condiciones.</summary>
        public string Aviso { get; }

        /// <summary>False cuando las casillas del documento y la ficha del cliente se contradicen.</summary>
        public bool CoincideConLaFicha { get; }
    }

    /// <summary>
    /// Resume el régimen de IVA que aplicará la factura según la ficha del cliente, y avisa
    /// cuando las casillas del documento no coinciden con ella: manda la ficha.
    /// </summary>
    public static class CondicionFiscalDocumento
    {
        public const string ColorConIva    = "#166534"; // verde: regimen general
        public const string ColorSinIva    = "#B45309"; // ambar: va sin IVA
        public const string ColorDiscrepa  = "#B91C1C"; // rojo: el documento y la ficha se contradicen

        /// <summary>
        /// Estado de la cinta de arriba y del aviso. No coincide con la ficha cuando las dos
        /// casillas del documento (comunitario y sujeto pasivo) no son las que dice la ficha del
        /// cliente, y entonces se pinta en rojo.
        /// </summary>
        public static ResumenCondicionFiscal Resolver(
            bool comunitarioFicha,
            bool extracomunitarioFicha,
            bool sujetoPasivoFicha,
            decimal porcentajeIrpf,
            bool comunitarioDocumento,
            bool sujetoPasivoDocumento,
            bool territorioSinIvaFicha = false)
        {
            // Primero comunitario, extracomunitario y territorio sin IVA; si no, si hay inversion
            // del sujeto pasivo. Lo que diga la ficha del cliente es lo que aplicará la factura.
            string lineaFiscal =
                comunitarioFicha ? "Intracomunitario: sin IVA" :
                extracomunitarioFicha ? "Exportación (extracomunitario): sin IVA" :
                territorioSinIvaFicha ? "Canarias, Ceuta o Melilla: sin IVA (art. 21)" :
                sujetoPasivoFicha ? "Inversión del sujeto pasivo: sin IVA" :
                "Régimen general: con IVA";

            if (porcentajeIrpf > 0)
                lineaFiscal += " · retención " + porcentajeIrpf.ToString("0.##", CultureInfo.CurrentCulture) + " %";

            // Any customer flag that removes VAT also changes the colour to amber; withholding on
            // its own does not.
            bool hayAviso = comunitarioFicha || extracomunitarioFicha || sujetoPasivoFicha || territorioSinIvaFicha;

            // Las casillas del documento calzan con la ficha del cliente: se explica lo que
            // aplicará la factura.
            if (comunitarioDocumento == comunitarioFicha && sujetoPasivoDocumento == sujetoPasivoFicha)
            {
                string detalle = territorioSinIvaFicha
                    ? "El cliente está en Canarias, Ceuta o Melilla, que son España pero están fuera "
                      + "del territorio del IVA: la entrega va exenta por el artículo 21, igual que una "
                      + "exportación. Ojo, no se le puede vender por el TPV: una operación exenta "
                      + "necesita factura completa."
                    : hayAviso
                        ? "Según la ficha del cliente, esta operación va sin IVA repercutido. "
                          + "Es lo que aplicará la factura."
                        : "Según la ficha del cliente, esta operación lleva IVA normal. "
                          + "Es lo que aplicará la factura.";

                if (porcentajeIrpf > 0) detalle += " Además se le resta la retención de la ficha.";

                // On a match the amber or green colour follows the customer record; on a mismatch
                // it is always red, whatever the record says.
                return new ResumenCondicionFiscal(lineaFiscal, hayAviso ? ColorSinIva : ColorConIva, detalle, true);
            }

            // No calza: el aviso explica las dos cosas, qué casillas hay y qué dice la ficha, y
            // cual manda.
            string casillasDocumento = DescribirCasillas(comunitarioDocumento, sujetoPasivoDocumento);
            string casillasFicha     = DescribirCasillas(comunitarioFicha, sujetoPasivoFicha);

            string discrepancia =
                $"Las casillas de este documento ({casillasDocumento}) no coinciden con la ficha del cliente "
              + $"({casillasFicha}). Manda la FICHA: es la que mira la facturación. Si lo correcto es lo del "
              + "documento, cámbialo en la ficha del cliente.";

            return new ResumenCondicionFiscal(lineaFiscal + "  ⚠ no coincide con las casillas", ColorDiscrepa, discrepancia, false);
        }

        private static string DescribirCasillas(bool comunitario, bool sujetoPasivo)
        {
            if (comunitario && sujetoPasivo) return "comunitario y sujeto pasivo";
            if (comunitario) return "comunitario";
            if (sujetoPasivo) return "sujeto pasivo";
            return "ninguna marcada";
        }
    }
}
