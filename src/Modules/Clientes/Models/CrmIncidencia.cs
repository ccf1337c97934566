/*
 * Carries one CRM incident or activity for a customer, plus a snapshot of six of its fields in the
 * Original properties. Calling MarcarOriginal after loading lets later edits be compared against
 * the values held at that moment, and Clone gives an editable copy that keeps that snapshot.
 */
using System;

namespace SolvaDor.Modules.Clientes.Models
{
    public class CrmIncidencia
    {
        public string CodCliente { get; set; } = string.Empty;
        public DateTime? Fecha { get; set; }

        public string Tipo { get; set; } = string.Empty;
        public string TipoDescripcion { get; set; } = string.Empty;

        public string Crea { get; set; } = string.Empty;
        public int IdOportunidad { get; set; }
        public int IdActividad { get; set; }

        public string Hora { get; set; } = string.Empty;
        public string Duracion { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
        public string EstadoDescripcion { get; set; } = string.Empty;

        public string Asunto { get; set; } = string.Empty;
        public string Contacto { get; set; } = string.Empty;
        public string Tel { get; set; } = string.Empty;
        public string Realiza { get; set; } = string.Empty;
        public string Pass { get; set; } = string.Empty;
        public string Observaciones { get; set; } = string.Empty;

        public DateTime? FechaVencimiento { get; set; }
        public bool Completada { get; set; }
        public DateTime? FechaCompletada { get; set; }
        public int Prioridad { get; set; }

        /// <summary>
        /// Filled only by MarcarOriginal; they stay empty or null until it is called.
        /// </summary>
        public string OriginalCodCliente { get; set; } = string.Empty;
        public string OriginalTipo { get; set; } = string.Empty;
        public string OriginalCrea { get; set; } = string.Empty;
        public string OriginalHora { get; set; } = string.Empty;
        public string OriginalAsunto { get; set; } = string.Empty;
        public DateTime? OriginalFecha { get; set; }

        /// <summary>
        /// MemberwiseClone copies every field shallowly; since all fields are strings, value types
        /// or nullable dates, changing the copy's properties leaves the source untouched.
        /// </summary>
        public CrmIncidencia Clone()
        {
            return (CrmIncidencia)MemberwiseClone();
        }

        /// <summary>
        /// Captures client code, type, creator, date, time and subject only; fields such as Estado
        /// or Observaciones are not snapshotted, so changes to them cannot be detected through the
        /// Original values.
        /// </summary>
        public void MarcarOriginal()
        {
            OriginalCodCliente = CodCliente;
            OriginalTipo = Tipo;
            OriginalCrea = Crea;
            OriginalFecha = Fecha;
            OriginalHora = Hora;
            OriginalAsunto = Asunto;
        }
    }
}
