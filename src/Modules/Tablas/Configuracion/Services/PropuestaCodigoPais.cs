using System;

namespace SolvaDor.Modules.Tablas.Configuracion.Services
{
    /// <summary>Un país con el código que se le propondría y las marcas de que algo no cuadra, todavía sin aplicarse.</summary>
    public sealed class PropuestaCodigoPais
    {
        public OrigenCodigoPais Origen { get; init; }
        public string CodigoActual { get; init; } = "";

        /// <summary>La propuesta se repite con otro país.</summary>
        public bool Duplicado { get; set; }

        /// <summary>
        /// Ese código lo tiene ya otro país del catálogo; si se aplicara, dos registros compartirían
        /// código, así que esta propuesta se queda como está.
        /// </summary>
        public bool Choca { get; set; }

        public string CodHacienda { get; init; } = "";

        public string CodigoPropuesto { get; init; } = "";
        public string Nombre { get; init; } = "";

        /// <summary>
        /// Choca and an unchanged code do not count against this; they only block SeAplica.
        /// </summary>
        public bool Correcto
        {
            get { return Origen != OrigenCodigoPais.SinResolver && !Duplicado && CodigoPropuesto.Length > 0; }
        }

        /// <summary>True si la propuesta se aplica tal cual: ni repetida, ni de país sin resolver, ni chocando con otro que ya lo tiene.</summary>
        public bool SeAplica
        {
            // Codes are compared without regard to case, so "es" versus "ES" is treated as already
            // applied.
            get { return Correcto && !Choca && !string.Equals(CodigoActual, CodigoPropuesto, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>Por qué se queda como está, para contárselo a quien la mira. Cadena vacía si
        /// no hay motivo para que se quede.</summary>
        public string MotivoSeQueda
        {
            get
            {
                // Checked first so an already applied code reports that, even if it is also marked
                // duplicated or clashing.
                if (string.Equals(CodigoActual, CodigoPropuesto, StringComparison.OrdinalIgnoreCase) && CodigoPropuesto.Length > 0)
                    return "ya lo tiene puesto";
                if (Origen == OrigenCodigoPais.SinResolver)
                    return "sin resolver: se queda como está";
                if (Duplicado)
                    return "REPETIDO con otro país: se queda como está";
                if (Choca)
                    return "ese código ya lo tiene otro país: se queda como está";
                // Empty also when the proposed code is empty but the origin is resolved and there
                // is no duplicate or clash.
                return "";
            }
        }
    }
}
