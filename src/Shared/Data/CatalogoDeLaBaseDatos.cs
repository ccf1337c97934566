using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace SolvaDor.Shared.Data
{
    /// <summary>
    /// Lo que sale de la propia base de datos y no cambia mientras el programa está en marcha.
    /// </summary>
    /// <remarks>
    /// <para>
    /// La clave no se hace con el nombre de la tabla a solas: lleva también la base de datos,
    /// lo que se pide y el tipo del resultado, para que dos empresas con la misma tabla no
    /// compartan filas.
    /// </para>
    /// <para>
    /// El resultado se guarda tal cual lo trajo el lector. Si vuelve vacío no se recuerda y se
    /// vuelve a leer la próxima vez; si vuelve null es un error del lector.
    /// </para>
    /// </remarks>
    public static class CatalogoDeLaBaseDatos
    {
        /// <summary>
        /// Las claves y los valores se leen y se escriben a la vez.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object?> _recordado =
            new ConcurrentDictionary<string, object?>(StringComparer.Ordinal);

        // Cuánto ha preguntado y cuánto le ha servido. Están para probar.
        private static long _preguntas;
        /// <summary>
        /// Difference between _preguntas and this counter is the number of calls answered from the
        /// cache.
        /// </summary>
        private static long _lecturasDeLaBaseDatos;

        /// <summary>Lo que ya se trajo de la base de datos en este mismo proceso.</summary>
        public static T? Recordar<T>(string? baseDatos, string tabla, string que, Func<T> leerDeLaBaseDatos)
            where T : class
        {
            if (leerDeLaBaseDatos is null)
            {
                throw new ArgumentNullException(nameof(leerDeLaBaseDatos));
            }

            var clave = Clave(baseDatos, tabla) + Trozo(que) + "\0" + typeof(T).FullName;
            Interlocked.Increment(ref _preguntas);

            // The type check also covers a key whose stored value is not a T; then the reader runs
            // again and overwrites it.
            if (_recordado.TryGetValue(clave, out var guardado) && guardado is T recordado)
            {
                return recordado;
            }

            // Two threads asking for the same key at once can both read from the database; the
            // last one stored wins.
            Interlocked.Increment(ref _lecturasDeLaBaseDatos);
            // Null is rejected here so that an empty result and a broken reader stay
            // distinguishable.
            var traido = leerDeLaBaseDatos() ?? throw new InvalidOperationException(
                "El lector del catálogo de '" + que + "' ha devuelto null. Tiene que devolver " +
                "una lista o un diccionario, vacío si no hay nada.");

            // El que no trajo nada no se recuerda: la próxima vez se vuelve a leer.
            if (!EstaVacio(traido))
            {
                // Non-empty results are stored by reference, so a caller that changes the returned
                // collection changes what later callers get.
                _recordado[clave] = traido;
            }

            return traido;
        }

        /// <summary>La tabla, toda ella, para cuando algo cambie y lea distinto.</summary>
        public static void Olvidar(string? baseDatos, string tabla)
        {
            var prefijo = Clave(baseDatos, tabla);
            foreach (var clave in _recordado.Keys.Where(k => k.StartsWith(prefijo, StringComparison.Ordinal)).ToList())
            {
                _recordado.TryRemove(clave, out _);
            }
        }

        /// <summary>Toda la base de datos.</summary>
        public static void OlvidarLaBaseDatos(string? baseDatos)
        {
            var prefijo = (baseDatos ?? "").Trim() + '\u0001';
            foreach (var clave in _recordado.Keys.Where(k => k.StartsWith(prefijo, StringComparison.Ordinal)).ToList())
            {
                _recordado.TryRemove(clave, out _);
            }
        }

        /// <summary>Todas las bases de datos.</summary>
        public static void OlvidarTodo()
        {
            _recordado.Clear();
        }

        /// <summary>Para saber cuánto ha preguntado y cuánto le ha servido. Solo se usa al probar.</summary>
        public static (long Preguntas, long LecturasDeLaBaseDatos) Contadores
        {
            get { return (Interlocked.Read(ref _preguntas), Interlocked.Read(ref _lecturasDeLaBaseDatos)); }
        }

        /// <summary>Para empezar una prueba sin que pese lo que dejó la anterior, ni en lo guardado ni en la cuenta.</summary>
        public static void ReiniciarParaPruebas()
        {
            _recordado.Clear();
            Interlocked.Exchange(ref _preguntas, 0L);
            Interlocked.Exchange(ref _lecturasDeLaBaseDatos, 0L);
        }
        /// <summary>
        /// The base name is trimmed but keeps its case, unlike table and what, so "emp" and "EMP"
        /// are different databases.
        /// </summary>
        private static string Clave(string? baseDatos, string tabla)
        {
            return (baseDatos ?? "").Trim() + '\u0001' + Trozo(tabla);
        }

        private static string Trozo(string valor)
        {
            return (valor ?? "").Trim().ToUpperInvariant() + '\u0001';
        }

        /// <summary>
        /// A plain IEnumerable is checked by starting one enumeration, which for a lazy sequence
        /// runs its first step.
        /// </summary>
        private static bool EstaVacio(object? valor)
        {
            if (valor is ICollection coleccion)
            {
                return coleccion.Count == 0;
            }
            if (valor is IEnumerable otra)
            {
                return !otra.GetEnumerator().MoveNext();
            }
            return false;
        }
    }
}
