using System;
using System.Collections.Generic;
using System.Globalization;

namespace SolvaDor.Shared.Data
{
    /// <summary>
    /// Construye la comparación contra una lista de valores según el tipo **real** de la
    /// columna: si la columna es de texto compara el texto, y si es numérica convierte los
    /// valores a número y compara contra la columna tal cual.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Solo se compara por número cuando todos los valores son enteros exactos; si alguno no
    /// lo es, o no se sabe el tipo de la columna, se compara como texto con la expresión
    /// tolerante.
    /// </para>
    /// <para>
    /// Comparar como texto da la respuesta correcta, pero no aprovecha el índice de la
    /// columna.
    /// </para>
    /// </remarks>
    public static class ComparacionPorTipoDeColumna
    {
        /// <summary>La comparación y los valores ya en el orden en que los pide.</summary>
        public sealed record Resultado(string Sql, List<object?> Parametros, bool UsaIndice);

        /// <summary>
        /// Construye «&lt;columna&gt; = &lt;marcador&gt;» para un valor o «&lt;columna&gt; IN
        /// (&lt;marcador&gt;, ...)» para varios, con los valores en el tipo que pide la
        /// columna.
        /// </summary>
        public static Resultado Construir(
            string columnaEntreComillas,
            string expresionTolerante,
            bool? columnaEsNumerica,
            IReadOnlyList<string> valores,
            IReadOnlyList<string> placeholders)
        {
            // The quoted column is required even when the text form ends up being used, because it
            // is not known before the values are checked.
            if (string.IsNullOrWhiteSpace(columnaEntreComillas))
            {
                throw new ArgumentException("Falta la columna.", nameof(columnaEntreComillas));
            }

            if (string.IsNullOrWhiteSpace(expresionTolerante))
            {
                throw new ArgumentException("Falta la expresión tolerante.", nameof(expresionTolerante));
            }

            if (valores is null)
            {
                throw new ArgumentNullException(nameof(valores));
            }

            if (placeholders is null)
            {
                throw new ArgumentNullException(nameof(placeholders));
            }

            if (valores.Count == 0)
            {
                throw new ArgumentException("No se puede comparar contra una lista vacía de valores.", nameof(valores));
            }

            if (valores.Count != placeholders.Count)
            {
                throw new ArgumentException(
                    $"Hacen falta tantos marcadores como valores: {valores.Count} valores y {placeholders.Count} marcadores.",
                    nameof(placeholders));
            }

            // Si la columna es numérica convertimos cada valor a número y ganamos el
            // uso del índice; si alguno no es un entero exacto —o el tipo no se pudo
            // averiguar— nos quedamos con el texto.
            var parametros = new List<object?>(valores.Count);
            // Null (type unknown) is treated like text here, the opposite of ConstruirDesdeNumero.
            var usarNumero = columnaEsNumerica == true;

            if (usarNumero)
            {
                foreach (var valor in valores)
                {
                    if (!EsEnteroExacto(valor, out var entero))
                    {
                        // One value that is not an exact integer turns the whole list to text;
                        // numbers already added are discarded below.
                        usarNumero = false;
                        break;
                    }

                    parametros.Add(entero);
                }
            }

            string columna;
            if (usarNumero)
            {
                columna = columnaEntreComillas;
            }
            else
            {
                columna = expresionTolerante;
            }

            // One placeholder gives "= p", several give "IN (p1, p2)"; placeholders are used in
            // order, matching Parametros by position.
            var marcadores = placeholders.Count == 1
                ? " = " + placeholders[0]
                : " IN (" + string.Join(", ", placeholders) + ")";

            if (usarNumero)
            {
                return new Resultado(columna + marcadores, parametros, UsaIndice: true);
            }

            // Parameters are the original strings untrimmed, not the trimmed text that
            // EsEnteroExacto tested.
            var comoTexto = new List<object?>(valores.Count);
            foreach (var valor in valores)
            {
                comoTexto.Add(valor);
            }

            return new Resultado(columna + marcadores, comoTexto, UsaIndice: false);
        }

        /// <summary>
        /// Igual que <see cref="Construir"/>, pero con los valores ya como números. Solo se
        /// comparan como texto cuando se sabe que la columna no es numérica.
        /// </summary>
        public static Resultado ConstruirDesdeNumero(
            string columnaEntreComillas,
            string expresionTolerante,
            bool? columnaEsNumerica,
            IReadOnlyList<long> numeros,
            IReadOnlyList<string> placeholders)
        {
            if (string.IsNullOrWhiteSpace(columnaEntreComillas))
            {
                throw new ArgumentException("Falta la columna.", nameof(columnaEntreComillas));
            }

            if (string.IsNullOrWhiteSpace(expresionTolerante))
            {
                throw new ArgumentException("Falta la expresión tolerante.", nameof(expresionTolerante));
            }

            if (numeros is null)
            {
                throw new ArgumentNullException(nameof(numeros));
            }

            if (placeholders is null)
            {
                throw new ArgumentNullException(nameof(placeholders));
            }

            if (numeros.Count == 0)
            {
                throw new ArgumentException("No se puede comparar contra una lista vacía de números.", nameof(numeros));
            }

            if (numeros.Count != placeholders.Count)
            {
                throw new ArgumentException(
                    $"Hacen falta tantos marcadores como números: {numeros.Count} números y {placeholders.Count} marcadores.",
                    nameof(placeholders));
            }

            // Si la columna no es numérica no se puede comparar un número contra ella: se
            // compara el valor en texto, con expresión tolerante.
            var usarNumero = columnaEsNumerica != false;

            var parametros = new List<object?>(numeros.Count);
            foreach (var numero in numeros)
            {
                // Invariant culture keeps negatives as "-5" with no group separators whatever the
                // user's locale.
                parametros.Add(usarNumero ? numero : numero.ToString(CultureInfo.InvariantCulture));
            }

            var columna = usarNumero ? columnaEntreComillas : expresionTolerante;
            var marcadores = placeholders.Count == 1
                ? " = " + placeholders[0]
                : " IN (" + string.Join(", ", placeholders) + ")";

            return new Resultado(columna + marcadores, parametros, UsaIndice: usarNumero);
        }

        /// <summary>
        /// Convierte a número solo los valores que son enteros exactos: son los que se
        /// pueden comparar contra una columna numérica sin cambiar el resultado.
        /// </summary>
        public static bool EsEnteroExacto(string? valor, out long entero)
        {
            entero = 0;
            var texto = (valor ?? string.Empty).Trim();

            if (texto.Length == 0)
            {
                return false;
            }

            // Only a leading sign is allowed: no spaces inside, no thousands separators, no
            // decimals; values beyond long's range fail.
            if (!long.TryParse(texto, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out entero))
            {
                return false;
            }

            // Si al volver a escribirlo no sale exactamente igual (por los ceros a la
            // izquierda, el signo, etc.) no lo tratamos como número.
            if (!string.Equals(entero.ToString(CultureInfo.InvariantCulture), texto, StringComparison.Ordinal))
            {
                entero = 0;
                return false;
            }

            return true;
        }
    }
}
