using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Data
{
    /// <summary>
    /// Anota qué campos escritos no se han guardado, para que quien vigila pueda
    /// recogerlos después y avisar.
    /// </summary>
    public static class CamposNoGuardados
    {
        /// <summary>
        /// La vigilancia es del hilo y no del proceso: cada hilo lleva su propia lista.
        /// </summary>
        [ThreadStatic]
        private static List<string>? _omitidos;

        /// <summary>
        /// Starts a fresh list for the current thread only and throws away any earlier one not yet
        /// collected on that thread.
        /// </summary>
        public static void EmpezarAVigilar()
        {
            _omitidos = new List<string>();
        }

        /// <summary>
        /// Does nothing when the thread is not being watched, so callers can note fields without
        /// checking first.
        /// </summary>
        public static void Anotar(string nombreDeCampo)
        {
            var lista = _omitidos;
            // Blank or whitespace-only names are never recorded.
            if (lista is null || string.IsNullOrWhiteSpace(nombreDeCampo))
            {
                return;
            }

            // El mismo campo puede anotarse dos veces, pero solo se guarda una.
            if (lista.Contains(nombreDeCampo, StringComparer.OrdinalIgnoreCase))
            {
                // The duplicate test ignores case, so "Nombre" and "NOMBRE" count as one; the
                // first spelling noted is the one kept.
                return;
            }

            lista.Add(nombreDeCampo);
        }

        /// <summary>
        /// Always ends the watch; without an earlier EmpezarAVigilar on this thread it returns an
        /// empty list, never null.
        /// </summary>
        public static IReadOnlyList<string> RecogerYDejarDeVigilar()
        {
            var lista = _omitidos;
            _omitidos = null;
            return lista ?? (IReadOnlyList<string>)Array.Empty<string>();
        }
    }
}
