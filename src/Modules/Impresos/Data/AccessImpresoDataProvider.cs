/*
 * Reads the rows of each data group of a printed document from the company database. GetRows
 * builds a SELECT from the group's SELECT, FROM and GROUP BY text, or from a table named like the
 * group, and then narrows it step by step with WHERE criteria and an ORDER BY before running it.
 * Each step takes the SQL text and returns it, and the criteria go in through InsertWhere, which
 * keeps GROUP BY and ORDER BY at the end. A data type mismatch makes GetRows rebuild the whole
 * chain with numeric values unquoted, and any other failure falls back to a simpler query over the
 * group's main table. The log, the names of unread groups, the memorized column checks and the
 * cached invoice totals live in static fields shared by every instance and call.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using SolvaDor.Modules.Impresos.Engine;
using SolvaDor.Modules.Impresos.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Impresos.Data;

public sealed class AccessImpresoDataProvider : IImpresoDataProvider
{
    /// <summary>
    /// Both row readers stop once the count reaches this value, so a group returns at most 5000
    /// rows and the rest are left unread.
    /// </summary>
    private const int MaxRowsDefault = 5000;
    /// <summary>
    /// This is a static log shared by every instance. AddDiagnostic stops adding entries at 200
    /// until ClearDiagnostics empties it.
    /// </summary>
    private static readonly List<string> _diagnostics = [];
    /// <summary>
    /// Holds the names of groups whose query threw in GetRows. Each name is added only once until
    /// ClearDiagnostics runs.
    /// </summary>
    private static readonly List<string> _gruposSinLeer = [];
    /// <summary>
    /// Totals read from VenFacturas, keyed "cliente|numero|seccion". A null result is cached as
    /// well, so a failed or missing lookup is not repeated. Nothing in this class clears this
    /// cache.
    /// </summary>
    private static readonly Dictionary<string, decimal?> _totalesDeFacturaLeidos = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a copy, so a caller can hold it while later groups keep adding entries.
    /// </summary>
    public static IReadOnlyList<string> LastDiagnostics => _diagnostics.ToArray();

    public static IReadOnlyList<string> LastGruposSinLeer => _gruposSinLeer.ToArray();

    /// <summary>
    /// Only the two logs are emptied. The invoice total cache and the memorized column checks are
    /// kept.
    /// </summary>
    public static void ClearDiagnostics()
    {
        _diagnostics.Clear();
        _gruposSinLeer.Clear();
    }

    /// <summary>
    /// Builds, narrows and runs the query of one group. currentRows holds the current row of the
    /// other groups, keyed by group name, and is used to link this group to them. A failure inside
    /// the try is logged, and the caller gets fallback rows or an empty list instead of the
    /// exception.
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, object?>> GetRows(
        LegacyImpresoDefinition definition,
        LegacyGroup group,
        IReadOnlyDictionary<string, object?> parameters,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, object?>> currentRows)
    {
        // An empty result means the group has no usable SELECT or FROM text. The fallback below
        // then needs the open connection to look for a table named like the group.
        var sql = BuildSql(group);
        try
        {
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            if (string.IsNullOrWhiteSpace(sql))
            {
                // Only a group named like an existing table gets a query here. The header, body
                // and footer names always give none.
                sql = BuildFallbackSql(connection, group);
                if (string.IsNullOrWhiteSpace(sql))
                {
                    AddDiagnostic($"Grupo '{group.Name}' ({group.Type}): sin SELECT/FROM y sin tabla fallback.");
                    return Array.Empty<IReadOnlyDictionary<string, object?>>();
                }

                AddDiagnostic($"Grupo '{group.Name}' ({group.Type}): usando fallback SQL: {sql}");
            }

            // The order of these steps matters. The steps up to AplicarPedidoOPresupuesto only add
            // WHERE criteria. AplicarOrdenDelGrupo adds an ORDER BY only when there is none, so a
            // runtime list order applied afterwards replaces it. The ticket exclusion and the
            // engine rewrites then run on the finished text.
            sql = AplicarCondicionesDeEnlace(sql, group, currentRows);
            // The first pass quotes values as their data type says. The retry below passes true
            // here and in ApplyRuntimeListOptions.
            sql = AplicarValoresConocidosDeDocumentoActual(sql, group, parameters, forzarNumericoSiEsPosible: false);
            sql = AplicarTerceroDelDocumento(sql, connection, group, parameters);
            sql = AplicarPedidoOPresupuesto(sql, connection, definition, group, parameters);
            sql = AplicarOrdenDelGrupo(sql, group);
            sql = ApplyRuntimeListOptions(sql, group, parameters);
            sql = DejarFueraLosTicketsSustituidos(sql, connection, group);
            // The helper may rewrite the text for the connected engine. What it applied comes back
            // through the out value, which is only logged.
            sql = DbEngineHelper.PrepararSqlDeImpreso(sql, connection, out string? aplicadoParaElEngine);
            if (aplicadoParaElEngine != null)
                AddDiagnostic($"Grupo '{group.Name}': {aplicadoParaElEngine}.");
            sql = DbEngineHelper.AdaptarSqlDeImpreso(sql);

            try
            {
                // The negation of rectifying invoice lines runs on the rows of every path,
                // including the retry and the fallback.
                return EnNegativoSiEsUnaRectificativaTotal(
                    EjecutarConsultaYRecogerFilas(connection, group, sql), group, currentRows);
            }
            catch (Exception queryEx) when (EsErrorDeTiposDeDatosEnCriterios(queryEx))
            {
                // The retry rebuilds from the template and repeats every step, including leaving
                // out substituted tickets.
                var sinComillas = BuildSql(group);
                sinComillas = AplicarCondicionesDeEnlace(sinComillas, group, currentRows);
                sinComillas = AplicarValoresConocidosDeDocumentoActual(sinComillas, group, parameters, forzarNumericoSiEsPosible: true);
                sinComillas = AplicarTerceroDelDocumento(sinComillas, connection, group, parameters);
                sinComillas = AplicarPedidoOPresupuesto(sinComillas, connection, definition, group, parameters);
                sinComillas = AplicarOrdenDelGrupo(sinComillas, group);
                sinComillas = ApplyRuntimeListOptions(sinComillas, group, parameters, forzarNumericoSiEsPosible: true);
                sinComillas = DejarFueraLosTicketsSustituidos(sinComillas, connection, group);
                sinComillas = DbEngineHelper.PrepararSqlDeImpreso(sinComillas, connection, out _);
                sinComillas = DbEngineHelper.AdaptarSqlDeImpreso(sinComillas);
                // When unquoting changed nothing, a retry would hit the same error. The original
                // exception therefore goes to the outer catch and its fallback.
                if (string.Equals(sinComillas, sql, StringComparison.Ordinal))
                    throw;

                // The quoted SQL is logged before it is replaced, so both attempts can be compared
                // in the log.
                AddDiagnostic($"Grupo '{group.Name}' ({group.Type}): ERROR {queryEx.GetType().Name} con literales de texto, reintentando sin comillas los valores numéricos. SQL con comillas={TrimForLog(sql, 6000)}");
                sql = sinComillas;
                return EnNegativoSiEsUnaRectificativaTotal(
                    EjecutarConsultaYRecogerFilas(connection, group, sinComillas), group, currentRows);
            }
        }
        catch (Exception ex)
        {
            // Any failure lands here, including one from the retry or from a step that was still
            // building the text. The group is recorded as unread once, and the fallback gets the
            // SQL as far as it had been built.
            AddDiagnostic($"Grupo '{group.Name}' ({group.Type}): ERROR {ex.GetType().Name}: {ex.Message}. SQL={TrimForLog(sql, 6000)}");
            if (!_gruposSinLeer.Contains(group.Name))
                _gruposSinLeer.Add(group.Name);

            return EnNegativoSiEsUnaRectificativaTotal(
                TryExecuteSimplifiedFallback(group, sql, ex, parameters, currentRows), group, currentRows);
        }
    }

    /// <summary>
    /// Turns conditions of types 2, 4 and 1 into one AND-joined WHERE addition. Types 2 and 4 come
    /// from fixed filters, and type 1 links a field to the current row of another group. For
    /// example, a type 1 condition on NumAlbaran, whose source group's row holds NumAlbaran 15,
    /// gives "NumAlbaran = 15". Type 0 is handled by AplicarValoresConocidosDeDocumentoActual.
    /// </summary>
    private static string AplicarCondicionesDeEnlace(
        string sql,
        LegacyGroup group,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, object?>> currentRows)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return sql;

        var clausulas = new List<string>();
        foreach (LegacyCondition condition in group.Conditions)
        {
            if (condition.Type == 2)
            {
                // El filtro del impreso con un rango fijo.
                string? filtro = CondicionDeRangoFijo.ClausulaSql(condition);
                if (filtro != null)
                    clausulas.Add(filtro);
                continue;
            }

            // El filtro fijo del impreso.
            if (condition.Type == 4)
            {
                string? filtro = CondicionFijaDelImpreso.ClausulaSql(condition);
                if (filtro != null)
                    clausulas.Add(filtro);
                continue;
            }

            // Other types, and link conditions missing a source group or field, add nothing here.
            if (condition.Type != 1 || string.IsNullOrWhiteSpace(condition.SourceGroup) || string.IsNullOrWhiteSpace(condition.Field))
                continue;

            object? currentValue = null;
            if (currentRows.TryGetValue(condition.SourceGroup, out var sourceRow) && sourceRow != null)
            {
                // Without a SourceField, the same field name is read from the source row.
                string sourceField = string.IsNullOrWhiteSpace(condition.SourceField) ? condition.Field : condition.SourceField;
                currentValue = GetValueTolerante(sourceRow, sourceField);
            }

            // Si no hay valor en el grupo origen, no se puede mostrar esa fila
            if (currentValue == null)
            {
                // A missing source row also ends here. The group then returns no rows instead of
                // all of them.
                clausulas.Add("1 = 0");
                continue;
            }

            // Strings are quoted with apostrophes doubled, and numbers are written in invariant
            // culture.
            var clausula = $"{condition.Field} = {FormatearValorEnlazado(currentValue)}";

            // En una factura, los albaranes referencian a su factura. Una factura
            // rectificativa total no lleva albaranes propios: se enlazan también
            // los de la factura que rectifica.
            if (EsGrupoDeAlbaranesDeUnaFactura(sql, condition))
            {
                // El albarán guarda el número de su factura como texto.
                currentValue = Convert.ToString(currentValue, CultureInfo.InvariantCulture);
                // Formatted again after the conversion to text, so a numeric invoice number 120
                // becomes the literal '120'.
                clausula = $"{condition.Field} = {FormatearValorEnlazado(currentValue)}";
                // When VenAlba has the substitutive invoice column, notes that point to this
                // invoice through that column are included too.
                if (AlbaranTieneColumnaDeSustitutiva())
                    clausula = $"({clausula} OR {CampoNumFacturaSustitutiva} = {FormatearValorEnlazado(currentValue)})";
                // sourceRow cannot be null here, because a missing row would have left
                // currentValue null and been skipped above.
                string rectificada = NumeroDeLaFacturaRectificadaSiProcede(sourceRow!);
                if (rectificada.Length > 0)
                {
                    // The notes of the rectified invoice are limited to the related customer, or
                    // else to this invoice's own customer. Notes with the same number for another
                    // customer are then not pulled in.
                    string cliente = TextoDeLaFila(sourceRow!, "CliProRelacionadoEC");
                    if (cliente.Length == 0)
                        cliente = TextoDeLaFila(sourceRow!, "CodCliente");

                    var porLaRectificada = $"{condition.Field} = {FormatearValorEnlazado(rectificada)}";
                    if (cliente.Length > 0)
                        porLaRectificada = $"({porLaRectificada} AND CodCliente = {FormatearValorEnlazado(cliente)})";

                    clausula = $"({clausula} OR {porLaRectificada})";
                }
            }

            clausulas.Add(clausula);
        }

        if (clausulas.Count == 0)
            return sql;

        // Two conditions give, for example, "A = 1 AND B = 'x'". InsertWhere places the result
        // before any GROUP BY or ORDER BY.
        var where = string.Join(" AND ", clausulas);
        return InsertWhere(sql, where);
    }

    /// <summary>
    /// Type 0 conditions fix a field to a value passed in parameters for the document being
    /// printed. A condition with no value, or only a blank one, adds nothing, so the group is not
    /// narrowed by it. With forzarNumericoSiEsPosible, a whole number is written unquoted unless
    /// DataType is 2, so "00123" becomes 123. This flag is how the retry after a type mismatch is
    /// built.
    /// </summary>
    private static string AplicarValoresConocidosDeDocumentoActual(
        string sql,
        LegacyGroup group,
        IReadOnlyDictionary<string, object?> parameters,
        bool forzarNumericoSiEsPosible)
    {
        if (string.IsNullOrWhiteSpace(sql) || parameters.Count == 0)
            return sql;

        var clausulas = new List<string>();
        foreach (LegacyCondition condition in group.Conditions)
        {
            if (condition.Type != 0 || string.IsNullOrWhiteSpace(condition.Field))
                continue;

            object? value = BuscarValorConocidoDeDocumento(parameters, condition.Field);
            if (value == null)
                continue;

            string raw = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            string clausula;
            // NumberStyles.Integer rejects a value like "1.5", which then goes through
            // FormatSqlLiteral even in the retry.
            if (forzarNumericoSiEsPosible && condition.DataType != 2 && decimal.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out decimal numeroSinComillas))
            {
                clausula = $"{condition.Field} = {numeroSinComillas.ToString(CultureInfo.InvariantCulture)}";
            }
            else
            {
                clausula = $"{condition.Field} = {FormatSqlLiteral(condition.Field, raw, condition.DataType)}";
            }

            clausulas.Add(clausula);
        }

        if (clausulas.Count == 0)
            return sql;

        var where = string.Join(" AND ", clausulas);
        return InsertWhere(sql, where);
    }

    /// <summary>
    /// Parameter key for the customer or supplier code of the document. It is used only when its
    /// value is a non-empty string.
    /// </summary>
    public const string ClaveTerceroDelDocumento = "__TerceroDelDocumento";

    /// <summary>
    /// Parameter key for the document's type. It is read as an invariant integer in
    /// AplicarPedidoOPresupuesto.
    /// </summary>
    public const string ClaveTipoDelDocumento = "__TipoDelDocumento";

    /// <summary>
    /// Adds "table.CodCliente = code", or CodProveedor for purchase tables, so that a document
    /// number shared by several customers or suppliers picks the right one. It is skipped when a
    /// condition already uses that column, when the table lacks it, or when the column lookup
    /// throws.
    /// </summary>
    private static string AplicarTerceroDelDocumento(string sql, DbConnection connection, LegacyGroup group, IReadOnlyDictionary<string, object?> parameters)
    {
        // Se acota por el tercero del documento solo cuando la consulta ya se
        // acota por el número del documento y no elige el tercero por otra vía.
        if (string.IsNullOrWhiteSpace(sql) ||
            !parameters.TryGetValue(ClaveTerceroDelDocumento, out object? codigo) ||
            codigo is not string tercero || tercero.Length == 0)
            return sql;

        string tabla = ExtractPrimaryTableName(sql);
        if (string.IsNullOrWhiteSpace(tabla))
            return sql;

        // A main table whose name starts with "Com" is treated as a purchase table.
        bool esCompra = tabla.StartsWith("Com", StringComparison.OrdinalIgnoreCase);

        // Only number conditions that actually get a value from parameters count, found by the
        // same lookup AplicarValoresConocidosDeDocumentoActual uses.
        bool acotaPorNumero = group.Conditions.Any(c =>
            c.Type == 0 && EsCampoDeNumeroDeDocumento(c.Field) &&
            BuscarValorConocidoDeDocumento(parameters, c.Field) != null);

        // El encabezado de una compra lleva el número del documento en NumFactura.
        bool acotaCompraPorNumFactura = esCompra && group.Conditions.Any(c =>
            c.Type == 1 && string.Equals(CampoSimple(c.Field), "NumFactura", StringComparison.OrdinalIgnoreCase));

        if (!acotaPorNumero && !acotaCompraPorNumFactura)
            return sql;

        string ataQue = esCompra ? "CodProveedor" : "CodCliente";

        // Any condition on the customer or supplier column, of any type, counts as another way of
        // choosing it.
        if (group.Conditions.Any(c => string.Equals(CampoSimple(c.Field), ataQue, StringComparison.OrdinalIgnoreCase)))
            return sql;

        try
        {
            if (!DbEngineHelper.ObtenerColumnasTabla(connection, tabla).ContainsKey(ataQue))
                return sql;
        }
        catch (Exception ex)
        {
            AddDiagnostic($"Grupo '{group.Name}': no se ha podido mirar si {tabla} tiene {ataQue}: {ex.Message}");
            return sql;
        }

        return InsertWhere(sql, $"{tabla}.{ataQue} = {FormatearValorEnlazado(tercero)}");
    }

    /// <summary>
    /// Restricts the group to orders or to quotes. PedidoOPresupuestoDelImpreso decides from the
    /// document type and the print definition's category, and builds the clause against the group's
    /// own template. The clause is added only when the FROM table has a Pedido column, and a failed
    /// column lookup leaves the SQL unchanged.
    /// </summary>
    private static string AplicarPedidoOPresupuesto(string sql, DbConnection connection, LegacyImpresoDefinition definition, LegacyGroup group, IReadOnlyDictionary<string, object?> parameters)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return sql;

        // El tipo del propio documento, si se conoce, manda sobre la categoría
        // del impreso.
        int? tipoDelDocumento = null;
        // A type that is missing or not an integer is passed on as null.
        if (parameters.TryGetValue(ClaveTipoDelDocumento, out object? tipoPedido) &&
            tipoPedido != null && int.TryParse(Convert.ToString(tipoPedido, CultureInfo.InvariantCulture),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int tipoLeido))
        {
            tipoDelDocumento = tipoLeido;
        }

        PedidoOPresupuestoDelImpreso.Clase queSaca =
            PedidoOPresupuestoDelImpreso.QueSaca(tipoDelDocumento, definition?.Categoria);
        if (queSaca == PedidoOPresupuestoDelImpreso.Clase.NoSeSabe)
            return sql;

        string? tabla = PedidoOPresupuestoDelImpreso.TablaDelFrom(group.FromSql);
        string? condicion = PedidoOPresupuestoDelImpreso.Clausula(
            queSaca, tabla, BuildSql(group), group.Conditions);

        if (tabla == null || condicion == null)
            return sql;

        try
        {
            if (!DbEngineHelper.ObtenerColumnasTabla(connection, tabla).ContainsKey("Pedido"))
            {
                AddDiagnostic($"Grupo '{group.Name}': la tabla {tabla} no tiene la columna {"Pedido"}; no se puede separar pedidos de presupuestos.");
                return sql;
            }
        }
        catch (Exception ex)
        {
            AddDiagnostic($"Grupo '{group.Name}': no se ha podido mirar si {tabla} tiene {"Pedido"}: {ex.Message}");
            return sql;
        }

        // The log records whether the choice came from the printed document's own type or from the
        // print definition.
        AddDiagnostic($"Grupo '{group.Name}': solo {(queSaca == PedidoOPresupuestoDelImpreso.Clase.Pedido ? "pedidos" : "presupuestos")} ({(tipoDelDocumento.HasValue && PedidoOPresupuestoDelImpreso.DelDocumento(tipoDelDocumento.Value) != PedidoOPresupuestoDelImpreso.Clase.NoSeSabe ? "lo es el documento que se imprime" : "lo dice el impreso")}).");
        return InsertWhere(sql, condicion);
    }

    /// <summary>
    /// Returns the trimmed part after the last dot, so "VenAlba.NumFactura" gives "NumFactura" and
    /// null gives "".
    /// </summary>
    private static string CampoSimple(string campo)
    {
        string value = (campo ?? string.Empty).Trim();
        int point = value.LastIndexOf('.');
        return point < 0 ? value : value[(point + 1)..];
    }

    // Campos que LLEVAN el número del documento en sus grupos de datos.
    private static bool EsCampoDeNumeroDeDocumento(string campo)
    {
        string field = CampoSimple(campo);
        return field.Equals("NumAlbaran", StringComparison.OrdinalIgnoreCase) ||
               field.Equals("Numero", StringComparison.OrdinalIgnoreCase) ||
               field.Equals("NumFactura", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The mismatch is recognised only by the message text, in Spanish or in English. Any other
    /// wording skips the retry and goes to the outer catch.
    /// </summary>
    private static bool EsErrorDeTiposDeDatosEnCriterios(Exception ex)
    {
        string message = ex.Message ?? string.Empty;
        return message.Contains("tipos de datos", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("data type mismatch", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each row becomes a case-insensitive dictionary. Every column is stored under its own name
    /// and under "Group.name", and a dotted name also under the part after its last dot. AddValue
    /// keeps the first value stored for a key, so an earlier column wins over a later one with the
    /// same name.
    /// </summary>
    private static List<IReadOnlyDictionary<string, object?>> EjecutarConsultaYRecogerFilas(DbConnection connection, LegacyGroup group, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = 60;
        var list = new List<IReadOnlyDictionary<string, object?>>();
        using DbDataReader? reader = command.ExecuteReader();
        if (reader == null)
        {
            AddDiagnostic($"Grupo '{group.Name}' ({group.Type}): ExecuteReader devolvió null. SQL: {sql}");
            return list;
        }

        int rowCount = 0;
        while (reader.Read())
        {
            var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                object? value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                AddValue(dict, name, value);
                // For a group "LIN" and a column "Precio", the row gets both Precio and
                // LIN.Precio.
                AddValue(dict, group.Name + "." + name, value);
                int point = name.LastIndexOf('.');
                if (point >= 0 && point + 1 < name.Length)
                    AddValue(dict, name[(point + 1)..], value);
            }

            list.Add(dict);
            rowCount++;
            // The count is checked after the row is added, so the list never exceeds
            // MaxRowsDefault.
            if (rowCount >= MaxRowsDefault)
                break;
        }

        // Only the values of the first row go to the log, each cut to 80 characters.
        string columns = list.Count > 0
            ? string.Join(", ", list[0].Select(kv => kv.Key + "=" + TrimForLog(FormatDiagnosticValue(kv.Value), 80)))
            : "<sin filas>";
        AddDiagnostic($"Grupo '{group.Name}' ({group.Type}): filas={list.Count}, campos={columns}, SQL={TrimForLog(sql, 6000)}");

        return list;
    }

    /// <summary>
    /// Tries the exact key first. It then takes the first non-null parameter whose key matches the
    /// full name or the part after the last dot, ignoring case. For example, "VenAlba.Numero" can
    /// match a parameter named "numero".
    /// </summary>
    private static object? BuscarValorConocidoDeDocumento(IReadOnlyDictionary<string, object?> parameters, string fieldName)
    {
        if (parameters.TryGetValue(fieldName, out object? direct) && direct != null)
            return direct;

        string leaf = fieldName.Contains('.')
            ? fieldName.Split('.').Last()
            : fieldName;

        foreach (var parameter in parameters)
        {
            if (parameter.Value == null)
                continue;

            if (string.Equals(parameter.Key, leaf, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(parameter.Key, fieldName, StringComparison.OrdinalIgnoreCase))
            {
                return parameter.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// An ORDER BY already present is kept, so a template's own order wins over the group's order
    /// list. OrdenTrasUnion may rewrite the clause for a UNION query and for the engine in use.
    /// </summary>
    private static string AplicarOrdenDelGrupo(string sql, LegacyGroup group)
    {
        if (string.IsNullOrWhiteSpace(sql) || group.Orders.Count == 0)
            return sql;

        if (IndexOfKeyword(sql, "ORDER BY") >= 0)
            return sql;

        string orderBy = OrdenacionPorDefecto.Clausula(group);
        orderBy = OrdenTrasUnion.Ajustar(sql, orderBy, DbEngineHelper.EsPostgres);
        if (string.IsNullOrWhiteSpace(orderBy))
            return sql;

        return sql.TrimEnd() + " ORDER BY " + orderBy;
    }

    /// <summary>
    /// Dates use a quoted yyyy-MM-dd literal on PostgreSQL and a #MM/dd/yyyy# literal otherwise.
    /// Booleans become 1 or 0, and numbers are written in invariant culture, so a decimal 1.5 gives
    /// 1.5. Anything else is quoted with apostrophes doubled, so a'b becomes 'a''b'.
    /// </summary>
    private static string FormatearValorEnlazado(object? valor)
    {
        if (valor is string text)
            return "'" + text.Replace("'", "''") + "'";
        if (valor is DateTime date)
            return DbEngineHelper.EsPostgres
                ? "'" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'"
                : "#" + date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "#";
        if (valor is bool booleano)
            return booleano ? "1" : "0";
        if (valor is decimal or double or float or int or long or short or byte)
            return Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "0";

        return "'" + (Convert.ToString(valor, CultureInfo.InvariantCulture) ?? string.Empty).Replace("'", "''") + "'";
    }

    /// <summary>
    /// Uses the same lookup as BuscarValorConocidoDeDocumento, but a null value under the exact key
    /// is returned as found. A missing field and a null field therefore both give null.
    /// </summary>
    private static object? GetValueTolerante(IReadOnlyDictionary<string, object?> row, string fieldName)
    {
        if (row.TryGetValue(fieldName, out object? value))
            return value;

        string claveSinAlias = fieldName.Contains('.')
            ? fieldName.Split('.').Last()
            : fieldName;

        foreach (var kv in row)
        {
            if (string.Equals(kv.Key, claveSinAlias, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(kv.Key, fieldName, StringComparison.OrdinalIgnoreCase))
            {
                return kv.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Adds the filters and the order chosen for a listing, read from "__ListadoFiltros" and
    /// "__ListadoOrden". Only entries whose group name matches this group, ignoring case, are used.
    /// Each filter adds its own range through InsertWhere, and a chosen order replaces any ORDER BY
    /// already present.
    /// </summary>
    private static string ApplyRuntimeListOptions(string sql, LegacyGroup group, IReadOnlyDictionary<string, object?> parameters, bool forzarNumericoSiEsPosible = false)
    {
        if (string.IsNullOrWhiteSpace(sql) || parameters.Count == 0)
            return sql;

        foreach (ListadoFiltroAplicado filtro in GetRuntimeFilters(parameters).Where(f => f.HasValue && IsSameGroup(f.GroupName, group.Name)).ToList())
        {
            sql = AddWhereRange(sql, filtro.Field, filtro.FromValue, filtro.ToValue, filtro.DataType, forzarNumericoSiEsPosible);
        }

        if (parameters.TryGetValue("__ListadoOrden", out object? ordenObj) &&
            ordenObj is ListadoOrdenAplicada orden &&
            IsSameGroup(orden.GroupName, group.Name) &&
            !string.IsNullOrWhiteSpace(orden.Field))
        {
            sql = AddOrderBy(sql, orden.Field);
        }

        return sql;
    }

    /// <summary>
    /// Accepts the filters as a list or as any sequence of ListadoFiltroAplicado. Any other object
    /// is ignored.
    /// </summary>
    private static IReadOnlyList<ListadoFiltroAplicado> GetRuntimeFilters(IReadOnlyDictionary<string, object?> parameters)
    {
        if (!parameters.TryGetValue("__ListadoFiltros", out object? raw) || raw == null)
            return Array.Empty<ListadoFiltroAplicado>();

        if (raw is IReadOnlyList<ListadoFiltroAplicado> list)
            return list;

        if (raw is IEnumerable<ListadoFiltroAplicado> enumerable)
            return enumerable.ToList();

        return Array.Empty<ListadoFiltroAplicado>();
    }

    /// <summary>
    /// Null and empty names count as the same group.
    /// </summary>
    private static bool IsSameGroup(string? a, string? b) =>
        string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds "field &gt;= from AND field &lt;= to" and leaves out a blank bound. For example, a
    /// from value of 10 with a blank to value gives "field &gt;= '10'", unless the data type or the
    /// forced numeric rule writes it bare. When BusquedaPorParte returns a pattern, a single LIKE
    /// with apostrophes doubled replaces the range.
    /// </summary>
    private static string AddWhereRange(string sql, string fieldExpression, string fromValue, string toValue, int dataType, bool forzarNumericoSiEsPosible = false)
    {
        string Literal(string valor)
        {
            if (forzarNumericoSiEsPosible &&
                dataType != 2 &&
                decimal.TryParse(valor.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out decimal enteroSinComillas))
            {
                return enteroSinComillas.ToString(CultureInfo.InvariantCulture);
            }
            return FormatSqlLiteral(fieldExpression, valor, dataType);
        }

        if (string.IsNullOrWhiteSpace(fieldExpression))
            return sql;

        string? patronPorParte = BusquedaPorParte.Patron(fromValue, toValue, dataType);
        if (patronPorParte != null)
        {
            return InsertWhere(sql, fieldExpression + " LIKE '" + patronPorParte.Replace("'", "''") + "'");
        }

        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(fromValue))
            parts.Add(fieldExpression + " >= " + Literal(fromValue));
        if (!string.IsNullOrWhiteSpace(toValue))
            parts.Add(fieldExpression + " <= " + Literal(toValue));

        // Both bounds are blank, so the SQL is returned unchanged.
        if (parts.Count == 0)
            return sql;

        string rangePredicate = string.Join(" AND ", parts);

        return InsertWhere(sql, rangePredicate);
    }

    /// <summary>
    /// Runs only for queries that ConsultaQueSumaVentas marks and only when VenFacturas has
    /// NumSerieFactura. Any error in these checks or in building the condition is swallowed and the
    /// SQL is returned unchanged, so this step cannot make a group fail.
    /// </summary>
    private static string DejarFueraLosTicketsSustituidos(string sql, DbConnection connection, LegacyGroup group)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(sql))
                return sql;

            // En las consultas que suman ventas se dejan fuera los tickets ya
            // canjeados por una factura sustitutiva, para no contarlos dos veces.
            if (!ConsultaQueSumaVentas.HayQueDejarFueraLosSustituidos(sql))
                return sql;

            if (!FacturasTienenNumeroOficial(connection))
                return sql;

            string condicion = Tablas.Configuracion.Repositories.AccessSustitucionesRepository
                .CondicionQueDejaFueraLosSustituidos(connection, CampoNumSerieFacturaImpresos);
            if (condicion.Length == 0)
                return sql;

            AddDiagnostic("Grupo '" + group.Name +
                          "': se dejan fuera los tickets ya canjeados por una factura sustitutiva.");
            return InsertWhere(sql, condicion);
        }
        catch (Exception)
        {
            return sql;
        }
    }

    private const string CampoNumSerieFacturaImpresos = "NumSerieFactura";

    /// <summary>
    /// Memorized on the first call for as long as the process runs. Null means the column has not
    /// been checked yet.
    /// </summary>
    private static bool? _facturasTienenNumeroOficial;

    private const string CampoNumFacturaSustitutiva = "NumFacturaSustitutiva";

    /// <summary>
    /// Memorized like _facturasTienenNumeroOficial, but for VenAlba and its substitutive invoice
    /// column.
    /// </summary>
    private static bool? _albaranTieneNumFacturaSustitutiva;

    /// <summary>Si VenFacturas tiene la columna del número de serie oficial.</summary>
    private static bool FacturasTienenNumeroOficial(DbConnection connection)
    {
        if (_facturasTienenNumeroOficial is { } memorizado)
            return memorizado;

        bool tiene = false;
        try
        {
            // The restriction array fixes only the table name, leaving catalog, schema and column
            // open.
            DataTable columnas = connection.GetSchema("Columns", new string?[] { null, null, "VenFacturas", null });
            foreach (DataRow fila in columnas.Rows)
            {
                if (string.Equals(Convert.ToString(fila["COLUMN_NAME"]), CampoNumSerieFacturaImpresos,
                    StringComparison.OrdinalIgnoreCase))
                {
                    tiene = true;
                    break;
                }
            }
        }
        catch (Exception)
        {
            // Base que no se deja mirar: se considera que no la tiene.
        }

        // A failed lookup is memorized as false as well, so it is not retried.
        _facturasTienenNumeroOficial = tiene;
        return tiene;
    }

    /// <summary>
    /// Cuts off ORDER BY, then GROUP BY, adds the condition to the outer WHERE and puts both tails
    /// back. For example, "SELECT * FROM T WHERE A = 1 OR B = 2 ORDER BY C" with "D = 3" gives
    /// "SELECT * FROM T WHERE (A = 1 OR B = 2) AND D = 3 ORDER BY C".
    /// </summary>
    private static string InsertWhere(string sql, string whereText)
    {
        int orderIndex = IndexOfKeyword(sql, "ORDER BY");
        string suffix = string.Empty;
        if (orderIndex >= 0)
        {
            suffix = sql[orderIndex..];
            sql = sql[..orderIndex].TrimEnd();
        }

        // GROUP BY is searched only after ORDER BY has been removed, so the new WHERE lands before
        // both.
        int groupIndex = IndexOfKeyword(sql, "GROUP BY");
        string groupTail = string.Empty;
        if (groupIndex >= 0)
        {
            groupTail = sql[groupIndex..].TrimStart();
            sql = sql[..groupIndex].TrimEnd();
        }

        // A WHERE inside a subquery is not counted, so the outer query gets its own WHERE instead
        // of an AND joined to the subquery. The criteria already there go in parentheses, so an OR
        // among them does not take the new condition into its last term.
        int whereIndex = IndiceDelWhereFueraDeParentesis(sql);
        sql = whereIndex >= 0
            ? sql[..(whereIndex + "WHERE".Length)] + " (" + sql[(whereIndex + "WHERE".Length)..].Trim() + ") AND " + whereText
            : sql + " WHERE " + whereText;

        if (!string.IsNullOrWhiteSpace(groupTail))
            sql = sql + " " + groupTail;

        if (!string.IsNullOrWhiteSpace(suffix))
            sql = sql + " " + suffix;

        return sql;
    }

    /// <summary>
    /// In "SELECT * FROM T WHERE A IN (SELECT B FROM U WHERE C = 1)", the inner WHERE is at depth 1
    /// and is skipped, so the outer one is returned. With no WHERE at depth zero the result is -1.
    /// The text before each match is scanned again from the start.
    /// </summary>
    private static int IndiceDelWhereFueraDeParentesis(string sql)
    {
        // A WHERE counts only when everything before it has balanced parentheses and quotes; a
        // doubled '' toggles twice and leaves the state unchanged. After a UNION the last one
        // counts, the one an appended condition has always joined.
        int indice = -1;
        foreach (Match match in Regex.Matches(sql, @"\bWHERE\b", RegexOptions.IgnoreCase))
        {
            int depth = 0;
            bool enComilla = false;
            for (int i = 0; i < match.Index; i++)
            {
                char c = sql[i];
                if (c == '\'')
                    enComilla = !enComilla;
                else if (!enComilla && c == '(')
                    depth++;
                else if (!enComilla && c == ')')
                    depth--;
            }

            if (depth == 0 && !enComilla)
                indice = match.Index;
        }

        return indice;
    }

    /// <summary>
    /// Everything from an existing ORDER BY to the end is replaced by the new order.
    /// </summary>
    private static string AddOrderBy(string sql, string orderBy)
    {
        if (string.IsNullOrWhiteSpace(orderBy))
            return sql;

        orderBy = OrdenTrasUnion.Ajustar(sql, orderBy, DbEngineHelper.EsPostgres);
        int idx = IndexOfKeyword(sql, "ORDER BY");
        if (idx >= 0)
            return sql[..idx].TrimEnd() + " ORDER BY " + orderBy;
        return sql.TrimEnd() + " ORDER BY " + orderBy;
    }

    private static int IndexOfKeyword(string sql, string keyword) =>
        PalabraClaveDeLaConsulta.Posicion(sql, keyword);

    /// <summary>
    /// A value for DataType 2, or for an expression using Year(, Month( or Day(, is written bare
    /// when it parses as a number, so Year(Fecha) with "2023" gives 2023. For DataType 2, a
    /// non-number that parses as a day-first date becomes a date literal. Everything else is quoted
    /// with apostrophes doubled.
    /// </summary>
    private static string FormatSqlLiteral(string fieldExpression, string value, int dataType)
    {
        string trimmed = (value ?? string.Empty).Trim();
        bool forzarNumerico = fieldExpression.Contains("Year(", StringComparison.OrdinalIgnoreCase) ||
                              fieldExpression.Contains("Month(", StringComparison.OrdinalIgnoreCase) ||
                              fieldExpression.Contains("Day(", StringComparison.OrdinalIgnoreCase);

        // NumberStyles.Any with the current culture accepts group separators and currency symbols.
        // In a culture with comma decimals, "1.234,5" is written back as 1234.5.
        if ((dataType == 2 || forzarNumerico) &&
            decimal.TryParse(trimmed, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal numeric))
        {
            return numeric.ToString(CultureInfo.InvariantCulture);
        }

        if (dataType == 2 && TryParseFechaUsuario(trimmed, out DateTime fecha))
            return DbEngineHelper.EsPostgres
                ? "'" + fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'"
                : "#" + fecha.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "#";

        string escaped = trimmed.Replace("'", "''");
        return "'" + escaped + "'";
    }

    /// <summary>Parse de fecha tal como la escribe quien lanza el listado (días primero).</summary>
    private static bool TryParseFechaUsuario(string trimmed, out DateTime fecha)
    {
        // These day-first formats are tried before the culture's own parse, so a value that fits
        // one of them is never read month-first.
        string[] formatosES = ["dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy",
                               "dd/MM/yy", "d/M/yy", "yyyy-MM-dd"];
        if (DateTime.TryParseExact(trimmed, formatosES, CultureInfo.InvariantCulture,
                                   DateTimeStyles.None, out fecha))
            return true;
        return DateTime.TryParse(trimmed, CultureInfo.CurrentCulture, DateTimeStyles.None, out fecha);
    }

    /// <summary>
    /// Chooses between a filtered and an unfiltered re-read of the failed query's main table,
    /// depending on whether ReglaDelRespaldoDeImpreso lets the whole table be read. Blank SQL, or a
    /// main table that cannot be extracted, gives an empty list.
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, object?>> TryExecuteSimplifiedFallback(
        LegacyGroup group,
        string originalSql,
        Exception originalException,
        IReadOnlyDictionary<string, object?> parameters,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, object?>> currentRows)
    {
        if (string.IsNullOrWhiteSpace(originalSql))
            return Array.Empty<IReadOnlyDictionary<string, object?>>();

        string table = ExtractPrimaryTableName(originalSql);
        if (string.IsNullOrWhiteSpace(table))
            return Array.Empty<IReadOnlyDictionary<string, object?>>();

        // Si la consulta no puede leer la tabla entera, se reintenta con los filtros del grupo.
        if (!ReglaDelRespaldoDeImpreso.PuedeLeerLaTablaEntera(originalSql, group.Conditions))
            return TryExecuteSimplifiedFallbackFiltrado(group, table, parameters, currentRows);

        // Fallback sin condiciones: devuelve todas las filas de la tabla
        return TryExecuteSimplifiedFallbackSinFiltro(group, table);
    }

    /// <summary>Fallback sobre la tabla principal con las condiciones del grupo aplicadas.</summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, object?>> TryExecuteSimplifiedFallbackFiltrado(
        LegacyGroup group,
        string table,
        IReadOnlyDictionary<string, object?> parameters,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, object?>> currentRows)
    {
        // Rebuilds the group's criteria on a plain SELECT * of the main table and tries up to four
        // variants: numbers quoted or bare, with or without the group's order. The first variant
        // that runs is returned. When all of them fail, or the criteria still leave the table
        // unbounded, the result is empty.
        string attemptedSql = string.Empty;
        try
        {
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            // On PostgreSQL the name is matched against the real table names to get their stored
            // casing before quoting. Other engines use the name as given.
            string? actualTabla = DbEngineHelper.EsPostgres
                ? DbEngineHelper.ObtenerNombresTablas(connection).FirstOrDefault(t => t.Equals(table, StringComparison.OrdinalIgnoreCase))
                : null;
            string tablaSql = "SELECT * FROM " + DbEngineHelper.Comillas(actualTabla ?? table);

            string ConstruirSql(bool numerico, bool conOrden)
            {
                string sql = AplicarCondicionesDeEnlace(tablaSql, group, currentRows);
                sql = AplicarValoresConocidosDeDocumentoActual(sql, group, parameters, numerico);
                sql = AplicarTerceroDelDocumento(sql, connection, group, parameters);
                if (conOrden)
                    sql = AplicarOrdenDelGrupo(sql, group);
                // Runtime filters stay quoted in every variant. Only the document values switch
                // with numerico.
                sql = ApplyRuntimeListOptions(sql, group, parameters, false);
                sql = DejarFueraLosTicketsSustituidos(sql, connection, group);
                sql = DbEngineHelper.PrepararSqlDeImpreso(sql, connection, out _);
                return DbEngineHelper.AdaptarSqlDeImpreso(sql);
            }

            attemptedSql = ConstruirSql(numerico: false, conOrden: true);

            // Si aun así la consulta no queda acotada, no se lee la tabla entera.
            if (ReglaDelRespaldoDeImpreso.PuedeLeerLaTablaEntera(ConstruirSql(numerico: false, conOrden: false), Array.Empty<LegacyCondition>()))
            {
                AddDiagnostic($"Grupo '{group.Name}' ({group.Type}): fallback simplificado sin filtro que aplicar: no se lee la tabla entera. SQL={attemptedSql}");
                return Array.Empty<IReadOnlyDictionary<string, object?>>();
            }

            // Distinct drops variants that came out identical, for example when no value is
            // numeric and the bare variants equal the quoted ones.
            string[] attempts = new[]
            {
                attemptedSql,
                ConstruirSql(numerico: true, conOrden: true),
                ConstruirSql(numerico: false, conOrden: false),
                ConstruirSql(numerico: true, conOrden: false)
            }.Distinct(StringComparer.Ordinal).ToArray();

            Exception? lastError = null;
            foreach (string legacySql in attempts)
            {
                attemptedSql = legacySql;
                try
                {
                    var result = EjecutarFallbackYRecogerFilas(connection, group, table, legacySql);
                    AddDiagnostic($"Grupo '{group.Name}' ({group.Type}): fallback simplificado CON filtro OK, tabla={table}, filas={result.Count}, SQL={TrimForLog(legacySql, 4000)}");
                    return result;
                }
                catch (Exception innerEx)
                {
                    lastError = innerEx;
                }
            }

            AddDiagnostic($"Grupo '{group.Name}' ({group.Type}): fallback simplificado CON filtro ERROR {lastError?.GetType().Name}: {lastError?.Message}. SQL={attemptedSql}");
            return Array.Empty<IReadOnlyDictionary<string, object?>>();
        }
        catch (Exception ex)
        {
            AddDiagnostic($"Grupo '{group.Name}' ({group.Type}): fallback simplificado CON filtro ERROR {ex.GetType().Name}: {ex.Message}. SQL={attemptedSql}");
            return Array.Empty<IReadOnlyDictionary<string, object?>>();
        }
    }

    /// <summary>
    /// Reads every row of the main table, up to MaxRowsDefault, on a new connection. Errors are
    /// logged and give an empty list.
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, object?>> TryExecuteSimplifiedFallbackSinFiltro(
        LegacyGroup group,
        string table)
    {
        string attemptedSql = string.Empty;
        try
        {
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            string? actualTabla = DbEngineHelper.EsPostgres
                ? DbEngineHelper.ObtenerNombresTablas(connection)
                    .FirstOrDefault(t => t.Equals(table, StringComparison.OrdinalIgnoreCase))
                : null;

            attemptedSql = "SELECT * FROM " + DbEngineHelper.Comillas(actualTabla ?? table);

            var result = EjecutarFallbackYRecogerFilas(connection, group, table, attemptedSql);
            string columns = result.Count > 0
                ? string.Join(", ", result[0].Select(kv => kv.Key + "=" + TrimForLog(FormatDiagnosticValue(kv.Value), 80)))
                : "<sin filas>";
            AddDiagnostic($"Grupo '{group.Name}' ({group.Type}): fallback simplificado OK, tabla={table}, filas={result.Count}, campos={columns}, SQL={attemptedSql}");
            return result;
        }
        catch (Exception ex)
        {
            AddDiagnostic($"Grupo '{group.Name}' ({group.Type}): fallback simplificado ERROR {ex.GetType().Name}: {ex.Message}. SQL={attemptedSql}");
            return Array.Empty<IReadOnlyDictionary<string, object?>>();
        }
    }

    /// <summary>
    /// Works like EjecutarConsultaYRecogerFilas, except that each value is also keyed
    /// "table.column" and dotted names are not split. It logs nothing, and a reader error reaches
    /// the caller.
    /// </summary>
    private static List<IReadOnlyDictionary<string, object?>> EjecutarFallbackYRecogerFilas(
        DbConnection connection,
        LegacyGroup group,
        string table,
        string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = 60;
        var list = new List<IReadOnlyDictionary<string, object?>>();
        using DbDataReader? reader = command.ExecuteReader();
        if (reader == null) return list;
        int rowCount = 0;
        while (reader.Read())
        {
            var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                object? value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                AddValue(dict, name, value);
                AddValue(dict, group.Name + "." + name, value);
                AddValue(dict, table + "." + name, value);
            }
            list.Add(dict);
            rowCount++;
            if (rowCount >= MaxRowsDefault)
                break;
        }
        return list;
    }

    /// <summary>
    /// Takes the first name after FROM, skipping opening parentheses and taking a bracketed name
    /// whole, so "FROM ((VenAlba INNER JOIN ..." gives "VenAlba". A name that
    /// CleanIdentifierCandidate rejects gives an empty string.
    /// </summary>
    private static string ExtractPrimaryTableName(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return string.Empty;

        int fromIdx = PalabraClaveDeLaConsulta.Posicion(sql, "FROM");
        string searchArea = fromIdx > 0 ? sql.Substring(fromIdx) : sql;
        Match match = Regex.Match(searchArea, @"\bFROM\s+(?:\(\s*)*(?:\[([^\]]+)\]|([A-Za-z0-9_]+))", RegexOptions.IgnoreCase);

        if (!match.Success)
            return string.Empty;

        string value = match.Groups[1].Success
            ? match.Groups[1].Value
            : match.Groups[2].Value;

        value = CleanIdentifierCandidate(value);
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value;
    }

    /// <summary>
    /// Entries past 200 are dropped until ClearDiagnostics runs.
    /// </summary>
    private static void AddDiagnostic(string text)
    {
        if (_diagnostics.Count < 200)
            _diagnostics.Add(text);
    }

    /// <summary>
    /// Blank keys and keys already present are ignored, so the first value stored under a name is
    /// kept.
    /// </summary>
    private static void AddValue(Dictionary<string, object?> row, string key, object? value)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;

        if (row.ContainsKey(key))
            return;

        row[key] = value;
    }

    /// <summary>
    /// True when the link field is NumFactura or NFactura and the SQL mentions VenAlba anywhere,
    /// but does not read FROM VenAlbaLin. The substring test also matches any other table whose
    /// name contains VenAlba.
    /// </summary>
    private static bool EsGrupoDeAlbaranesDeUnaFactura(string sql, LegacyCondition condicion)
    {
        if (!string.Equals(condicion.Field, "NumFactura", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(condicion.Field, "NFactura", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (sql.IndexOf("VenAlba", StringComparison.OrdinalIgnoreCase) < 0)
            return false;

        // El grupo de las lineas de albaran no es el de los albaranes de la factura.
        if (Regex.IsMatch(sql, @"\bFROM\s+\[?VenAlbaLin\]?\b", RegexOptions.IgnoreCase))
            return false;

        return true;
    }

    /// <summary>
    /// Una factura rectificativa que anula el total de la factura sale con
    /// todos los importes de sus lineas de albaran a negativo.
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, object?>> EnNegativoSiEsUnaRectificativaTotal(
        IReadOnlyList<IReadOnlyDictionary<string, object?>> filas,
        LegacyGroup group,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, object?>> currentRows)
    {
        // Only the delivery note line group is changed. Its rows are negated as soon as any
        // current row, from any group, passes NumeroDeLaFacturaRectificadaSiProcede.
        if (filas == null || filas.Count == 0)
            return filas ?? Array.Empty<IReadOnlyDictionary<string, object?>>();

        if (!EsGrupoDeLineasDeAlbaran(group))
            return filas;

        foreach (var current in currentRows)
        {
            if (current.Value == null)
                continue;

            if (NumeroDeLaFacturaRectificadaSiProcede(current.Value).Length == 0)
                continue;

            return LineasDeLaRectificativa.NegarFilas(filas);
        }

        return filas;
    }

    /// <summary>
    /// Searches the FROM text joined by a space to the SELECT text, so the FROM keyword must appear
    /// in one of them. A FromSql without the keyword matches only if SelectSql supplies it.
    /// </summary>
    private static bool EsGrupoDeLineasDeAlbaran(LegacyGroup group) =>
        Regex.IsMatch(
            (group?.FromSql ?? string.Empty) + " " + (group?.SelectSql ?? string.Empty),
            @"\bFROM\s+\[?VenAlbaLin\]?\b",
            RegexOptions.IgnoreCase);

    /// <summary>
    /// El numero de la factura rectificada, pero solo si esta factura es de
    /// verdad una rectificativa total: con un documento relacionado, con un
    /// total distinto de cero y que anula el total registrado de la factura
    /// rectificada.
    /// </summary>
    private static string NumeroDeLaFacturaRectificadaSiProcede(IReadOnlyDictionary<string, object?> filaFactura)
    {
        // Any failed check gives "": no related document, a zero total, an original total that
        // cannot be read, or totals that do not cancel out.
        string rectificada = TextoDeLaFila(filaFactura, "DocRelacionadoEC");
        bool? marcada = MarcaDeLaFila(filaFactura, "Rectificativa");
        if (!LineasDeLaRectificativa.EsUnaRectificativaConOrigen(rectificada, marcada))
            return "";

        decimal total = DecimalDeLaFila(filaFactura, "Total");
        if (total == 0m)
            return "";

        string cliente = TextoDeLaFila(filaFactura, "CliProRelacionadoEC");
        if (cliente.Length == 0)
            cliente = TextoDeLaFila(filaFactura, "CodCliente");

        string seccion = TextoDeLaFila(filaFactura, "Seccion");
        // The original invoice is looked up by its number, and also by customer and section when
        // they are known.
        decimal? cobrado = LeerTotalDeFactura(cliente, rectificada, seccion);
        if (!cobrado.HasValue)
            return "";

        if (!LineasDeLaRectificativa.AnulaLaFacturaEntera(total, cobrado.Value))
            return "";

        return rectificada;
    }

    /// <summary>El total registrado de una factura, para comprobar que la
    /// rectificativa anula la factura entera.</summary>
    private static decimal? LeerTotalDeFactura(string cliente, string numero, string seccion)
    {
        if (string.IsNullOrWhiteSpace(numero))
            return null;

        // Customer "C1", number "120" and an empty section give the key "C1|120|".
        string clave = cliente + "|" + numero + "|" + seccion;
        if (_totalesDeFacturaLeidos.TryGetValue(clave, out decimal? guardado))
            return guardado;

        decimal? leido = null;
        try
        {
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            using var command = connection.CreateCommand();
            // All three values pass through FormatearValorEnlazado as strings, so each becomes a
            // text literal with apostrophes doubled.
            var condiciones = new List<string> { "NumFactura = " + FormatearValorEnlazado(numero) };
            if (cliente.Length > 0)
                condiciones.Add("CodCliente = " + FormatearValorEnlazado(cliente));
            if (seccion.Length > 0)
                condiciones.Add("Seccion = " + FormatearValorEnlazado(seccion));
            command.CommandText = DbEngineHelper.AdaptarSqlDeImpreso(
                "SELECT Total FROM VenFacturas WHERE " + string.Join(" AND ", condiciones));
            object? valor = command.ExecuteScalar();
            // A missing row or a null Total leaves leido null, which means the invoice does not
            // count as a total rectification.
            if (valor != null && valor is not DBNull)
                leido = Convert.ToDecimal(valor, CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            // Sin la factura que anula no se puede comprobar el cuadre: mejor
            // imprimir la rectificativa a positivo que a negativo sin certeza.
        }

        // Stored even when null, so a failed read is not tried again.
        _totalesDeFacturaLeidos[clave] = leido;
        return leido;
    }

    /// <summary>Texto de un campo de la fila, sin espacios a los lados; lo que
    /// no hay sale vacio.</summary>
    private static string TextoDeLaFila(IReadOnlyDictionary<string, object?> fila, string campo)
    {
        object? valor = GetValueTolerante(fila, campo);
        if (valor == null || valor is DBNull)
            return "";
        return (Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "").Trim();
    }

    /// <summary>
    /// A value that is missing, null or cannot be converted gives 0, which
    /// NumeroDeLaFacturaRectificadaSiProcede reads as no total.
    /// </summary>
    private static decimal DecimalDeLaFila(IReadOnlyDictionary<string, object?> fila, string campo)
    {
        object? valor = GetValueTolerante(fila, campo);
        if (valor == null || valor is DBNull)
            return 0m;
        if (valor is decimal numero)
            return numero;
        try
        {
            return Convert.ToDecimal(valor, CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return 0m;
        }
    }

    /// <summary>El campo SiNo sale verdadero, "True" o un numero, no siempre lo
    /// mismo segun quien escribio la fila; lo no reconocible deja la marca sin
    /// fijar, y entonces deciden los demás criterios.</summary>
    private static bool? MarcaDeLaFila(IReadOnlyDictionary<string, object?> fila, string campo)
    {
        object? valor = GetValueTolerante(fila, campo);
        if (valor == null || valor is DBNull)
            return null;
        if (valor is bool marcado)
            return marcado;

        string texto = (Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "").Trim();
        if (texto.Length == 0)
            return null;
        if (string.Equals(texto, "True", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(texto, "S", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(texto, "Sí", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(texto, "Si", StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(texto, "False", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(texto, "N", StringComparison.OrdinalIgnoreCase))
            return false;
        // Any other number counts as set when it is non-zero, so -1 gives true and 0 gives false.
        if (decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal numero))
            return numero != 0m;
        return null;
    }

    /// <summary>Si VenAlba tiene la columna con el número de la factura
    /// sustitutiva.</summary>
    private static bool AlbaranTieneColumnaDeSustitutiva()
    {
        if (_albaranTieneNumFacturaSustitutiva is { } memorizado)
            return memorizado;

        bool tiene = false;
        try
        {
            // Opens its own connection, because its caller AplicarCondicionesDeEnlace has none.
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            DataTable columnas = connection.GetSchema("Columns", new string?[] { null, null, "VenAlba", null });
            foreach (DataRow fila in columnas.Rows)
            {
                if (string.Equals(Convert.ToString(fila["COLUMN_NAME"]), CampoNumFacturaSustitutiva,
                    StringComparison.OrdinalIgnoreCase))
                {
                    tiene = true;
                    break;
                }
            }
        }
        catch (Exception)
        {
            // Base que no se deja mirar: mejor no abrir el predicado.
        }

        // A failed lookup is memorized as false as well.
        _albaranTieneNumFacturaSustitutiva = tiene;
        return tiene;
    }

    /// <summary>
    /// Returns empty when SELECT or FROM is blank after cleaning. Otherwise it adds the missing
    /// keywords and joins the parts with single spaces, so SelectSql "A, B" with FromSql "VenAlba"
    /// gives "SELECT A, B FROM VenAlba".
    /// </summary>
    private static string BuildSql(LegacyGroup group)
    {
        string select = CleanSqlPart(group.SelectSql);
        string from = CleanSqlPart(group.FromSql);
        string groupBy = CleanSqlPart(group.GroupBySql);

        if (string.IsNullOrWhiteSpace(select) || string.IsNullOrWhiteSpace(from))
            return string.Empty;

        if (!StartsWithKeyword(select, "SELECT"))
            select = "SELECT " + select;
        if (!StartsWithKeyword(from, "FROM"))
            from = "FROM " + from;

        string raw = string.Join(" ", new[] { select, from, groupBy }.Where(s => !string.IsNullOrWhiteSpace(s)));
        raw = Regex.Replace(raw, @"\s+", " ").Trim();
        return NormalizeSqlForAccess(raw);
    }

    private static string NormalizeSqlForAccess(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return string.Empty;

        return sql;
    }

    /// <summary>
    /// Only a group whose cleaned name equals an existing table name, ignoring case, gets "SELECT *
    /// FROM" that table with its stored casing. The listed header, body and footer names never get
    /// one.
    /// </summary>
    private static string BuildFallbackSql(DbConnection connection, LegacyGroup group)
    {
        string name = CleanIdentifierCandidate(group.Name);
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;

        if (name.Equals("GENERAL", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("CABECERA", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("CAPSALERA", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("COS", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("PIE", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("PEU", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        string? actualTabla = DbEngineHelper.ObtenerNombresTablas(connection)
            .FirstOrDefault(t => t.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(actualTabla))
            return "SELECT * FROM " + DbEngineHelper.Comillas(actualTabla);

        return string.Empty;
    }

    /// <summary>
    /// Trims spaces and brackets, and rejects any name with characters other than letters, digits,
    /// _ and -. For example, "[VenAlba]" gives "VenAlba" and "dbo.T" gives "".
    /// </summary>
    private static string CleanIdentifierCandidate(string value)
    {
        string cleaned = (value ?? string.Empty).Trim().Trim('[', ']');
        if (cleaned.Length == 0)
            return string.Empty;

        if (cleaned.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_' && ch != '-'))
            return string.Empty;

        return cleaned;
    }

    /// <summary>
    /// Strips trailing semicolons and the quote pairs around the text, then treats the placeholders
    /// "-", NULL, "" and '' as no text.
    /// </summary>
    private static string CleanSqlPart(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        string cleaned = value.Trim().TrimEnd(';').Trim();
        cleaned = StripOuterQuotes(cleaned).Trim().TrimEnd(';').Trim();

        if (cleaned.Equals("-", StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        if (cleaned.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        if (cleaned.Equals("\"\"", StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        if (cleaned.Equals("''", StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        return cleaned;
    }

    /// <summary>
    /// Removes matching outer quote pairs again and again, so "'SELECT A'" wrapped in double quotes
    /// gives SELECT A. Mixed outer quotes stay as they are.
    /// </summary>
    private static string StripOuterQuotes(string value)
    {
        string v = value.Trim();
        bool changed = true;
        while (changed && v.Length >= 2)
        {
            changed = false;
            if ((v[0] == '"' && v[^1] == '"') || (v[0] == '\'' && v[^1] == '\''))
            {
                v = v[1..^1].Trim();
                changed = true;
            }
        }
        return v;
    }

    private static bool StartsWithKeyword(string value, string keyword)
    {
        return value.TrimStart().StartsWith(keyword, StringComparison.OrdinalIgnoreCase);
    }

    private static string TrimForLog(string? value, int max)
    {
        string raw = value ?? string.Empty;
        return raw.Length <= max ? raw : raw[..max] + "...";
    }

    /// <summary>
    /// Keeps null and an empty string apart in the log.
    /// </summary>
    private static string FormatDiagnosticValue(object? value)
    {
        if (value == null)
            return "<null>";
        if (value is string s)
            return string.IsNullOrEmpty(s) ? "<vacío>" : s;

        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "<null>";
    }
}
