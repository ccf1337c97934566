/*
 * Data holder describing a file attached to a document, with its file name, path, size in bytes
 * and the user who attached it.
 */
using System;

namespace SolvaDor.Modules.Documentos.Models
{
    public class DocumentoAdjunto
    {
        public int CodAdjunto { get; set; }
        public string TipoDocumento { get; set; } = "";
        public int Numero { get; set; }
        public string Seccion { get; set; } = "";
        public string CodTercero { get; set; } = "";
        public string NombreFichero { get; set; } = "";
        public string RutaFichero { get; set; } = "";
        public long TamanoBytes { get; set; }
        /// <summary>
        /// Defaults to the local time at construction, so a new attachment is stamped even if this
        /// is never set.
        /// </summary>
        public DateTime FechaAdjunto { get; set; } = DateTime.Now;
        public string Usuario { get; set; } = "";
    }
}
