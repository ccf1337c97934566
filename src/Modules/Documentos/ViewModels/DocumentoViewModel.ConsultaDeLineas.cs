/*
 * Finds the saved line rows of a sales document in the database and loads them into this view
 * model's line collection through reflection. Candidate numbers come from a fallback plus every
 * number-like member of a header object, and each is expanded into raw, zero-stripped, int and
 * decimal forms. The document kind picks a line table and its preferred number columns, and a
 * parameterized SELECT matches the client, an optional section and any number column against any
 * candidate value. Each row comes back as a case-insensitive dictionary, is mapped through column
 * aliases onto a new line object, and the objects replace the collection's contents before change
 * notifications are raised. Other helpers find an already loaded header by client, section and
 * number and pass it to a one-parameter MostrarRegistro method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Documentos.ViewModels
{
    public partial class DocumentoViewModel : RegistroViewModelBase<DocumentoCabecera>
    {
        #region private static object[] ObtenerValoresNumeroDesdeCabecera(registro, numeroFallback)
        /// <summary>
        /// Returns the number values to try when searching lines: the expanded forms of
        /// numeroFallback come first, then those of each number-like member of registro. Blank
        /// values are dropped and duplicates are removed with ObjectToStringEqualityComparer.
        /// </summary>
        private static object[] ObtenerValoresNumeroDesdeCabecera(object registro, string numeroFallback)
        {
            var values = new List<object>();
            values.AddRange(ResolverValoresNumero(numeroFallback));

            // registro must not be null, because GetType is called on it directly.
            Type type = registro.GetType();
            // Candidatos de número desde la entidad abierta.
            var entityPropertyCandidates = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(p =>
                {
                    object? value = null;
                    // An indexed property or a throwing getter leaves the value null, so that
                    // member is skipped below instead of aborting the whole scan.
                    try { value = p.GetValue(registro); } catch { }
                    return new { Name = p.Name, Value = value };
                })
                .ToList();

            // Campos también (algunas entidades pueden no tener propiedades)
            entityPropertyCandidates.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(f =>
                {
                    object? value = null;
                    try { value = f.GetValue(registro); } catch { }
                    return new { Name = f.Name, Value = value };
                }));

            foreach (var item in entityPropertyCandidates)
            {
                string name = item.Name;
                object? rawValue = item.Value;
                if (rawValue is null) continue;

                // The match is a case-insensitive substring test, so broad names such as
                // "CodPedido" or "FechaDoc" also qualify, and the non-null value of any such
                // member becomes a candidate.
                bool esCampoNumero = name.Contains("Num", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Nro", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Numero", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("NÃºmero", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Doc", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Pedido", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Pres", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Prev", StringComparison.OrdinalIgnoreCase);

                if (!esCampoNumero) continue;

                string value = rawValue.ToString()?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(value)) continue;
                values.AddRange(ResolverValoresNumero(value));
            }

            // The expanded values can include blanks or repeats across members; this final filter
            // keeps one of each non-blank value.
            return values
                .Where(v => v is not null && !string.IsNullOrWhiteSpace(v.ToString()))
                .Distinct(new ObjectToStringEqualityComparer())
                .ToArray();
        }
        #endregion

        #region private static object[] ResolverValoresNumero(numero)
        /// <summary>
        /// Expands one number into the forms a database column might hold. For example, "0042"
        /// yields "0042", "42", int 42 and decimal 42, and the comparer then decides which of these
        /// count as duplicates. A null or blank input gives an empty array.
        /// </summary>
        private static object[] ResolverValoresNumero(string numero)
        {
            var values = new List<object>();
            string raw = (numero ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<object>();

            values.Add(raw);

            // For "00" this gives an empty string, which is not added, although the int and
            // decimal zero below still are.
            string sinCeros = raw.TrimStart('0');
            if (!string.IsNullOrWhiteSpace(sinCeros) && sinCeros != raw)
                values.Add(sinCeros);

            // NumberStyles.Any with the invariant culture accepts thousands separators, so "1,000"
            // parses as 1000. "12.5" fails as an int but parses as a decimal.
            if (int.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out int nInt))
                values.Add(nInt);
            if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal nDec))
                values.Add(nDec);

            return values.Distinct(new ObjectToStringEqualityComparer()).ToArray();
        }
        #endregion

        #region private static string[] ResolverCamposNumeroLineas(fields, preferred, tipo)
        /// <summary>
        /// Returns the number columns to filter on. The configured names come first in their
        /// configured order, but only those that exist in fields. For Pedido and Presupuesto, every
        /// column whose name matches the listed substrings is added after them. The
        /// case-insensitive Distinct keeps first occurrences, so the configured columns stay at the
        /// front.
        /// </summary>
        private static string[] ResolverCamposNumeroLineas(HashSet<string> fields, string[] preferred, string tipo)
        {
            var candidates = new List<string>();

            // Priorizamos los campos configurados y luego la coincidencia estructural.
            candidates.AddRange(preferred.Where(fields.Contains));

            // Para PEDIDOS/PRESUPUESTOS, el valor visible (en pantalla) puede estar en varios campos.
            // Ampliamos el matching tolerante: también incluimos genéricos tipo Numero/Documento.
            if (tipo == "Pedido" || tipo == "Presupuesto")
            {
                // These wide matches follow the HashSet's enumeration order. Other document kinds
                // get only the configured columns, which can leave the result empty.
                candidates.AddRange(fields.Where(f =>
                    f.Contains("Pedido", StringComparison.OrdinalIgnoreCase) ||
                    f.Contains("Presup", StringComparison.OrdinalIgnoreCase) ||
                    f.Contains("Pres", StringComparison.OrdinalIgnoreCase) ||
                    f.Contains("Prev", StringComparison.OrdinalIgnoreCase) ||
                    f.Contains("Num", StringComparison.OrdinalIgnoreCase) ||
                    f.Contains("Nro", StringComparison.OrdinalIgnoreCase) ||
                    f.Contains("Doc", StringComparison.OrdinalIgnoreCase) ||
                    f.Equals("Numero", StringComparison.OrdinalIgnoreCase) ||
                    f.Equals("NÃºmero", StringComparison.OrdinalIgnoreCase) ||
                    f.Equals("Documento", StringComparison.OrdinalIgnoreCase)));
            }

            return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        #endregion

        #region private static List<Dictionary<string, object?>> EjecutarConsultaLineasFlexible(connection, ...)
        /// <summary>
        /// Builds and runs a query of the form WHERE client = ? [AND section = ?] AND (f1 = ? OR f1
        /// = ? OR f2 = ? ...), where every number field is paired with every number value. Rows
        /// come back sorted by ordenField when one is given.
        /// </summary>
        private static List<Dictionary<string, object?>> EjecutarConsultaLineasFlexible(
            DbConnection connection,
            string tabla,
            string clienteField,
            string seccionField,
            string? ordenField,
            string[] numeroFields,
            string codCliente,
            object[] numeroValues,
            string seccion)
        {
            // The client filter is always applied, and its argument is always the first parameter.
            var clauses = new List<string> { $"{DbEngineHelper.Comillas(clienteField)} = ?" };
            var args = new List<object?> { codCliente };

            // The section clause and its argument are added together, and only when both a column
            // and a non-blank value exist. A blank seccion therefore matches every section.
            if (seccionField is not null && !string.IsNullOrWhiteSpace(seccion))
            {
                clauses.Add($"{DbEngineHelper.Comillas(seccionField)} = ?");
                args.Add(seccion);
            }

			// The group has one placeholder per field and value pair. For example, 2 fields and 3
			// values give 6 placeholders, and adding the client and section makes 8 arguments in
			// all.
			var numberClause = $"({string.Join(" OR ", numeroFields.SelectMany(f => numeroValues.Select(_ => $"{DbEngineHelper.ExpresionTextoTolerante(f)} = ?")))})";
			clauses.Add(numberClause);

			// Arguments must follow the same nesting as the SelectMany above, with fields outer
			// and values inner, because placeholders are bound by position. Every value is sent as
			// trimmed text.
			foreach (var field in numeroFields)
            {
                foreach (var val in numeroValues)
                    args.Add(val?.ToString()?.Trim() ?? string.Empty);
            }

            // Table and column names go through Comillas as identifiers. Only the values travel as
            // parameters.
            string sql = $"SELECT * FROM {DbEngineHelper.Comillas(tabla)} WHERE {string.Join(" AND ", clauses)}";
            if (ordenField is not null)
                sql += $" ORDER BY {DbEngineHelper.Comillas(ordenField)}";

            return EjecutarLineas(connection, sql, args);
        }
        #endregion

        #region private static List<Dictionary<string, object?>> EjecutarConsultaPresupuestoAmplia(connection, ...)
        /// <summary>
        /// Widens the search to every column of the line table whose name looks like a number,
        /// regardless of the configured list, then delegates to EjecutarConsultaLineasFlexible with
        /// the same client and section rules.
        /// </summary>
        private static List<Dictionary<string, object?>> EjecutarConsultaPresupuestoAmplia(
            DbConnection connection,
            string tabla,
            string clienteField,
            string seccionField,
            string? ordenField,
            HashSet<string> fields,
            string codCliente,
            object[] numeroValues,
            string seccion)
        {
            string[] numeroFields = fields.Where(f =>
                f.Contains("Num", StringComparison.OrdinalIgnoreCase) ||
                f.Contains("Nro", StringComparison.OrdinalIgnoreCase) ||
                f.Contains("Numero", StringComparison.OrdinalIgnoreCase) ||
                f.Contains("NÃºmero", StringComparison.OrdinalIgnoreCase) ||
                f.Contains("Doc", StringComparison.OrdinalIgnoreCase) ||
                f.Contains("Pedido", StringComparison.OrdinalIgnoreCase) ||
                f.Contains("Pres", StringComparison.OrdinalIgnoreCase) ||
                f.Contains("Prev", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            // With no number-like column, no query is run and an empty list is returned.
            if (numeroFields.Length == 0)
                return new List<Dictionary<string, object?>>();

            return EjecutarConsultaLineasFlexible(connection, tabla, clienteField, seccionField, ordenField, numeroFields, codCliente, numeroValues, seccion);
        }
        #endregion

        #region private static void DiagnosticarLineasPorNumero(connection, ...)
        /// <summary>
        /// Runs a small sample query that filters by number only, with no client or section, and
        /// reads the client, section and number fields of each returned row. Every exception is
        /// caught, so calling it never changes the caller's flow.
        /// </summary>
        private static void DiagnosticarLineasPorNumero(
            DbConnection connection,
            string tabla,
            string? ordenField,
            string[] numeroFields,
            object[] numeroValues)
        {
            try
            {
                string clauseNum = $"({string.Join(" OR ", numeroFields.SelectMany(f => numeroValues.Select(_ => $"{DbEngineHelper.ExpresionTextoTolerante(f)} = ?")))})";
                string sqlSample = ConTope($"SELECT TOP 5 * FROM {DbEngineHelper.Comillas(tabla)} WHERE {clauseNum}", 5);
                if (ordenField is not null)
                    sqlSample += $" ORDER BY {DbEngineHelper.Comillas(ordenField)}";

                var args = new List<object?>();
                // One copy of the trimmed values is added per field, which mirrors the
                // field-by-value order of the placeholders in clauseNum.
                foreach (var _ in numeroFields)
                    args.AddRange(numeroValues.Select(v => v?.ToString()?.Trim() ?? string.Empty));

                // Take(5) caps the rows examined, whatever the SQL returned.
                var sample = EjecutarLineas(connection, sqlSample, args).Take(5);
                foreach (var row in sample)
                {
                    object? cliente = First(row, "CodCliente", "CodigoCliente", "Cliente");
                    object? seccion = First(row, "Seccion", "SecciÃ³n", "CodigoSeccion");
                    string datos = string.Join(", ", numeroFields.Select(f => $"{f}={First(row, f)}"));
                }
            }
            catch (Exception)
            {
                // no-op
            }
        }
        #endregion

        #region private object? BuscarRegistroExistentePorClave(tipo, codCliente, seccion, numero)
        /// <summary>
        /// Scans the loaded header collection and returns the first header matching the client,
        /// section and number, or null. A blank codCliente or seccion acts as a wildcard. numero
        /// must not be null, because it is trimmed unconditionally.
        /// </summary>
        private object? BuscarRegistroExistentePorClave(string tipo, string codCliente, string seccion, string numero)
        {
            IEnumerable? registros = ObtenerColeccionRegistrosDocumentoExistente();
            if (registros is null)
                return null;

            foreach (var candidato in registros)
            {
                if (candidato is null)
                    continue;

                // Despite its name, this variable holds the candidate's client code, read from the
                // first of these member names.
                string seccionCandidatoCab = FirstStringDocumentoExistente(candidato, "CodCliente", "CodigoCliente", "Cliente");
                string seccionReg = FirstStringDocumentoExistente(candidato, "Seccion", "SecciÃ³n", "CodigoSeccion");
                string numeroCab = ObtenerNumeroDocumentoDeCabecera(candidato, tipo, string.Empty);

                bool matchCliente = string.IsNullOrWhiteSpace(codCliente) || string.Equals(seccionCandidatoCab.Trim(), codCliente.Trim(), StringComparison.OrdinalIgnoreCase);
                bool matchSeccion = string.IsNullOrWhiteSpace(seccion) || string.Equals(seccionReg.Trim(), seccion.Trim(), StringComparison.OrdinalIgnoreCase);
                // For Albaran the header number must equal numero exactly, apart from case and
                // spaces. Other kinds also accept any expanded value of the header's number-like
                // members. For example, with NumPedido "0042", a Pedido header matches "42"
                // through the zero-stripped form, while an Albaran header with NumAlbaran "0042"
                // does not.
                bool matchNumero = tipo == "Albaran"
                    ? string.Equals(numeroCab.Trim(), numero.Trim(), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(numeroCab.Trim(), numero.Trim(), StringComparison.OrdinalIgnoreCase)
                        || ObtenerValoresNumeroSoloDesdeCabecera(candidato).Any(v => string.Equals(v?.ToString()?.Trim(), numero.Trim(), StringComparison.OrdinalIgnoreCase));

                if (matchCliente && matchSeccion && matchNumero)
                    return candidato;
            }

            return null;
        }
        #endregion

        #region private static object[] ObtenerValoresNumeroSoloDesdeCabecera(registro)
        /// <summary>
        /// Uses the same member scan as ObtenerValoresNumeroDesdeCabecera but adds no fallback
        /// value. A header with no non-blank number-like member therefore yields an empty array,
        /// and only the direct number comparison can match it.
        /// </summary>
        private static object[] ObtenerValoresNumeroSoloDesdeCabecera(object registro)
        {
            var values = new List<object>();
            Type type = registro.GetType();

            var fuenteCandidatos = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(p =>
                {
                    object? value = null;
                    try { value = p.GetValue(registro); } catch { }
                    return new { Name = p.Name, Value = value };
                })
                .ToList();

            fuenteCandidatos.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(f =>
                {
                    object? value = null;
                    try { value = f.GetValue(registro); } catch { }
                    return new { Name = f.Name, Value = value };
                }));

            foreach (var item in fuenteCandidatos)
            {
                string name = item.Name;
                object? rawValue = item.Value;
                if (rawValue is null) continue;

                bool esCampoNumero = name.Contains("Num", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Nro", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Numero", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("NÃºmero", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Doc", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Pedido", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Pres", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Prev", StringComparison.OrdinalIgnoreCase);

                if (!esCampoNumero) continue;

                string value = rawValue.ToString()?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(value)) continue;
                values.AddRange(ResolverValoresNumero(value));
            }

            return values
                .Where(v => v is not null && !string.IsNullOrWhiteSpace(v.ToString()))
                .Distinct(new ObjectToStringEqualityComparer())
                .ToArray();
        }
        #endregion

        #region private void ReemplazarColeccionLineas(rows)
        /// <summary>
        /// Replaces the contents of the view model's line collection with one new object per row.
        /// If the collection, its element type, a public parameterless Clear or a public Add taking
        /// the element type cannot be found, the method returns before clearing, so the existing
        /// lines stay.
        /// </summary>
        private void ReemplazarColeccionLineas(List<Dictionary<string, object?>> rows)
        {
            object? coleccion = ObtenerColeccionLineasDocumento();
            if (coleccion is null)
                return;

            var coleccionType = coleccion.GetType();
            Type? elementType = ObtenerTipoElementoColeccion(coleccionType);
            if (elementType is null)
                return;

            MethodInfo? clearMethod = coleccionType.GetMethod("Clear", Type.EmptyTypes);
            MethodInfo? addMethod = coleccionType.GetMethod("Add", new[] { elementType });
            if (clearMethod is null || addMethod is null)
                return;

            // Clearing comes first, so an empty rows list leaves the collection empty. Rows that
            // produce no object are skipped rather than stopping the load.
            clearMethod.Invoke(coleccion, Array.Empty<object?>());

            foreach (var row in rows)
            {
                object? linea = CrearLineaDesdeRow(elementType, row);
                if (linea is not null)
                    addMethod.Invoke(coleccion, new[] { linea });
            }

            NotificarCambioColeccionLineas();
        }
        #endregion

        /// <summary>
        /// Raises property-change notifications for several names under which the line collection
        /// may be exposed. The names are raised whether or not such properties exist.
        /// </summary>
        private void NotificarCambioColeccionLineas()
        {
            try
            {
                // Passing the string parameter type selects OnPropertyChanged(string) among any
                // same-named overloads. If none is found, the null-conditional call below does
                // nothing.
                var onPropertyChanged = GetType().GetMethod(
                    "OnPropertyChanged",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new[] { typeof(string) },
                    null);

                string[] posiblesPropiedades = { "Lineas", "L\u00C3\u00ADneas", "DetalleLineas", "LineasDocumento", "LineasActuales" };
                foreach (var prop in posiblesPropiedades)
                {
                    // An exception thrown here is caught below, and any names not yet raised are
                    // skipped.
                    onPropertyChanged?.Invoke(this, new object?[] { prop });
                }
            }
            catch
            {
                // no-op
            }
        }

        #region private object? CrearLineaDesdeRow(itemType, row)
        /// <summary>
        /// Creates one line object of itemType and copies the row's values into its writable
        /// properties, including non-public ones. The type needs a constructor that
        /// Activator.CreateInstance can call, or the method returns null.
        /// </summary>
        private object? CrearLineaDesdeRow(Type itemType, Dictionary<string, object?> row)
        {
            object? linea;
            try
            {
                linea = Activator.CreateInstance(itemType);
            }
            catch (Exception)
            {
                return null;
            }

            foreach (var prop in itemType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(p => p.CanWrite))
            {
                // A missing or null column leaves the property at its default value.
                object? raw = ObtenerValorParaPropiedadLinea(row, prop.Name);
                if (raw is null)
                    continue;

                try
                {
                    // Nullable properties receive the underlying type, so an int? property gets an
                    // int converted from the raw value. A failed conversion or set only skips that
                    // one property.
                    Type propType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                    prop.SetValue(linea, ConvertirValorLinea(raw, propType));
                }
                catch
                {
                    // no-op
                }
            }

            return linea;
        }
        #endregion

        #region private object? ObtenerColeccionLineasDocumento()
        /// <summary>
        /// Returns the value of the first enumerable, non-string property whose lowercase name or
        /// element type name contains "linea" or the other listed spelling. A property whose value
        /// is null is passed over and the search continues. Reflection returns properties in no
        /// guaranteed order, so which match comes first is not fixed.
        /// </summary>
        private object? ObtenerColeccionLineasDocumento()
        {
            var type = GetType();
            var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (var p in props)
            {
                if (!typeof(IEnumerable).IsAssignableFrom(p.PropertyType) || p.PropertyType == typeof(string))
                    continue;

                string propName = p.Name.ToLowerInvariant();
                string itemType = ObtenerTipoElementoColeccion(p.PropertyType)?.Name.ToLowerInvariant() ?? string.Empty;

                if (propName.Contains("linea") || propName.Contains("l\u00C3\u00ADnea") || itemType.Contains("linea") || itemType.Contains("l\u00C3\u00ADnea"))
                {
                    object? value = p.GetValue(this);
                    if (value is not null)
                        return value;
                }
            }

            return null;
        }
        #endregion

        #region private IEnumerable? ObtenerColeccionRegistrosDocumentoExistente()
        /// <summary>
        /// Tries the fixed names in order and returns the first property that exists and is
        /// enumerable. If that property's value is null, the result is null and later names are not
        /// tried.
        /// </summary>
        private IEnumerable? ObtenerColeccionRegistrosDocumentoExistente()
        {
            var type = GetType();
            string[] preferidos = { "Registros", "Cabeceras", "Documentos", "Items" };

            foreach (var nombre in preferidos)
            {
                var prop = type.GetProperty(nombre, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (prop is null || !typeof(IEnumerable).IsAssignableFrom(prop.PropertyType))
                    continue;

                return prop.GetValue(this) as IEnumerable;
            }

            return null;
        }
        #endregion

        #region private bool InvocarMostrarRegistroExistente(registro)
        /// <summary>
        /// Shows a found header by calling a MostrarRegistro method that takes one argument. It
        /// returns true only when the call completes without throwing.
        /// </summary>
        private bool InvocarMostrarRegistroExistente(object registro)
        {
            var type = GetType();
            // 1) Implementación preferida: MostrarRegistro(T)
            var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m =>
                    m.Name == "MostrarRegistro"
                    && m.GetParameters().Length == 1
                    && m.GetParameters()[0].ParameterType.IsAssignableFrom(registro.GetType()));

            // 2) Fallback: cualquier MostrarRegistro de un solo parámetro.
            if (method is null)
            {
                // This fallback may pick an overload whose parameter cannot take registro. Invoke
                // then throws, and the catch below turns that into false, as it does for
                // exceptions thrown inside the method.
                method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m =>
                        m.Name == "MostrarRegistro"
                        && m.GetParameters().Length == 1);
            }

            if (method is null)
                return false;

            try
            {
                method.Invoke(this, new[] { registro });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region private static List<Dictionary<string, object?>> EjecutarLineas(connection, sql, parameters)
        /// <summary>
        /// Runs the SQL and returns every row as a dictionary keyed by column name without regard
        /// to case, so later lookups such as "iva" or "IVA" find the same key. Database nulls are
        /// stored as null.
        /// </summary>
        private static List<Dictionary<string, object?>> EjecutarLineas(DbConnection connection, string sql, List<object?> parameters)
        {
            var rows = new List<Dictionary<string, object?>>();
            using var cmd = connection.CreateCommand();
            // The "?" placeholders are renumbered and parameters are named by 1-based position, so
            // the list order must match the order of the placeholders in sql. Null arguments are
            // sent as DBNull.Value.
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
            int idx = 1;
            foreach (var p in parameters)
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(idx++), p ?? DBNull.Value);

            using var reader = cmd.ExecuteReader();
            while (reader is not null && reader.Read())
            {
                var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++)
                    dict[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(dict);
            }

            return rows;
        }
        #endregion

        #region private static HashSet<string> ObtenerCamposLineas(connection, table)
        /// <summary>
        /// Puts the table's column names into a case-insensitive set, so the Contains checks in
        /// ResolverCamposNumeroLineas match names whatever their casing.
        /// </summary>
        private static HashSet<string> ObtenerCamposLineas(DbConnection connection, string table)
        {
            return new HashSet<string>(DbEngineHelper.ObtenerColumnasTabla(connection, table).Keys, StringComparer.OrdinalIgnoreCase);
        }
        #endregion

        #region private static string ResolverTablaExistente(connection, candidates)
        /// <summary>
        /// Returns the first candidate, in the given order, that exists in the database, ignoring
        /// case. If none exists, or the list is empty, it returns string.Empty, which callers must
        /// check.
        /// </summary>
        private static string ResolverTablaExistente(DbConnection connection, IEnumerable<string> candidates)
        {
            var existing = new HashSet<string>(DbEngineHelper.ObtenerNombresTablas(connection), StringComparer.OrdinalIgnoreCase);
            return candidates.FirstOrDefault(existing.Contains) ?? string.Empty;
        }
        #endregion

        #region private string ObtenerTipoDocumentoDesdeConfigOuTitulo()
        /// <summary>
        /// Finds the document kind as raw text. The view model's own TipoDocumento or Tipo is tried
        /// first, then the members of a Config property, and finally the window title text. The
        /// result still needs NormalizarTipoDocumentoLineas.
        /// </summary>
        private string ObtenerTipoDocumentoDesdeConfigOuTitulo()
        {
            string tipo = FirstStringDocumentoExistente(this, "TipoDocumento", "Tipo");
            if (!string.IsNullOrWhiteSpace(tipo))
                return tipo;

            object? config = GetType().GetProperty("Config", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(this);
            if (config is not null)
            {
                tipo = FirstStringDocumentoExistente(config, "TipoDocumento", "Tipo", "TextoTipoDocumento", "TituloVentana");
                if (!string.IsNullOrWhiteSpace(tipo))
                    return tipo;
            }

            return FirstStringDocumentoExistente(this, "TituloVentana", "TextoTipoDocumento");
        }
        #endregion

        #region private static string NormalizarTipoDocumentoLineas(tipo)
        /// <summary>
        /// Reduces free text to one of the four kind keys used by the switches in this class. The
        /// tests run in order, so "Presupuesto/pedido" becomes "Pedido" because "pedido" is checked
        /// before "presupuesto". Unrecognized text comes back lowercased and trimmed, which matches
        /// no case in ResolverConfigLineas.
        /// </summary>
        private static string NormalizarTipoDocumentoLineas(string tipo)
        {
            string t = (tipo ?? string.Empty).Trim().ToLowerInvariant().Replace("Ã¡", "a").Replace("Ã©", "e").Replace("\u00C3\u00AD", "i").Replace("Ã³", "o").Replace("Ãº", "u");
            if (t.Contains("albar")) return "Albaran";
            if (t.Contains("pedido")) return "Pedido";
            if (t.Contains("presupuesto")) return "Presupuesto";
            if (t.Contains("factura")) return "Factura";
            return t;
        }
        #endregion

        #region private static string ObtenerNumeroDocumentoDeCabecera(registro, tipo, fallback)
        /// <summary>
        /// Reads the header's document number using a member priority list that depends on the
        /// kind. Presupuesto goes through the NonZero variant, and fallback is returned when the
        /// result is blank.
        /// </summary>
        private static string ObtenerNumeroDocumentoDeCabecera(object registro, string tipo, string fallback)
        {
            string num = tipo switch
            {
                "Albaran" => FirstStringDocumentoExistente(registro, "NumAlbaran", "NumAlbarÃ¡n", "Numero", "NumDocumento", "NumDoc"),
                "Pedido" => FirstStringDocumentoExistente(registro, "NumPedido", "Numero", "NumDocumento", "NumDoc", "NumPresupuesto", "NumPrev"),
                "Presupuesto" => FirstStringDocumentoExistenteNonZero(registro, "Numero", "NumPresupuesto", "NumPrev", "NumDocumento", "NumDoc", "NumPedido"),
                "Factura" => FirstStringDocumentoExistente(registro, "NumFactura", "Numero", "NumDocumento", "NumDoc"),
                _ => FirstStringDocumentoExistente(registro, "Numero", "NumDocumento", "NumDoc", "NumAlbaran", "NumPedido", "NumPresupuesto", "NumFactura")
            };

            return !string.IsNullOrWhiteSpace(num) ? num : fallback;
        }
        #endregion

        #region private static LineasTableConfig ResolverConfigLineas(tipo)
        /// <summary>
        /// Maps a kind key to its candidate line tables and preferred number columns. Pedido and
        /// Presupuesto use the same table but rank the columns differently. Any other key gets
        /// empty arrays, so ResolverTablaExistente returns string.Empty for it.
        /// </summary>
        private static LineasTableConfig ResolverConfigLineas(string tipo)
        {
            return tipo switch
            {
                // Nombre real de la tabla de líneas de albaranes es VenAlbaLin
                "Albaran" => new LineasTableConfig(new[] { "VenAlbaLin", "VenAlbaranLin" }, new[] { "NumAlbaran", "NumAlbarÃ¡n", "NAlbaran", "Numero", "NumDoc" }),
                "Pedido" => new LineasTableConfig(new[] { "VenPrevLin" }, new[] { "NumPedido", "NumPresupuesto", "NumPrev", "Numero", "NumDoc", "NumDocumento", "Documento" }),
                "Presupuesto" => new LineasTableConfig(new[] { "VenPrevLin" }, new[] { "NumPresupuesto", "NumPrev", "NumPedido", "Numero", "NumDoc", "NumDocumento", "Documento", "NumPresup", "NPresupuesto", "NroPresupuesto" }),
                "Factura" => new LineasTableConfig(new[] { "VenFacturasLin", "VenFacturaLin", "VenFactLin" }, new[] { "NumFactura", "NFactura", "Factura", "Numero", "NumDoc" }),
                _ => new LineasTableConfig(Array.Empty<string>(), Array.Empty<string>())
            };
        }
        #endregion

        #region private static object? ObtenerValorParaPropiedadLinea(row, propName)
        /// <summary>
        /// Finds a row value for a line property through alternative column names. The switch
        /// compares names exactly, so an unlisted spelling falls to the property's own name, while
        /// the row lookup itself ignores case. For example, Cantidad with a null Cantidad column
        /// and Unidades = 3 yields 3.
        /// </summary>
        private static object? ObtenerValorParaPropiedadLinea(Dictionary<string, object?> row, string propName)
        {
            string[] aliases = propName switch
            {
                "Linea" or "NumLinea" => new[] { "NumLinea", "Linea" },
                "CodAlmacen" or "Almacen" => new[] { "CodAlmacen", "Almacen" },
                "CodArticulo" or "CodigoArticulo" => new[] { "CodArticulo", "Articulo", "CodigoArticulo" },
                "Descripcion" => new[] { "Descripcion", "Descripcio", "DescripciÃ³n", "DescripciÃ³" },
                "Cantidad" => new[] { "Cantidad", "Unidades" },
                "Servida" or "CantidadServida" => new[] { "CantidadServida", "Servida", "Servido", "CantidadAlbaranada" },
                "Precio" => new[] { "Precio", "PrecioVenta" },
                "Comision" => new[] { "Comision", "ComisiÃ³n" },
                "CodIVA" or "CodIva" => new[] { "CodIVA", "CodIva" },
                "Iva" => new[] { "Iva", "IVA" },
                "Total" or "TotalLinea" => new[] { "Total", "TotalLinea", "Importe" },
                _ => new[] { propName }
            };

            // The first alias with a non-null value wins. If all are missing or null, the method
            // returns null and CrearLineaDesdeRow leaves the property untouched.
            foreach (var key in aliases)
            {
                if (row.TryGetValue(key, out object? val) && val is not null && val != DBNull.Value)
                    return val;
            }

            return null;
        }
        #endregion
    }
}
