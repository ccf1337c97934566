using System;

namespace SolvaDor.Modules.Documentos.Models
{
    /// <summary>
    /// Se lanza al intentar escribir en un documento bloqueado.
    /// </summary>
    public sealed class DocumentoBloqueadoException : InvalidOperationException
    {
        /// <summary>
        /// Hereda de InvalidOperationException, así que los catch de esa excepción también la
        /// capturan.
        /// </summary>
        public DocumentoBloqueadoException(string mensaje) : base(mensaje)
        {
        }
    }
}
