using System;
using System.Globalization;

namespace SolvaDor.Shared.Crm
{
    /// <summary>
    /// The zoom only ever takes one of the values in Pasos.
    /// </summary>
    public static class ReglasZoomDelTablero
    {
        public static readonly double[] Pasos = { 0.80, 0.90, 1.00, 1.15, 1.30 };
        public const double DeEntrada = 1.0;
        public const double AnchoDeColumna = 240.0;

        /// <summary>
        /// NaN or infinity gives 1.0. On a tie the lower step wins because only a strictly smaller
        /// difference replaces it; 0.85 gives 0.80.
        /// </summary>
        public static double Acotar(double zoom)
        {
            if (double.IsNaN(zoom) || double.IsInfinity(zoom)) return DeEntrada;

            // El escalón más cercano al valor pedido. Un valor guardado de fuera de la cuadrícula
            // (un fichero retocado a mano, o de una versión anterior) cae en el escalón que más se le parece.
            double mejor = Pasos[0];
            double mejorDif = Math.Abs(zoom - mejor);
            foreach (double paso in Pasos)
            {
                double dif = Math.Abs(zoom - paso);
                if (dif < mejorDif) { mejorDif = dif; mejor = paso; }
            }
            return mejor;
        }

        /// <summary>El escalón siguiente hacia fuera; el último si ya no hay más.</summary>
        public static double MasGrande(double zoom) => Vecino(zoom, +1);

        /// <summary>El escalón siguiente hacia dentro; el primero si ya no hay más.</summary>
        public static double MasPequeno(double zoom) => Vecino(zoom, -1);

        private static double Vecino(double zoom, int haciaDonde)
        {
            double actual = Acotar(zoom);
            for (int i = 0; i < Pasos.Length; i++)
            {
                // The 0.0001 tolerance matches a step despite floating-point error.
                if (Math.Abs(Pasos[i] - actual) > 0.0001) continue;
                int otro = i + haciaDonde;
                return (otro < 0 || otro >= Pasos.Length) ? actual : Pasos[otro];
            }
            return DeEntrada;
        }

        public static bool SePuedeAgrandar(double zoom) => Acotar(zoom) < Pasos[Pasos.Length - 1] - 0.0001;
        public static bool SePuedeEncoger(double zoom) => Acotar(zoom) > Pasos[0] + 0.0001;

        /// <summary>
        /// Una medida multiplicada por el zoom y redondeada ya, no el zoom crudo.
        /// Es lo que hay que usar en los sitios donde el resultado y sus derivados
        /// tienen que cuadrar al píxel: redondear el producto aquí hace que el ancho de
        /// una columna y el que se deduce para repartir el espacio salgan iguales; si se
        /// redondea cada uno por su cuenta, no.
        /// </summary>
        public static double Tamano(double baseEnPixeles, double zoom)
        {
            if (baseEnPixeles <= 0.0) return 0.0;
            double acotado = Acotar(zoom);
            // For example, 240 at 1.15 gives 276; the result is never less than 8 px.
            double resultado = Math.Round(baseEnPixeles * acotado, MidpointRounding.AwayFromZero);
            return resultado < 8.0 ? 8.0 : resultado;
        }

        /// <summary>Ancho de una columna del tablero a este zoom, ya redondeado.</summary>
        public static double Ancho(double zoom) => Tamano(AnchoDeColumna, zoom);

        /// <summary>
        /// Cuántas columnas a ancho fijo y separadas así caben en el ancho disponible.
        /// </summary>
        public static int CuantasCaben(double anchoDisponible, double zoom, double separacion)
        {
            double ancho = Ancho(zoom);
            if (ancho <= 0.0 || anchoDisponible <= 0.0) return 0;
            int cuantas = 0;
            double usado = 0.0;
            do
            {
                double con = usado + (cuantas == 0 ? ancho : separacion + ancho);
                if (con > anchoDisponible) break;
                usado = con;
                cuantas++;
            } while (cuantas <= 1000);
            return cuantas;
        }

        /// <summary>El tamaño como porcentaje entero, en el texto que se enseña.</summary>
        public static string ComoSeDice(double zoom)
        {
            double porciento = Math.Round(Acotar(zoom) * 100.0, MidpointRounding.AwayFromZero);
            return porciento.ToString("0", CultureInfo.CurrentCulture) + " %";
        }
    }
}
