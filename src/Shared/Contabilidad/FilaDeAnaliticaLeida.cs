/*
 * Holds one read row as init-only values and builds its ClaveDeUnApunte from FechaAsiento,
 * Asiento, Seccion and Apunte each time Clave is read.
 */
using System;

namespace SolvaDor.Shared.Contabilidad
{
    public sealed class FilaDeAnaliticaLeida
    {
        public int NumeroDeFila { get; init; }
        public DateTime? FechaAsiento { get; init; }
        public int Asiento { get; init; }
        public int Seccion { get; init; }
        public int Apunte { get; init; }
        public decimal Porcentaje { get; init; }
        public decimal Importe { get; init; }
        public QuePasaConElApunte Que { get; init; }

        public ClaveDeUnApunte Clave
        {
            get
            {
                // A missing FechaAsiento becomes DateTime.MinValue, so undated rows with equal
                // Asiento, Seccion and Apunte pass identical arguments to ClaveDeUnApunte.De.
                return ClaveDeUnApunte.De(FechaAsiento ?? DateTime.MinValue, Asiento, Seccion, Apunte);
            }
        }

        /// <summary>
        /// These strings default to empty rather than null when an initializer leaves them out.
        /// </summary>
        public string CodCentro { get; init; } = "";
        public string CodCuenta { get; init; } = "";
        public string PorQueNo { get; init; } = "";
    }
}
