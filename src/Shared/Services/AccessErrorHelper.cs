/*
 * Turns a failed Access (OleDb) operation into a readable Spanish report and helps build UPDATE
 * SET clauses. CrearExcepcionAmigable delegates to CrearMensajeAmigable, which takes the OleDb
 * message from the exception or its direct inner exception, maps it to a probable cause by
 * keyword, and appends table, context, field/value pairs, SQL and the raw message.
 * AddSetIfExistsSinDuplicar appends to three caller-owned lists in step, so each "?" placeholder
 * lines up with its value by position.
 */
using System.Data.OleDb;
using System.Text;

namespace SolvaDor.Shared.Services
{
    public static class AccessErrorHelper
    {
        /// <summary>
        /// The original exception is kept as InnerException, so its type and stack trace still
        /// reach whoever logs the wrapper.
        /// </summary>
        public static InvalidOperationException CrearExcepcionAmigable(
            Exception ex,
            string operacion,
            string tabla,
            string? sql = null,
            IReadOnlyList<string>? campos = null,
            IReadOnlyList<object?>? valores = null,
            string? contexto = null)
        {
            string mensajeAmigable = CrearMensajeAmigable(ex, operacion, tabla, sql, campos, valores, contexto);
            return new InvalidOperationException(mensajeAmigable, ex);
        }

        public static string CrearMensajeAmigable(
            Exception ex,
            string operacion,
            string tabla,
            string? sql = null,
            IReadOnlyList<string>? campos = null,
            IReadOnlyList<object?>? valores = null,
            string? contexto = null)
        {
            string mensajeOriginal = ObtenerMensajeBase(ex);
            var sb = new StringBuilder();

            sb.AppendLine($"No se ha podido completar la operación: {operacion}.");
            sb.AppendLine();
            sb.AppendLine($"Tabla: {tabla}");

            if (!string.IsNullOrWhiteSpace(contexto))
                sb.AppendLine($"Contexto: {contexto}");

            sb.AppendLine();
            sb.AppendLine("Motivo probable:");
            sb.AppendLine(TraducirMotivo(mensajeOriginal));

            if (campos != null && valores != null)
            {
                sb.AppendLine();
                sb.AppendLine("Valores que se intentaban guardar:");
                // Pairs only up to the shorter list: 3 fields with 2 values prints two lines,
                // numbered 01 and 02.
                int total = Math.Min(campos.Count, valores.Count);
                for (int i = 0; i < total; i++)
                {
                    sb.AppendLine($"{i + 1:00}. [{campos[i]}] = {ValorParaMostrar(valores[i])}");
                }
            }

            if (!string.IsNullOrWhiteSpace(sql))
            {
                sb.AppendLine();
                sb.AppendLine("SQL generado:");
                sb.AppendLine(sql);
            }

            sb.AppendLine();
            sb.AppendLine("Mensaje técnico:");
            sb.AppendLine(mensajeOriginal);

            return sb.ToString();
        }

        public static void AddSetIfExistsSinDuplicar(
            HashSet<string> camposTabla,
            HashSet<string> camposYaAnadidos,
            List<string> sets,
            List<string> camposUpdate,
            List<object> valores,
            string campoSolicitado,
            object? valor)
        {
            // Matches ignoring case and keeps the table's own spelling, so a request for "codiva"
            // writes whichever spelling camposTabla holds. A field the table lacks is skipped
            // silently.
            var campoReal = camposTabla.FirstOrDefault(
                c => c.Equals(campoSolicitado, StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrWhiteSpace(campoReal))
                return;

            // A second request that resolves to the same real column is dropped, which prevents
            // the duplicate-field error TraducirMotivo describes.
            if (!camposYaAnadidos.Add(campoReal))
                return;

            // All three lists grow together. OleDb parameters are positional, so the value order
            // must match the SET order.
            sets.Add($"[{campoReal}] = ?");
            camposUpdate.Add(campoReal);
            valores.Add(valor!);
        }

        private static string ObtenerMensajeBase(Exception ex)
        {
            // Looks only one level down. An OleDbException nested deeper falls back to the outer
            // message.
            if (ex is OleDbException oleEx)
                return oleEx.Message;

            if (ex.InnerException is OleDbException inner)
                return inner.Message;

            return ex.Message;
        }

        private static string TraducirMotivo(string mensaje)
        {
            // Spanish and English keywords are checked in order, and the first match wins:
            // "Overflow" lowercases to "overflow" and hits the second rule.
            string m = mensaje.ToLowerInvariant();

            if (m.Contains("duplicado") || m.Contains("duplicate"))
                return "Se está intentando guardar un campo duplicado o una clave que ya existe. Revisa si aparece dos veces el mismo campo en el UPDATE, por ejemplo CodIVA/CodIva.";

            if (m.Contains("desbordamiento") || m.Contains("overflow"))
                return "Se está intentando guardar un número demasiado grande para el tipo de dato del campo Access.";

            if (m.Contains("demasiado pequeño") || m.Contains("field is too small"))
                return "Un texto es más largo que el tamaño permitido por el campo Access.";

            if (m.Contains("tipos de datos") || m.Contains("data type mismatch"))
                return "El valor enviado no coincide con el tipo de dato del campo: texto en número, fecha inválida, etc.";

            if (m.Contains("no es un nombre de archivo válido"))
                return "La ruta de la base de datos Access no es válida o no existe.";

            return "Access ha devuelto un error no clasificado. Revisa el mensaje técnico, la SQL y los valores enviados.";
        }

        private static string ValorParaMostrar(object? value)
        {
            // Null and DBNull both show as <NULL>, so they are distinguishable from an empty
            // string, which shows as ''.
            if (value == null || value == DBNull.Value)
                return "<NULL>";

            string texto = value.ToString() ?? "";
            // A 200-character value prints as its first 180 characters plus "...".
            if (texto.Length > 180)
                texto = texto[..180] + "...";

            return $"'{texto}'";
        }
    }
}
