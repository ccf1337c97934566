/*
 * Holds shared rules for writing to the database. They resolve a requested column to the spelling
 * the table really uses, build the error message for an unknown column, and copy a row from
 * indexed accessors into a dictionary keyed without regard to case. They also detect problems
 * marked as serious by a leading sign.
 */
using System;
using System.Collections.Generic;

namespace SolvaDor.Shared.Importacion.Proceso
{
    public static class ReglasDeEscritura
    {
        /// <summary>
        /// E.g. "  codcliente " with columns ["CodCliente"] returns "CodCliente". A null list, a
        /// blank name or no match throws InvalidOperationException.
        /// </summary>
        public static string NombreRealDeLaColumna(string tabla, string columna, IEnumerable<string>? columnasDeLaTabla)
        {
            string pedido = (columna ?? "").Trim();
            if (columnasDeLaTabla is not null && pedido.Length > 0)
                foreach (string real in columnasDeLaTabla)
                    if (real is not null && string.Equals(real, pedido, StringComparison.OrdinalIgnoreCase))
                        return real;
            throw new InvalidOperationException(ElAvisoDeLaColumnaQueNoExiste(tabla, columna));
        }

        public static string ElAvisoDeLaColumnaQueNoExiste(string tabla, string columna) =>
            $"La columna «{(columna ?? "").Trim()}» no existe en la tabla «{(tabla ?? "").Trim()}». " +
            "El importador no puede escribir en una columna que no está en la base de datos.";

        /// <summary>
        /// esNulo is checked before valor, so valor is not called for null fields. Names that
        /// differ only in case share a key, and the later index overwrites the earlier one.
        /// </summary>
        public static Dictionary<string, object?> CopiaDeLaFila(int campos, Func<int, string> nombre, Func<int, bool> esNulo, Func<int, object?> valor)
        {
            if (nombre is null) throw new ArgumentNullException(nameof(nombre));
            if (esNulo is null) throw new ArgumentNullException(nameof(esNulo));
            if (valor is null) throw new ArgumentNullException(nameof(valor));
            var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < campos; i++)
            {
                object? copia = esNulo(i) ? (object?)null : valor(i);
                fila[nombre(i)] = copia;
            }
            return fila;
        }
    }

    public static class ProblemaDeLaImportacion
    {
        public const string Grave = "⚠";

        public const string MarcaGrave = "⚠ ";

        /// <summary>
        /// Null counts as empty and is not serious. MarcaGrave begins with Grave, so text marked
        /// with either one matches.
        /// </summary>
        public static bool EsGrave(string problema) =>
            (problema ?? "").StartsWith(Grave, StringComparison.Ordinal);
    }
}
