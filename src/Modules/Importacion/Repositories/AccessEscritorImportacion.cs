using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Importacion.Proceso;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Importacion.Repositories;

// <summary>
// <para>
// El único sitio del importador que escribe en la base de la empresa. Todo el trabajo de una
// importación se hace dentro de una sola transacción: o entra entero o no entra nada.
// </para>
// <para>
// Los nombres de las tablas y de las columnas se resuelven contra los que la base tiene de verdad,
// sin distinguir mayúsculas, antes de escribirlos en la consulta.
// </para>
// </summary>
public sealed class AccessEscritorImportacion : IEscritorImportacion
{
    /// <summary>
    /// Table and column names cannot travel as parameters, so every identifier written into SQL
    /// goes through this quoting, after being matched to the name the database really uses.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    private readonly Func<DbConnection> _crearConexion;
    private readonly bool _ensayo;

    /// <param name="crearConexion">La conexión (sin abrir) a la base en la que se escribe; sin ella, la de la empresa abierta.</param>
    /// <param name="ensayo">Un ensayo lo hace todo y al final lo deshace: no queda nada escrito.</param>
    public AccessEscritorImportacion(Func<DbConnection>? crearConexion = null, bool ensayo = false)
    {
        _crearConexion = crearConexion ?? AppSession.CrearConexionEmpresa;
        _ensayo = ensayo;
    }

    public void EnTransaccion(Action<IOperacionesImportacion> trabajo)
    {
        if (trabajo == null) throw new ArgumentNullException(nameof(trabajo));

        using var cn = _crearConexion();
        cn.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            trabajo(new Operaciones(cn, tx));
            // Commit is reached only if the whole delegate returned. Any exception thrown by an
            // insert, update, delete or audit entry leaves the import with nothing written.
            if (_ensayo) tx.Rollback(); else tx.Commit();
        }
        catch
        {
            // A failed rollback is swallowed so that the rethrow below carries the exception that
            // broke the import, not the one from a connection that is already gone.
            try { tx.Rollback(); } catch (Exception) { /* la conexión se ha roto; el error real es el primero */ }
            throw;
        }
    }

    private sealed class Operaciones : IOperacionesImportacion
    {
        private readonly DbConnection _cn;
        private readonly DbTransaction _tx;
        /// <summary>
        /// Keyed by the real table name, without regard to case, so "Clientes" and "CLIENTES" share
        /// one column lookup per transaction.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, int>> _columnas = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _tablas = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled on first use and then reused for the life of this transaction. A table created
        /// inside the same transaction would not show up here.
        /// </summary>
        private List<string>? _nombresDeTablas;

        internal Operaciones(DbConnection cn, DbTransaction tx)
        {
            _cn = cn;
            _tx = tx;
        }

        // <summary>
        // El nombre con el que la tabla existe en la base, buscado sin distinguir mayúsculas. Si no
        // aparece se usa el pedido tal cual. La respuesta se guarda para no volver a preguntar.
        // </summary>
        private string Tabla(string tabla)
        {
            if (_tablas.TryGetValue(tabla, out var n)) return n;

            _nombresDeTablas ??= DbEngineHelper.ObtenerNombresTablas(_cn);
            // If no table matches, the requested name is used as given, and the database reports
            // the missing table when the statement runs.
            string real = _nombresDeTablas.FirstOrDefault(t => string.Equals(t, tabla, StringComparison.OrdinalIgnoreCase)) ?? tabla;

            _tablas[tabla] = real;
            return real;
        }

        // <summary>
        // Lo que trae el fichero llega como texto ya normalizado (números con punto, Sí/No como 1/0,
        // fechas yyyy-MM-dd); PostgreSQL no pasa un parámetro de texto a una columna numérica, lógica
        // o de fecha, así que se le da el tipo de la columna.
        // </summary>
        private object? ValorDeLaColumna(string tabla, string columna, object? valor)
        {
            string real = Tabla(tabla);
            if (!_tipos.TryGetValue(real, out var tipos))
                _tipos[real] = tipos = DbEngineHelper.ObtenerColumnasConTipo(_cn, real);
            if (valor is not string texto || !tipos.TryGetValue(columna, out var info)) return valor;
            if (info.EsNumerico && decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out var numero)) return numero;
            if (info.EsBooleano && texto is "1" or "0") return texto == "1";
            if (info.EsFechaHora && DateTime.TryParseExact(texto, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)) return fecha;
            return valor;
        }

        private readonly Dictionary<string, Dictionary<string, DbEngineHelper.ColumnaInfo>> _tipos = new(StringComparer.OrdinalIgnoreCase);

        private Dictionary<string, int> Columnas(string tabla)
        {
            string real = Tabla(tabla);
            if (_columnas.TryGetValue(real, out var columnas)) return columnas;

            columnas = DbEngineHelper.ObtenerColumnasTabla(_cn, real);
            _columnas[real] = columnas;
            return columnas;
        }

        /// <summary>
        /// The column is matched against the columns the table really has, so a column name from
        /// the file never reaches the SQL without being resolved.
        /// </summary>
        private string Columna(string tabla, string columna)
            => ReglasDeEscritura.NombreRealDeLaColumna(Tabla(tabla), columna, Columnas(tabla).Keys);

        // Un texto de más de 255 caracteres va como parámetro de texto largo.
        private static bool EsTextoLargo(object? valor) => valor is string s && s.Length > 255;

        /// <summary>
        /// Parameter indices start at 1 and must follow the same order as the placeholders built
        /// for the statement.
        /// </summary>
        private static void Parametro(DbCommand command, int indice, object? valor)
        {
            string nombre = DbEngineHelper.NombreParametro(indice);
            // Strings over 255 characters are added as long text. At 255 or fewer they go as
            // ordinary parameters, and null goes as DBNull.
            if (EsTextoLargo(valor)) DbEngineHelper.AgregarParametroTextoLargo(command, nombre, (string)valor!);
            else DbEngineHelper.AgregarParametro(command, nombre, valor ?? DBNull.Value);
        }

        // ------------ escritura ------------
        // Todo parametrizado: aquí se escribe lo que traía el fichero importado, y armar el INSERT con
        // cadenas dejaría que una comilla en una descripción rompiese la consulta. La tabla y la
        // columna no pueden ir como parámetro, así que esas dos se resuelven contra los nombres reales
        // de la base y se entrecomillan.
        public void Insertar(string tabla, IReadOnlyDictionary<string, object?> valores)
        {
            // An INSERT with no columns is rejected here, before any SQL is built for the table.
            if (valores == null || valores.Count == 0)
                throw new InvalidOperationException($"Se ha pedido insertar una fila sin ningún valor en «{tabla}».");

            var columnas = new List<string>();
            var parametros = new List<string>();
            var valoresSueltos = new List<KeyValuePair<string, object?>>();
            int i = 1;
            foreach (var kv in valores)
            {
                columnas.Add(C(Columna(tabla, kv.Key)));
                parametros.Add(DbEngineHelper.Placeholder(i++));
                valoresSueltos.Add(new(kv.Key, ValorDeLaColumna(tabla, kv.Key, kv.Value)));
            }

            using var command = _cn.CreateCommand();
            command.Transaction = _tx;
            command.CommandText = $"INSERT INTO {C(Tabla(tabla))} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", parametros)})";
            // The counter restarts at 1 so that the parameters line up one to one with the
            // placeholders numbered in the loop above.
            i = 1;
            foreach (var kv in valoresSueltos) Parametro(command, i++, kv.Value);
            command.ExecuteNonQuery();
        }

        public void Actualizar(string tabla, IReadOnlyDictionary<string, object?> claves, IReadOnlyDictionary<string, object?> valores)
        {
            if (claves == null || claves.Count == 0)
                throw new InvalidOperationException($"Se ha pedido actualizar «{tabla}» sin clave. Un UPDATE sin WHERE toca toda la tabla.");
            // With a key but nothing to set, no statement runs and no row count is checked, so a
            // key that matches no row goes unnoticed here.
            if (valores == null || valores.Count == 0) return;

            var partes = new List<string>();
            var valoresSueltos = new List<KeyValuePair<string, object?>>();
            int i = 1;
            foreach (var kv in valores)
            {
                partes.Add(C(Columna(tabla, kv.Key)) + " = " + DbEngineHelper.Placeholder(i++));
                valoresSueltos.Add(new(kv.Key, ValorDeLaColumna(tabla, kv.Key, kv.Value)));
            }

            // The key placeholders continue the numbering after the SET values. With 2 values and
            // 1 key, the placeholders are 1 and 2 in SET and 3 in WHERE.
            var filtro = new List<string>();
            foreach (var kv in claves)
            {
                filtro.Add(C(Columna(tabla, kv.Key)) + " = " + DbEngineHelper.Placeholder(i++));
                valoresSueltos.Add(kv);
            }

            using var command = _cn.CreateCommand();
            command.Transaction = _tx;
            command.CommandText = $"UPDATE {C(Tabla(tabla))} SET {string.Join(", ", partes)} WHERE {string.Join(" AND ", filtro)}";
            i = 1;
            foreach (var kv in valoresSueltos) Parametro(command, i++, kv.Value);

            // This is where the rule that exactly one row is hit holds for updates: 0 or 2 or more
            // rows throws and undoes the whole import.
            ExigirUnaFila(command, "actualizar", tabla, claves);
        }

        public void Borrar(string tabla, IReadOnlyDictionary<string, object?> claves)
        {
            if (claves == null || claves.Count == 0)
                throw new InvalidOperationException($"Se ha pedido borrar en «{tabla}» sin clave. Un DELETE sin WHERE vacía la tabla.");

            var filtro = new List<string>();
            var valoresSueltos = new List<KeyValuePair<string, object?>>();
            int i = 1;
            foreach (var kv in claves)
            {
                filtro.Add(C(Columna(tabla, kv.Key)) + " = " + DbEngineHelper.Placeholder(i++));
                valoresSueltos.Add(kv);
            }

            using var command = _cn.CreateCommand();
            command.Transaction = _tx;
            command.CommandText = $"DELETE FROM {C(Tabla(tabla))} WHERE {string.Join(" AND ", filtro)}";
            i = 1;
            foreach (var kv in valoresSueltos) Parametro(command, i++, kv.Value);

            // A delete whose key matches several rows runs, then throws, and the rollback restores
            // every row it removed.
            ExigirUnaFila(command, "borrar", tabla, claves);
        }

        // <summary>
        // Exigir que se haya tocado exactamente una fila es la manera de enterarse de que la clave no
        // apunta a ninguna o apunta a varias. El error deshace la importación entera, porque
        // EnTransaccion hace rollback ante cualquier excepción.
        // </summary>
        private static void ExigirUnaFila(DbCommand command, string que, string tabla, IReadOnlyDictionary<string, object?> claves)
        {
            int filas = command.ExecuteNonQuery();
            if (filas == 1) return;

            // The key values go into the message so the user can find the row in the spreadsheet.
            // Null values show as empty.
            string aguja = string.Join(", ", (claves ?? new Dictionary<string, object?>()).Select(kv => $"{kv.Key}={kv.Value}"));
            throw new InvalidOperationException(
                $"Al {que} en «{tabla}» con la clave ({aguja}) se han tocado {filas.ToString(CultureInfo.InvariantCulture)} " +
                $"filas, y tenía que ser exactamente una. Se deshace la importación entera.");
        }

        // ------------ lectura ------------

        public IReadOnlyDictionary<string, object?>? Leer(string tabla, IReadOnlyDictionary<string, object?> claves)
        {
            // With no key there is nothing to search for, so the answer is "no row", the same as a
            // key that finds nothing.
            if (claves == null || claves.Count == 0) return null;

            var filtro = new List<string>();
            var valoresSueltos = new List<KeyValuePair<string, object?>>();
            int i = 1;
            foreach (var kv in claves)
            {
                filtro.Add(C(Columna(tabla, kv.Key)) + " = " + DbEngineHelper.Placeholder(i++));
                valoresSueltos.Add(kv);
            }

            using var command = _cn.CreateCommand();
            command.Transaction = _tx;
            command.CommandText = $"SELECT * FROM {C(Tabla(tabla))} WHERE {string.Join(" AND ", filtro)}";
            i = 1;
            foreach (var kv in valoresSueltos) Parametro(command, i++, kv.Value);

            using var reader = command.ExecuteReader();
            // Only the first row is read. If the key matches several rows, the others are ignored
            // without any error.
            if (!reader.Read()) return null;

            return ReglasDeEscritura.CopiaDeLaFila(
                reader.FieldCount,
                indice => reader.GetName(indice),
                indice => reader.IsDBNull(indice),
                indice => reader.GetValue(indice));
        }

        public int Contar(string tabla, IReadOnlyDictionary<string, object?> claves)
        {
            var filtro = new List<string>();
            var valoresSueltos = new List<KeyValuePair<string, object?>>();
            int i = 1;
            // Unlike the other operations, a null or empty key is allowed here and counts the
            // whole table.
            foreach (var kv in claves ?? new Dictionary<string, object?>())
            {
                filtro.Add(C(Columna(tabla, kv.Key)) + " = " + DbEngineHelper.Placeholder(i++));
                valoresSueltos.Add(kv);
            }

            using var command = _cn.CreateCommand();
            command.Transaction = _tx;
            command.CommandText = $"SELECT COUNT(*) FROM {C(Tabla(tabla))}" + (filtro.Count > 0 ? " WHERE " + string.Join(" AND ", filtro) : "");
            i = 1;
            foreach (var kv in valoresSueltos) Parametro(command, i++, kv.Value);

            var valor = command.ExecuteScalar();
            // A null or DBNull result is read as 0.
            return valor == null || valor == DBNull.Value ? 0 : Convert.ToInt32(valor, CultureInfo.InvariantCulture);
        }

        // ------------ bitácora ------------

        // <summary>
        // En la misma transacción del cambio, no en otra.
        // </summary>
        public void AnotarBitacora(string? usuario, string? texto)
            => new AccessVitacoraRepository().RegistrarImportacion(_cn, _tx, usuario, texto);
    }
}
