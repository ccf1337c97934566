/*
 * Stores and reconciles bank statement data through a connection factory. It covers own bank
 * accounts in CuentasBanc, cost centres, concept rules and aliases, and imported movements in
 * MovimientosBancarios. Each operation resolves the real table and column names case-insensitively
 * and leaves out any column the customer's schema lacks, so the same code runs against schemas
 * that differ. Imported movements start pending. ProponerCoincidencia scores them against rules,
 * aliases, supplier and client names and pending receipts; ConciliarConRecibo,
 * ClasificarMovimiento and DividirMovimiento then post journal entries through the accounting
 * repositories and rewrite the movement row through ActualizarMovimiento. Choices the user
 * confirms are stored back as rules or aliases that later proposals read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Bancos.Services;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.Repositories;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Modules.Proveedores.Repositories;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Bancos.Repositories;

/// <summary>
/// Conciliación bancaria: cuentas bancarias propias, centros de coste, reglas y alias
/// de conciliación, movimientos importados del extracto, propuesta de coincidencia con
/// recibos pendientes y contabilización de los movimientos resueltos.
/// </summary>
public sealed class AccessConciliacionBancariaRepository
{
    /// <summary>
    /// Called once per operation. Every caller opens the connection it gets and disposes it with
    /// using, so the factory has to return a new, unopened connection on each call.
    /// </summary>
    private readonly Func<System.Data.Common.DbConnection> _conexion;

    /// <summary>
    /// Confianza mínima (0-100) para que ConciliarAutomatico resuelva un movimiento sin
    /// intervención del usuario.
    /// </summary>
    public const int UmbralConfianzaAutomatica = 90;

    /// <summary>Identificador de cuenta propia que se escribe en la columna de cuenta de CuentasBanc.</summary>
    private const string CodCuentaPropiaPorDefecto = "1";

    /// <summary>Posibles nombres de la columna clave (la subcuenta) de CuentasBanc.</summary>
    private static readonly string[] AliasPropietarioCuentasBanc = { "CodCliente", "Cliente", "CodigoCliente" };

    // ------------------------------------------------------------------
    // Helpers de esquema
    // ------------------------------------------------------------------

    /// <summary>Escapa un identificador SQL según el motor de la base de datos.</summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// Binds the repository to the company connection of the current session. The other constructor
    /// takes any factory that meets the same contract.
    /// </summary>
    public AccessConciliacionBancariaRepository()
        : this(() => AppSession.CrearConexionEmpresa()) { }

    public AccessConciliacionBancariaRepository(Func<System.Data.Common.DbConnection> conexion)
    {
        _conexion = conexion;
    }

    /// <summary>
    /// Valida que una subcuenta contable exista realmente en el Plan de Cuentas antes de
    /// usarla como cuenta propia del banco.
    /// </summary>
    private static bool ExisteSubcuenta(System.Data.Common.DbConnection cn, string subcuenta)
    {
        // Without a SubCuentas08 table no subcuenta can be confirmed, so GuardarCuentaBanco
        // rejects every save on such a database.
        if (!ExisteTabla(cn, "SubCuentas08")) return false;
        string tabla = ResolverTabla(cn, "SubCuentas08");
        var campos = ObtenerCampos(cn, tabla);
        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            $"SELECT COUNT(*) FROM {C(tabla)} WHERE {C(ResolverCampo(campos, "CodCuenta"))} = {DbEngineHelper.Placeholder(1)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), subcuenta);
        // A null scalar is treated as zero, so any empty result means the subcuenta does not
        // exist.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>Nombre real de una tabla (ignora mayúsculas/minúsculas; devuelve el nombre tal cual si no existe, para que falle luego con un mensaje claro).</summary>
    private static string ResolverTabla(System.Data.Common.DbConnection cn, string nombre)
    {
        // Reads the table list from the database on each call. ExisteTabla followed by
        // ResolverTabla therefore queries it twice.
        return DbEngineHelper.ObtenerNombresTablas(cn)
                   .FirstOrDefault(n => n.Equals(nombre, StringComparison.OrdinalIgnoreCase))
               ?? nombre;
    }

    private static bool ExisteTabla(System.Data.Common.DbConnection cn, string nombre)
    {
        return DbEngineHelper.ObtenerNombresTablas(cn)
            .Any(n => n.Equals(nombre, StringComparison.OrdinalIgnoreCase));
    }

    private static HashSet<string> ObtenerCampos(System.Data.Common.DbConnection cn, string tabla)
    {
        // The set uses a case-insensitive comparer, so Contains and ResolverCampoOpcional match
        // 'iban' against 'IBAN'. GuardarCuentaBanco relies on this for its Contains checks.
        return new HashSet<string>(
            DbEngineHelper.ObtenerColumnasTabla(cn, tabla).Keys,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Igual que <see cref="ResolverCampo"/>, pero sin fallback -- devuelve null si ninguno
    /// de los candidatos existe (para campos que pueden faltar en esquemas viejos).
    /// </summary>
    private static string? ResolverCampoOpcional(HashSet<string> campos, params string[] candidatos)
    {
        // Candidates are tried in the order given and the first that exists wins. With both
        // CodCliente and Cliente present, AliasPropietarioCuentasBanc resolves to CodCliente.
        foreach (var candidato in candidatos)
        {
            // Scans instead of calling Contains so that it can return the schema's own spelling of
            // the column, which is then quoted into the SQL.
            var coincidencia = campos.FirstOrDefault(c => c.Equals(candidato, StringComparison.OrdinalIgnoreCase));
            if (coincidencia != null)
                return coincidencia;
        }
        return null;
    }

    /// <summary>
    /// Nombre real de la primera columna que coincide con alguno de los candidatos. Si
    /// ninguno coincide, devuelve el primer candidato tal cual (para que el SQL falle con
    /// un mensaje claro).
    /// </summary>
    private static string ResolverCampo(HashSet<string> campos, params string[] candidatos)
    {
        // For example, ResolverCampo(campos, "CodRegla") on a table without that column still
        // returns "CodRegla". The statement that uses it then fails in the database and does not
        // silently skip the column.
        return ResolverCampoOpcional(campos, candidatos) ?? candidatos.First();
    }

    /// <summary>Añade la pareja columna/valor a un INSERT solo si ese campo existe realmente en el esquema del cliente.</summary>
    private static void AddInsertIfExists(HashSet<string> campos, List<string> columnas, List<object> valores, string campo, object? valor)
    {
        // Columns and values are appended in step. The position of each value in valores therefore
        // equals the placeholder number 1..n that the INSERT builders generate with
        // Enumerable.Range.
        string? real = ResolverCampoOpcional(campos, campo);
        if (real == null) return;
        columnas.Add(C(real));
        // A null value is sent as DBNull.Value, because a parameter holding DBNull is what writes
        // SQL NULL.
        valores.Add(valor ?? DBNull.Value);
    }

    /// <summary>Añade "campo = valor" a un UPDATE solo si ese campo existe realmente en el esquema del cliente.</summary>
    private static void AddSetIfExists(HashSet<string> campos, List<string> sets, List<object> valores, string campo, object? valor)
    {
        string? real = ResolverCampoOpcional(campos, campo);
        if (real == null) return;
        // The placeholder number is valores.Count + 1, taken before the Add, so the SET clauses
        // are numbered 1, 2, 3 in call order. Callers then append the key value last and use
        // valores.Count as the WHERE placeholder.
        sets.Add($"{C(real)} = {DbEngineHelper.Placeholder(valores.Count + 1)}");
        valores.Add(valor ?? DBNull.Value);
    }

    /// <summary>Normaliza texto para comparar conceptos del banco (sin tildes, mayúsculas).</summary>
    internal static string Normalizar(string? texto)
    {
        // Null, empty and whitespace-only text all become "". Every caller that searches with
        // Contains checks for blank patterns first, because every string contains "".
        if (string.IsNullOrWhiteSpace(texto)) return string.Empty;
        // FormD splits accented capitals into a base letter plus a combining mark: 'Ó' becomes 'O'
        // plus an accent, and 'Ñ' becomes 'N' plus a tilde. The loop drops those marks, so "Óptica
        // Núcleo" ends up as "OPTICA NUCLEO".
        string sinTildes = texto.Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (char c in sinTildes)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        // Recomposes whatever remains so the result compares ordinally with other normalised
        // strings.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Punto de traza de las operaciones sobre cuentas bancarias (no escribe nada).</summary>
    private static void TrazaCuentasBanco(string mensaje)
    {
    }

    // ------------------------------------------------------------------
    // Cuentas bancarias propias
    // ------------------------------------------------------------------

    public List<CuentaBancoPropia> ObtenerCuentasBanco()
    {
        using var cn = _conexion();
        cn.Open();

        // A database without CuentasBanc yields an empty list, not an error. Callers that look up
        // one account in it then throw their own "not found" message.
        if (!ExisteTabla(cn, "CuentasBanc"))
        {
            TrazaCuentasBanco("ObtenerCuentasBanco: la tabla 'CuentasBanc' NO existe en esta base de datos -- se devuelve lista vacía.");
            return new List<CuentaBancoPropia>();
        }

        string tabla = ResolverTabla(cn, "CuentasBanc");
        var campos = ObtenerCampos(cn, tabla);
        // Falls back to "CodCliente" when none of the aliases exist. In that case the ORDER BY
        // fails in the database and no rows are returned.
        string campoPropietario = ResolverCampo(campos, AliasPropietarioCuentasBanc);
        string? campoDescripcion = ResolverCampoOpcional(campos, "Descripcion");
        string? campoIban = ResolverCampoOpcional(campos, "IBAN");
        // Description, IBAN and Activa are optional. A missing column becomes an empty string, or
        // true for Activa, in every returned account.
        string? campoActiva = ResolverCampoOpcional(campos, "Activa");
        TrazaCuentasBanco($"ObtenerCuentasBanco: tabla resuelta='{tabla}', campoPropietario resuelto='{campoPropietario}' (candidatos: {string.Join("/", AliasPropietarioCuentasBanc)}), campoActiva={(campoActiva == null ? "(no existe -- se asume Activa=true para todas)" : "'" + campoActiva + "'")}.");

        using var cmd = cn.CreateCommand();
        // Uses SELECT * and reads the columns by their resolved names, so extra columns in the
        // customer's table do no harm.
        cmd.CommandText =
            $"SELECT * FROM {C(tabla)} ORDER BY {C(campoPropietario)}";
        using var rd = cmd.ExecuteReader();
        var lista = new List<CuentaBancoPropia>();
        int filas = 0;
        while (rd.Read())
        {
            filas++;
            // En esta tabla la propia columna clave ES la subcuenta contable, así que se
            // usa tanto como código de la cuenta bancaria como subcuenta (CodCuenta).
            string codPropietario = GetString(rd, campoPropietario);
            // Only keys that start with "57" are treated as own bank accounts; the comparison is
            // ordinal and exact. A row keyed "4300001" is read and counted but skipped.
            bool esCuentaPropia = codPropietario.StartsWith("57", StringComparison.Ordinal);
            // With no Activa column every account is active. With one, a NULL cell also reads as
            // true through GetBool's default.
            bool activa = campoActiva == null || GetBool(rd, campoActiva, true);
            TrazaCuentasBanco($"ObtenerCuentasBanco: fila {filas} -- {campoPropietario}='{codPropietario}' (empieza por '57'={esCuentaPropia}), Activa={activa}{(campoActiva == null ? " [campo Activa no existe, valor por defecto]" : "")}.");
            if (!esCuentaPropia)
                continue; // solo las cuentas de Tesorería/Bancos
            // The same key fills both CodCuentaBanco and CodCuenta, so CodCuenta is never empty
            // for a returned account.
            lista.Add(new CuentaBancoPropia
            {
                CodCuentaBanco = codPropietario,
                Descripcion = campoDescripcion == null ? "" : GetString(rd, campoDescripcion),
                CodCuenta = codPropietario,
                Iban = campoIban == null ? "" : GetString(rd, campoIban),
                Activa = activa,
            });
        }
        TrazaCuentasBanco($"ObtenerCuentasBanco: {filas} fila(s) leída(s) en total de '{tabla}', {lista.Count} pasan el filtro de cuenta propia ('57...'). Esta lista es ANTES de que cada ventana aplique su propio filtro de Activa.");
        return lista;
    }

    /// <summary>
    /// Guarda (alta o edición) una cuenta bancaria propia. Valida que la subcuenta indicada
    /// exista realmente en el Plan de Cuentas (ver ExisteSubcuenta). En esta tabla la
    /// propia subcuenta es la clave.
    /// </summary>
    public void GuardarCuentaBanco(CuentaBancoPropia cuenta, bool esNueva)
    {
        // Validation runs before any connection is opened, so a blank or non-"57" code never
        // reaches the database.
        if (string.IsNullOrWhiteSpace(cuenta.CodCuentaBanco))
            throw new InvalidOperationException("Indica la subcuenta contable de Bancos (572...).");
        string subcuenta = cuenta.CodCuentaBanco.Trim();
        // The value is trimmed before the prefix check. " 5720001 " passes as "5720001", while
        // "4300001" is rejected with the Treasury/Banks message.
        if (!subcuenta.StartsWith("57", StringComparison.Ordinal))
            throw new InvalidOperationException("La subcuenta debe pertenecer al grupo de Tesorería/Bancos (572...).");

        using var cn = _conexion();
        cn.Open();

        // The Plan de Cuentas check comes before the CuentasBanc lookup, so a missing subcuenta is
        // reported even when the CuentasBanc table is absent.
        if (!ExisteSubcuenta(cn, subcuenta))
            throw new InvalidOperationException(
                $"La subcuenta '{subcuenta}' no existe en el Plan de Cuentas. Dala de alta ahí primero.");

        if (!ExisteTabla(cn, "CuentasBanc"))
            throw new InvalidOperationException("No se ha encontrado la tabla 'CuentasBanc' en esta base de datos.");
        string tabla = ResolverTabla(cn, "CuentasBanc");
        var campos = ObtenerCampos(cn, tabla);
        string campoPropietario = ResolverCampo(campos, AliasPropietarioCuentasBanc);

        // The existence check filters on the subcuenta and, where the table has a CodCuenta/Cuenta
        // column, also on CodCuentaPropiaPorDefecto, matching the WHERE clause of the UPDATE
        // below.
        bool existe = ExisteFilaCuentasBanc(cn, tabla, campoPropietario, subcuenta);
        TrazaCuentasBanco($"GuardarCuentaBanco: subcuenta='{subcuenta}', esNueva={esNueva}, ¿existe ya fila en '{tabla}'?={existe}, campoPropietario='{campoPropietario}'.");
        if (esNueva && existe)
            throw new InvalidOperationException(
                $"Ya existe una cuenta bancaria propia para la subcuenta '{subcuenta}'.");

        // The branch follows what the table actually holds, not esNueva. An edit whose row no
        // longer exists is inserted again.
        if (existe)
        {
            // Las columnas que no existan en el esquema del cliente se saltan.
            var sets = new List<string>();
            var valoresUpd = new List<object>();
            AddSetIfExists(campos, sets, valoresUpd, "Descripcion", cuenta.Descripcion.Trim());
            AddSetIfExists(campos, sets, valoresUpd, "IBAN", cuenta.Iban.Trim());
            AddSetIfExists(campos, sets, valoresUpd, "Activa", cuenta.Activa);
            // An UPDATE with an empty SET list would be invalid SQL, so a table without
            // Descripcion, IBAN or Activa leaves the row as it is.
            if (sets.Count == 0) { TrazaCuentasBanco("GuardarCuentaBanco: UPDATE con 0 columnas que cambiar -- no se ejecuta nada."); return; }
            // The key goes after the SET values. With all three columns present, SET uses
            // placeholders 1 to 3, the subcuenta is 4 and the optional account filter below is 5.
            valoresUpd.Add(subcuenta);
            string sql = $"UPDATE {C(tabla)} SET {string.Join(", ", sets)} WHERE {C(campoPropietario)} = {DbEngineHelper.Placeholder(valoresUpd.Count)}";
            string? campoCuenta = ResolverCampoOpcional(campos, "CodCuenta", "Cuenta");
            if (campoCuenta != null)
            {
                valoresUpd.Add(CodCuentaPropiaPorDefecto);
                sql += $" AND {C(campoCuenta)} = {DbEngineHelper.Placeholder(valoresUpd.Count)}";
            }
            Ejecutar(cn, sql, valoresUpd);
            TrazaCuentasBanco($"GuardarCuentaBanco: UPDATE ejecutado sobre '{tabla}' para {campoPropietario}='{subcuenta}' (Activa={cuenta.Activa}).");
        }
        else
        {
            var columnas = new List<string>();
            var valores = new List<object>();
            // La subcuenta va en la primera columna clave que exista de las posibles.
            AddInsertIfExists(campos, columnas, valores, "CodCliente", subcuenta);
            if (!campos.Contains("CodCliente"))
                AddInsertIfExists(campos, columnas, valores, "Cliente", subcuenta);
            if (!campos.Contains("CodCliente") && !campos.Contains("Cliente"))
                AddInsertIfExists(campos, columnas, valores, "CodigoCliente", subcuenta);
            // The account column gets CodCuentaPropiaPorDefecto. CodCuenta takes priority over
            // Cuenta, so the row matches the filter that ExisteFilaCuentasBanc and the UPDATE
            // apply.
            AddInsertIfExists(campos, columnas, valores, "CodCuenta", CodCuentaPropiaPorDefecto);
            if (!campos.Contains("CodCuenta"))
                AddInsertIfExists(campos, columnas, valores, "Cuenta", CodCuentaPropiaPorDefecto);
            AddInsertIfExists(campos, columnas, valores, "Descripcion", cuenta.Descripcion.Trim());
            AddInsertIfExists(campos, columnas, valores, "IBAN", cuenta.Iban.Trim());
            AddInsertIfExists(campos, columnas, valores, "Activa", cuenta.Activa);
            // Placeholders run from 1 to the number of columns actually present. A table with all
            // six columns gets six markers, one with only the key gets one.
            string sql = $"INSERT INTO {C(tabla)} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", Enumerable.Range(1, valores.Count).Select(DbEngineHelper.Placeholder))})";
            Ejecutar(cn, sql, valores);
            TrazaCuentasBanco($"GuardarCuentaBanco: INSERT ejecutado en '{tabla}' -- columnas=[{string.Join(", ", columnas)}], subcuenta='{subcuenta}', Activa={cuenta.Activa}.");
        }
    }

    /// <summary>
    /// "Borra" una cuenta bancaria poniéndola inactiva (Activa = false); la fila se conserva.
    /// </summary>
    public void EliminarCuentaBanco(string codCuentaBanco)
    {
        // The lookup goes through ObtenerCuentasBanco, so only keys starting with "57" can be
        // found. An unknown code returns without doing anything.
        var cuenta = ObtenerCuentasBanco().FirstOrDefault(c => c.CodCuentaBanco.Equals(codCuentaBanco, StringComparison.OrdinalIgnoreCase));
        if (cuenta == null) return;
        cuenta.Activa = false;
        // The row exists, so GuardarCuentaBanco takes its UPDATE path and rewrites Descripcion,
        // IBAN and Activa. The inactive flag persists only where the table has an Activa column.
        GuardarCuentaBanco(cuenta, false);
    }

    /// <summary>
    /// ¿Existe ya una cuenta bancaria propia con ese identificador? Si la tabla tiene
    /// columna de cuenta, además se filtra por la cuenta propia ("1").
    /// </summary>
    private static bool ExisteFilaCuentasBanc(System.Data.Common.DbConnection cn, string tabla, string campoPropietario, string codigo)
    {
        // Re-reads the column list itself, so it can be called with nothing more than a table name
        // and key column.
        string? campoCuenta = ResolverCampoOpcional(ObtenerCampos(cn, tabla), "CodCuenta", "Cuenta");
        string sql =
            $"SELECT COUNT(*) FROM {C(tabla)} WHERE {C(campoPropietario)} = {DbEngineHelper.Placeholder(1)}";
        var valores = new List<object> { codigo };
        if (campoCuenta != null)
        {
            // The second placeholder is added only when the table has an account column, keeping
            // the parameter count equal to the markers in the SQL.
            sql += $" AND {C(campoCuenta)} = {DbEngineHelper.Placeholder(2)}";
            valores.Add(CodCuentaPropiaPorDefecto);
        }
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < valores.Count; i++)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), valores[i]);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
    }

    // ------------------------------------------------------------------
    // Centros de coste
    // ------------------------------------------------------------------

    public List<CentroCoste> ObtenerCentrosCoste()
    {
        using var cn = _conexion();
        cn.Open();

        // No CentrosCoste table yields an empty list.
        if (!ExisteTabla(cn, "CentrosCoste"))
            return new List<CentroCoste>();

        string tabla = ResolverTabla(cn, "CentrosCoste");
        var campos = ObtenerCampos(cn, tabla);

        string sql = $"SELECT * FROM {C(tabla)} ORDER BY {C(ResolverCampo(campos, "CodCentroCoste"))}";
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;

        using var rd = cmd.ExecuteReader();
        var lista = new List<CentroCoste>();
        while (rd.Read())
        {
            // Values are read by their canonical names. A missing column gives "" or the default
            // instead of an exception, and Activo defaults to true when absent or NULL.
            lista.Add(new CentroCoste
            {
                CodCentroCoste = GetString(rd, "CodCentroCoste"),
                Descripcion = GetString(rd, "Descripcion"),
                Activo = GetBool(rd, "Activo", true),
            });
        }
        return lista;
    }

    // ------------------------------------------------------------------
    // Reglas de conciliación
    // ------------------------------------------------------------------

    public List<ReglaConciliacion> ObtenerReglas()
    {
        using var cn = _conexion();
        cn.Open();

        if (!ExisteTabla(cn, "ReglasConciliacion"))
            return new List<ReglaConciliacion>();

        string tabla = ResolverTabla(cn, "ReglasConciliacion");
        var campos = ObtenerCampos(cn, tabla);

        // The ORDER BY matters. ProponerCoincidencia takes the first active rule whose pattern
        // appears in the concept, so when patterns overlap the rule with the lowest CodRegla wins.
        string sql = $"SELECT * FROM {C(tabla)} ORDER BY {C(ResolverCampo(campos, "CodRegla"))}";
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;

        using var rd = cmd.ExecuteReader();
        var lista = new List<ReglaConciliacion>();
        while (rd.Read())
        {
            // ConciliarAutomatico defaults to false and Activa to true, so a table without those
            // columns yields active rules that never resolve movements on their own.
            lista.Add(new ReglaConciliacion
            {
                CodRegla = GetInt(rd, "CodRegla"),
                PatronConcepto = GetString(rd, "PatronConcepto"),
                TipoMovimiento = GetString(rd, "TipoMovimiento"),
                CodCuenta = GetString(rd, "CodCuenta"),
                CodCentroCoste = GetString(rd, "CodCentroCoste"),
                ConciliarAutomatico = GetBool(rd, "ConciliarAutomatico", false),
                Activa = GetBool(rd, "Activa", true),
            });
        }
        return lista;
    }

    /// <summary>Alta o edición de una regla. Devuelve el CodRegla resultante.</summary>
    public int GuardarRegla(ReglaConciliacion regla)
    {
        using var cn = _conexion();
        cn.Open();
        string tabla = ResolverTabla(cn, "ReglasConciliacion");
        var campos = ObtenerCampos(cn, tabla);

        // A CodRegla of zero or less marks a new rule. The code is assigned as MAX+1 and written
        // back onto the passed object, which the method also returns.
        if (regla.CodRegla <= 0)
        {
            // For example, existing rules 1, 2 and 7 give the new rule code 8. An empty table
            // gives 1.
            regla.CodRegla = SiguienteCodigo(cn, tabla, ResolverCampo(campos, "CodRegla"));
            var columnas = new List<string>();
            var valores = new List<object>();
            AddInsertIfExists(campos, columnas, valores, "CodRegla", regla.CodRegla);
            AddInsertIfExists(campos, columnas, valores, "PatronConcepto", regla.PatronConcepto.Trim());
            AddInsertIfExists(campos, columnas, valores, "TipoMovimiento", regla.TipoMovimiento.Trim());
            AddInsertIfExists(campos, columnas, valores, "CodCuenta", regla.CodCuenta.Trim());
            AddInsertIfExists(campos, columnas, valores, "CodCentroCoste", regla.CodCentroCoste.Trim());
            AddInsertIfExists(campos, columnas, valores, "ConciliarAutomatico", regla.ConciliarAutomatico);
            AddInsertIfExists(campos, columnas, valores, "Activa", regla.Activa);
            string sql = $"INSERT INTO {C(tabla)} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", Enumerable.Range(1, valores.Count).Select(DbEngineHelper.Placeholder))})";
            Ejecutar(cn, sql, valores);
        }
        else
        {
            var sets = new List<string>();
            var valores = new List<object>();
            AddSetIfExists(campos, sets, valores, "PatronConcepto", regla.PatronConcepto.Trim());
            AddSetIfExists(campos, sets, valores, "TipoMovimiento", regla.TipoMovimiento.Trim());
            AddSetIfExists(campos, sets, valores, "CodCuenta", regla.CodCuenta.Trim());
            AddSetIfExists(campos, sets, valores, "CodCentroCoste", regla.CodCentroCoste.Trim());
            AddSetIfExists(campos, sets, valores, "ConciliarAutomatico", regla.ConciliarAutomatico);
            AddSetIfExists(campos, sets, valores, "Activa", regla.Activa);
            // The key is appended after the SET values, so its placeholder number is the final
            // count of valores.
            valores.Add(regla.CodRegla);
            string sql = $"UPDATE {C(tabla)} SET {string.Join(", ", sets)} WHERE {C(ResolverCampo(campos, "CodRegla"))} = {DbEngineHelper.Placeholder(valores.Count)}";
            Ejecutar(cn, sql, valores);
        }

        return regla.CodRegla;
    }

    public void EliminarRegla(int codRegla)
    {
        using var cn = _conexion();
        cn.Open();
        string tabla = ResolverTabla(cn, "ReglasConciliacion");
        var campos = ObtenerCampos(cn, tabla);
        // This is a physical DELETE, unlike EliminarCuentaBanco, which only deactivates the
        // account.
        string sql = $"DELETE FROM {C(tabla)} WHERE {C(ResolverCampo(campos, "CodRegla"))} = {DbEngineHelper.Placeholder(1)}";
        Ejecutar(cn, sql, new List<object> { codRegla });
    }

    /// <summary>
    /// Aprendizaje: crea o actualiza la regla de este mismo concepto con los valores que el
    /// usuario acaba de elegir (cuenta, tipo, centro de coste), para que las próximas
    /// importaciones de este concepto se propongan solas.
    /// </summary>
    private void CrearOActualizarReglaDesdeClasificacion(System.Data.Common.DbConnection cn, string patronConcepto, string tipoMovimiento, string codCuenta, string codCentroCoste)
    {
        // Returns silently when the rules table is missing or the concept is blank, so a
        // classification can complete on databases without rules.
        if (!ExisteTabla(cn, "ReglasConciliacion") || string.IsNullOrWhiteSpace(patronConcepto)) return;
        string tabla = ResolverTabla(cn, "ReglasConciliacion");
        var campos = ObtenerCampos(cn, tabla);
        string campoPatron = ResolverCampo(campos, "PatronConcepto");

        // Looks for a rule whose stored pattern equals the concept exactly as passed, without
        // normalisation. Any case folding depends on the database's own comparison.
        string sqlBuscar = $"SELECT {C(ResolverCampo(campos, "CodRegla"))} FROM {C(tabla)} WHERE {C(campoPatron)} = {DbEngineHelper.Placeholder(1)}";
        using var cmdBuscar = cn.CreateCommand();
        cmdBuscar.CommandText = sqlBuscar;
        DbEngineHelper.AgregarParametro(cmdBuscar, DbEngineHelper.NombreParametro(1), patronConcepto);
        // ExecuteScalar returns the first column of the first row. If several rules share the
        // pattern, only one of them is updated.
        object? existente = cmdBuscar.ExecuteScalar();

        if (existente != null && existente != DBNull.Value)
        {
            var sets = new List<string>();
            var valores = new List<object>();
            // An update only changes type, account and cost centre. ConciliarAutomatico and Activa
            // keep whatever the user set on that rule.
            AddSetIfExists(campos, sets, valores, "TipoMovimiento", tipoMovimiento);
            AddSetIfExists(campos, sets, valores, "CodCuenta", codCuenta);
            AddSetIfExists(campos, sets, valores, "CodCentroCoste", codCentroCoste);
            // Sin columnas que cambiar, "UPDATE ... SET WHERE" no sería SQL válido.
            if (sets.Count == 0) return;
            valores.Add(Convert.ToInt32(existente, CultureInfo.InvariantCulture));
            string sqlUpd = $"UPDATE {C(tabla)} SET {string.Join(", ", sets)} WHERE {C(ResolverCampo(campos, "CodRegla"))} = {DbEngineHelper.Placeholder(valores.Count)}";
            Ejecutar(cn, sqlUpd, valores);
            return;
        }

        // Si ya hay alguna regla activa que case con este mismo concepto, no se crea otra
        // que la eclipse.
        string conceptoNorm = Normalizar(patronConcepto);
        // ObtenerReglas opens its own connection from the factory while cn is still open.
        if (ObtenerReglas().Any(r => r.Activa && !string.IsNullOrWhiteSpace(r.PatronConcepto)
                                     && conceptoNorm.Contains(Normalizar(r.PatronConcepto), StringComparison.Ordinal)))
            return;

        int codRegla = SiguienteCodigo(cn, tabla, ResolverCampo(campos, "CodRegla"));
        var columnas = new List<string>();
        var valoresIns = new List<object>();
        AddInsertIfExists(campos, columnas, valoresIns, "CodRegla", codRegla);
        AddInsertIfExists(campos, columnas, valoresIns, "PatronConcepto", patronConcepto);
        AddInsertIfExists(campos, columnas, valoresIns, "TipoMovimiento", tipoMovimiento);
        AddInsertIfExists(campos, columnas, valoresIns, "CodCuenta", codCuenta);
        AddInsertIfExists(campos, columnas, valoresIns, "CodCentroCoste", codCentroCoste);
        // Learned rules are created active but never automatic, so ConciliarAutomatico does not
        // act on them until a user turns the flag on.
        AddInsertIfExists(campos, columnas, valoresIns, "ConciliarAutomatico", false);
        AddInsertIfExists(campos, columnas, valoresIns, "Activa", true);
        string sqlIns = $"INSERT INTO {C(tabla)} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", Enumerable.Range(1, valoresIns.Count).Select(DbEngineHelper.Placeholder))})";
        Ejecutar(cn, sqlIns, valoresIns);
    }

    // ------------------------------------------------------------------
    // Aliases de conciliación (concepto -> tercero conocido)
    // ------------------------------------------------------------------

    public List<AliasConciliacion> ObtenerAlias()
    {
        using var cn = _conexion();
        cn.Open();

        if (!ExisteTabla(cn, "AliasConciliacion"))
            return new List<AliasConciliacion>();

        string tabla = ResolverTabla(cn, "AliasConciliacion");
        var campos = ObtenerCampos(cn, tabla);

        // Aliases are read in CodAlias order. ProponerCoincidencia uses the first active alias
        // whose pattern appears in the concept.
        string sql = $"SELECT * FROM {C(tabla)} ORDER BY {C(ResolverCampo(campos, "CodAlias"))}";
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;

        using var rd = cmd.ExecuteReader();
        var lista = new List<AliasConciliacion>();
        while (rd.Read())
        {
            // EsCliente defaults to false, so an alias read without that column is treated as a
            // supplier alias.
            lista.Add(new AliasConciliacion
            {
                CodAlias = GetInt(rd, "CodAlias"),
                PatronConcepto = GetString(rd, "PatronConcepto"),
                EsCliente = GetBool(rd, "EsCliente", false),
                CodTercero = GetString(rd, "CodTercero"),
                NombreTercero = GetString(rd, "NombreTercero"),
                Activa = GetBool(rd, "Activa", true),
            });
        }
        return lista;
    }

    /// <summary>Alta o edición de un alias de conciliación. Devuelve el CodAlias resultante.</summary>
    public int GuardarAlias(AliasConciliacion alias)
    {
        using var cn = _conexion();
        cn.Open();
        string tabla = ResolverTabla(cn, "AliasConciliacion");
        var campos = ObtenerCampos(cn, tabla);

        // Same scheme as GuardarRegla: a code of zero or less means new, gets MAX+1 and is written
        // back to the object.
        if (alias.CodAlias <= 0)
        {
            alias.CodAlias = SiguienteCodigo(cn, tabla, ResolverCampo(campos, "CodAlias"));
            var columnas = new List<string>();
            var valores = new List<object>();
            AddInsertIfExists(campos, columnas, valores, "CodAlias", alias.CodAlias);
            AddInsertIfExists(campos, columnas, valores, "PatronConcepto", alias.PatronConcepto.Trim());
            AddInsertIfExists(campos, columnas, valores, "EsCliente", alias.EsCliente);
            AddInsertIfExists(campos, columnas, valores, "CodTercero", alias.CodTercero.Trim());
            AddInsertIfExists(campos, columnas, valores, "NombreTercero", alias.NombreTercero.Trim());
            AddInsertIfExists(campos, columnas, valores, "Activa", alias.Activa);
            string sql = $"INSERT INTO {C(tabla)} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", Enumerable.Range(1, valores.Count).Select(DbEngineHelper.Placeholder))})";
            Ejecutar(cn, sql, valores);
        }
        else
        {
            var sets = new List<string>();
            var valores = new List<object>();
            AddSetIfExists(campos, sets, valores, "PatronConcepto", alias.PatronConcepto.Trim());
            AddSetIfExists(campos, sets, valores, "EsCliente", alias.EsCliente);
            AddSetIfExists(campos, sets, valores, "CodTercero", alias.CodTercero.Trim());
            AddSetIfExists(campos, sets, valores, "NombreTercero", alias.NombreTercero.Trim());
            AddSetIfExists(campos, sets, valores, "Activa", alias.Activa);
            valores.Add(alias.CodAlias);
            string sql = $"UPDATE {C(tabla)} SET {string.Join(", ", sets)} WHERE {C(ResolverCampo(campos, "CodAlias"))} = {DbEngineHelper.Placeholder(valores.Count)}";
            Ejecutar(cn, sql, valores);
        }

        return alias.CodAlias;
    }

    public void EliminarAlias(int codAlias)
    {
        using var cn = _conexion();
        cn.Open();
        string tabla = ResolverTabla(cn, "AliasConciliacion");
        var campos = ObtenerCampos(cn, tabla);
        // Aliases are deleted physically.
        string sql = $"DELETE FROM {C(tabla)} WHERE {C(ResolverCampo(campos, "CodAlias"))} = {DbEngineHelper.Placeholder(1)}";
        Ejecutar(cn, sql, new List<object> { codAlias });
    }

    /// <summary>
    /// Misma idea que <see cref="CrearOActualizarReglaDesdeClasificacion"/>, pero para un
    /// movimiento ya conciliado con un recibo (ver <see cref="ConciliarConRecibo"/>): guarda
    /// el alias concepto->tercero, así las próximas importaciones de ese concepto proponen
    /// el mismo tercero aunque su nombre no aparezca en el concepto del banco.
    /// </summary>
    private void CrearOActualizarAliasDesdeConciliacion(string concepto, bool esCliente, string codTercero, string nombreTercero)
    {
        // A blank concept or party code returns before any connection is opened.
        if (string.IsNullOrWhiteSpace(concepto) || string.IsNullOrWhiteSpace(codTercero)) return;

        using var cn = _conexion();
        cn.Open();
        if (!ExisteTabla(cn, "AliasConciliacion")) return;
        string tabla = ResolverTabla(cn, "AliasConciliacion");
        var campos = ObtenerCampos(cn, tabla);
        string campoPatron = ResolverCampo(campos, "PatronConcepto");
        // The search key is pattern plus side, so one concept can hold one client alias and one
        // supplier alias at the same time.
        string campoEsCliente = ResolverCampo(campos, "EsCliente");

        // The pattern is stored trimmed but not normalised. Matching later normalises both the
        // concept and the stored pattern.
        string patron = concepto.Trim();
        string sqlBuscar =
            $"SELECT {C(ResolverCampo(campos, "CodAlias"))} FROM {C(tabla)} " +
            $"WHERE {C(campoPatron)} = {DbEngineHelper.Placeholder(1)} AND {C(campoEsCliente)} = {DbEngineHelper.Placeholder(2)}";
        using var cmdBuscar = cn.CreateCommand();
        cmdBuscar.CommandText = sqlBuscar;
        DbEngineHelper.AgregarParametro(cmdBuscar, DbEngineHelper.NombreParametro(1), patron);
        DbEngineHelper.AgregarParametro(cmdBuscar, DbEngineHelper.NombreParametro(2), esCliente);
        object? existente = cmdBuscar.ExecuteScalar();

        if (existente != null && existente != DBNull.Value)
        {
            // Sin columnas que cambiar, "UPDATE ... SET WHERE" no sería SQL válido.
            var sets = new List<string>();
            var valoresUpd = new List<object>();
            // An existing alias for the same concept and side is repointed to the party just
            // chosen. The last reconciliation therefore decides which party the concept proposes.
            AddSetIfExists(campos, sets, valoresUpd, "CodTercero", codTercero.Trim());
            AddSetIfExists(campos, sets, valoresUpd, "NombreTercero", nombreTercero.Trim());
            if (sets.Count == 0) return;
            valoresUpd.Add(Convert.ToInt32(existente, CultureInfo.InvariantCulture));
            string sqlUpd = $"UPDATE {C(tabla)} SET {string.Join(", ", sets)} WHERE {C(ResolverCampo(campos, "CodAlias"))} = {DbEngineHelper.Placeholder(valoresUpd.Count)}";
            Ejecutar(cn, sqlUpd, valoresUpd);
            return;
        }

        // Si el concepto ya reconoce a este tercero (por su nombre o por otro alias), no
        // se crea un alias nuevo.
        if (TerceroYaReconocidoPorConcepto(Normalizar(concepto), esCliente, codTercero))
            return;

        // New aliases take MAX+1 as their code and are inserted active.
        int codAlias = SiguienteCodigo(cn, tabla, ResolverCampo(campos, "CodAlias"));
        var columnas = new List<string>();
        var valoresIns = new List<object>();
        AddInsertIfExists(campos, columnas, valoresIns, "CodAlias", codAlias);
        AddInsertIfExists(campos, columnas, valoresIns, "PatronConcepto", patron);
        AddInsertIfExists(campos, columnas, valoresIns, "EsCliente", esCliente);
        AddInsertIfExists(campos, columnas, valoresIns, "CodTercero", codTercero.Trim());
        AddInsertIfExists(campos, columnas, valoresIns, "NombreTercero", nombreTercero.Trim());
        AddInsertIfExists(campos, columnas, valoresIns, "Activa", true);
        string sqlIns = $"INSERT INTO {C(tabla)} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", Enumerable.Range(1, valoresIns.Count).Select(DbEngineHelper.Placeholder))})";
        Ejecutar(cn, sqlIns, valoresIns);
    }

    /// <summary>
    /// ¿El concepto bancario ya "conoce" a este tercero, por su nombre tal como viene en el
    /// concepto o por un alias activo ya guardado?
    /// </summary>
    private bool TerceroYaReconocidoPorConcepto(string conceptoNorm, bool esCliente, string codTercero)
    {
        // Loads every client or supplier and finds the one whose code matches, ignoring case. An
        // unknown code yields an empty name and skips the name test.
        string nombreReal = esCliente
            ? new AccessClienteRepository().ObtenerTodos().FirstOrDefault(c => c.Codigo.Equals(codTercero, StringComparison.OrdinalIgnoreCase))?.Nombre ?? ""
            : new AccessProveedorRepository().ObtenerTodos().FirstOrDefault(p => p.Codigo.Equals(codTercero, StringComparison.OrdinalIgnoreCase))?.Nombre ?? "";
        // The party's normalised name is searched inside the normalised concept. "Óptica Sur"
        // matches the concept "TRANSF OPTICA SUR SL", so no alias is needed for that concept.
        if (!string.IsNullOrWhiteSpace(nombreReal) && conceptoNorm.Contains(Normalizar(nombreReal), StringComparison.Ordinal))
            return true;

        // Otherwise the party counts as known only through an active alias of the same side and
        // code whose pattern appears in the concept. Aliases of other parties do not count.
        return ObtenerAlias().Any(a => a.Activa && a.EsCliente == esCliente
                                        && a.CodTercero.Equals(codTercero, StringComparison.OrdinalIgnoreCase)
                                        && !string.IsNullOrWhiteSpace(a.PatronConcepto)
                                        && conceptoNorm.Contains(Normalizar(a.PatronConcepto), StringComparison.Ordinal));
    }

    // ------------------------------------------------------------------
    // Movimientos bancarios
    // ------------------------------------------------------------------

    /// <summary>Resultado de <see cref="ImportarMovimientos"/> -- los movimientos duplicados que se saltaron quedan disponibles para un reintento manual.</summary>
    public sealed class ResultadoImportacion
    {
        /// <summary>Movimientos insertados (nuevos).</summary>
        public int Nuevos { get; init; }
        /// <summary>Movimientos ya existentes (misma HashLinea) que se saltaron -- listos para reimportar a la fuerza con <see cref="ForzarImportacionDuplicados"/>.</summary>
        public List<MovimientoBancario> Duplicados { get; init; } = new();
    }

    /// <summary>Resumen de un lote de importación (para el historial de importaciones).</summary>
    public sealed class LoteImportacionResumen
    {
        /// <summary>
        /// Holds the lot identifier that ImportarMovimientos writes to every movement of one run.
        /// </summary>
        public string Lote { get; init; } = string.Empty;
        public DateTime FechaImportacion { get; init; }
        public DateTime FechaMovDesde { get; init; }
        public DateTime FechaMovHasta { get; init; }
        public int Total { get; init; }
        public int Pendientes { get; init; }
        public int Resueltos { get; init; }
        public int Duplicados { get; init; }
        /// <summary>
        /// Formats the movement date range as day/month/year, for example "01/03/2024 -
        /// 31/03/2024".
        /// </summary>
        public string RangoFechas => $"{FechaMovDesde:dd/MM/yyyy} - {FechaMovHasta:dd/MM/yyyy}";
    }

    /// <summary>Resultado de <see cref="EliminarLoteImportacion"/>.</summary>
    public sealed class ResultadoEliminarLote
    {
        /// <summary>
        /// Counts the rows actually deleted.
        /// </summary>
        public int Eliminados { get; init; }
        /// <summary>Movimientos que no se pudieron eliminar.</summary>
        public int Fallidos { get; init; }
        /// <summary>
        /// Holds one entry per failed movement, with its date, concept, amount and the exception
        /// message. Fallidos equals its count.
        /// </summary>
        public List<string> Errores { get; init; } = new();
    }

    /// <summary>
    /// Inserta los movimientos nuevos y devuelve los duplicados (misma HashLinea ya existente
    /// en la BD) por separado para poder reimportarlos a la fuerza
    /// (ver <see cref="ForzarImportacionDuplicados"/>). Cada movimiento se escribe con el
    /// lote de importación de esta misma ejecución.
    /// </summary>
    public ResultadoImportacion ImportarMovimientos(string codCuentaBanco, List<MovimientoBancario> movimientos)
    {
        using var cn = _conexion();
        cn.Open();
        string tabla = ResolverTabla(cn, "MovimientosBancarios");
        var campos = ObtenerCampos(cn, tabla);
        string campoHash = ResolverCampo(campos, "HashLinea");
        string campoCuenta = ResolverCampo(campos, "CodCuentaBanco");
        // One GUID per call, in "N" format (32 hex digits, no hyphens), shared by every movement
        // this call inserts. ObtenerHistorialImportaciones and EliminarLoteImportacion group by
        // it.
        string lote = Guid.NewGuid().ToString("N");

        // Only hashes of the same bank account are loaded, so the same line imported into another
        // account is not treated as a duplicate.
        var existentes = LeerHashesExistentes(cn, tabla, campoHash, campoCuenta, codCuentaBanco);
        int nuevos = 0;
        var duplicados = new List<MovimientoBancario>();
        // The first code is read once as MAX+1 and then incremented locally for each insert.
        int siguiente = SiguienteCodigo(cn, tabla, ResolverCampo(campos, "CodMovimiento"));

        foreach (var mov in movimientos)
        {
            // The comparison ignores case because of the set's comparer.
            if (existentes.Contains(mov.HashLinea))
            {
                duplicados.Add(mov);
                continue;
            }

            InsertarMovimientoDesdeExtracto(cn, tabla, campos, codCuentaBanco, mov, siguiente, lote);
            // Adding the hash as soon as it is inserted also catches repeats within the same file.
            // Two identical lines in one statement give one insert and one entry in Duplicados.
            // Stored blank hashes are never loaded, but once a blank hash is inserted here, a
            // later blank one in the same batch counts as a duplicate.
            existentes.Add(mov.HashLinea);
            siguiente++;
            nuevos++;
        }

        return new ResultadoImportacion { Nuevos = nuevos, Duplicados = duplicados };
    }

    /// <summary>
    /// Importa a la fuerza los movimientos que <see cref="ImportarMovimientos"/> saltó por
    /// duplicados (p.ej. cargos idénticos y legítimos el mismo día), en un lote nuevo.
    /// Devuelve cuántos se importaron.
    /// </summary>
    public int ForzarImportacionDuplicados(string codCuentaBanco, List<MovimientoBancario> movimientos)
    {
        // An empty list returns 0 without opening a connection.
        if (movimientos.Count == 0) return 0;

        using var cn = _conexion();
        cn.Open();
        string tabla = ResolverTabla(cn, "MovimientosBancarios");
        var campos = ObtenerCampos(cn, tabla);
        // Forced rows get a lot of their own, separate from the import that skipped them, so the
        // history shows them as a distinct import.
        string lote = Guid.NewGuid().ToString("N");
        int siguiente = SiguienteCodigo(cn, tabla, ResolverCampo(campos, "CodMovimiento"));

        foreach (var mov in movimientos)
        {
            // No hash check is made here, so the new rows keep the same HashLinea as the movements
            // they duplicate.
            InsertarMovimientoDesdeExtracto(cn, tabla, campos, codCuentaBanco, mov, siguiente, lote);
            siguiente++;
        }

        // Returns the input count. Each insert either succeeds or throws, which ends the method.
        return movimientos.Count;
    }

    /// <summary>Lee las HashLinea no vacías ya existentes en la cuenta indicada.</summary>
    private static HashSet<string> LeerHashesExistentes(System.Data.Common.DbConnection cn, string tabla, string campoHash, string campoCuenta, string codCuentaBanco)
    {
        var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string sql =
            $"SELECT {C(campoHash)} FROM {C(tabla)} WHERE {C(campoCuenta)} = {DbEngineHelper.Placeholder(1)}";
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codCuentaBanco);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // NULL and blank hashes are left out of the set, so they never match a movement being
            // imported.
            string hash = rd.IsDBNull(0) ? string.Empty : rd.GetValue(0)?.ToString() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(hash))
                hashes.Add(hash);
        }
        return hashes;
    }

    /// <summary>
    /// Writes one statement line as a new pending movement. Only the columns present in the schema
    /// are written.
    /// </summary>
    private void InsertarMovimientoDesdeExtracto(System.Data.Common.DbConnection cn, string tabla, HashSet<string> campos, string codCuentaBanco, MovimientoBancario mov, int codMovimiento, string lote)
    {
        var columnas = new List<string>();
        var valores = new List<object>();
        AddInsertIfExists(campos, columnas, valores, "CodMovimiento", codMovimiento);
        AddInsertIfExists(campos, columnas, valores, "CodCuentaBanco", codCuentaBanco);
        // The time part is dropped, so the date filters in ObtenerMovimientos compare whole days.
        AddInsertIfExists(campos, columnas, valores, "FechaMov", mov.FechaMov.Date);
        AddInsertIfExists(campos, columnas, valores, "Concepto", mov.Concepto.Trim());
        // Amounts are stored as double. GetDecimal converts them back to decimal when the row is
        // read.
        AddInsertIfExists(campos, columnas, valores, "Importe", Convert.ToDouble(mov.Importe, CultureInfo.InvariantCulture));
        AddInsertIfExists(campos, columnas, valores, "Saldo", mov.Saldo.HasValue ? Convert.ToDouble(mov.Saldo.Value, CultureInfo.InvariantCulture) : (object)DBNull.Value);
        AddInsertIfExists(campos, columnas, valores, "Referencia", mov.Referencia.Trim());
        // The initial type comes from InferirTipoMovimiento, based on concept keywords or else the
        // sign of the amount.
        AddInsertIfExists(campos, columnas, valores, "TipoMovimiento", InferirTipoMovimiento(mov.Concepto, mov.Importe));
        // Every imported movement starts as "PID", pending identification, the state
        // ConciliarAutomatico picks up.
        AddInsertIfExists(campos, columnas, valores, "Estado", CodigoEstado(EstadoConciliacion.PendienteIdentificar));
        AddInsertIfExists(campos, columnas, valores, "Seccion", "0");
        AddInsertIfExists(campos, columnas, valores, "FechaImportacion", DateTime.Today);
        AddInsertIfExists(campos, columnas, valores, "HashLinea", mov.HashLinea);
        AddInsertIfExists(campos, columnas, valores, "Duplicado", false);
        // A zero origin marks a top-level movement. DividirMovimiento refuses to split rows whose
        // origin is not zero.
        AddInsertIfExists(campos, columnas, valores, "MovimientoOrigen", 0);
        AddInsertIfExists(campos, columnas, valores, "LoteImportacion", lote);
        string sql =
            $"INSERT INTO {C(tabla)} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", Enumerable.Range(1, valores.Count).Select(DbEngineHelper.Placeholder))})";
        Ejecutar(cn, sql, valores);
    }

    /// <summary>Lista los movimientos de una cuenta bancaria, opcionalmente filtrados por rango de fechas.</summary>
    public List<MovimientoBancario> ObtenerMovimientos(string codCuentaBanco, DateTime? desde, DateTime? hasta)
    {
        using var cn = _conexion();
        cn.Open();
        // No MovimientosBancarios table gives an empty list.
        if (!ExisteTabla(cn, "MovimientosBancarios")) return new List<MovimientoBancario>();
        string tabla = ResolverTabla(cn, "MovimientosBancarios");
        var campos = ObtenerCampos(cn, tabla);

        // Placeholders are numbered as values are added. With both dates the account is 1, desde
        // is 2 and hasta is 3; with only hasta, hasta is 2.
        var condiciones = new List<string>
        {
            $"{C(ResolverCampo(campos, "CodCuentaBanco"))} = {DbEngineHelper.Placeholder(1)}"
        };
        var valores = new List<object> { codCuentaBanco };

        string campoFecha = ResolverCampo(campos, "FechaMov");
        if (desde.HasValue)
        {
            condiciones.Add($"{C(campoFecha)} >= {DbEngineHelper.Placeholder(valores.Count + 1)}");
            // Both bounds are inclusive and use the date only. Because stored FechaMov values
            // carry no time, hasta covers its whole day.
            valores.Add(desde.Value.Date);
        }
        if (hasta.HasValue)
        {
            condiciones.Add($"{C(campoFecha)} <= {DbEngineHelper.Placeholder(valores.Count + 1)}");
            valores.Add(hasta.Value.Date);
        }

        // Sorted by date and then by code, so movements of the same day stay in insertion order.
        string sql = $"SELECT * FROM {C(tabla)} WHERE {string.Join(" AND ", condiciones)} ORDER BY {C(campoFecha)}, {C(ResolverCampo(campos, "CodMovimiento"))}";
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < valores.Count; i++)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), valores[i]);

        using var rd = cmd.ExecuteReader();
        var lista = new List<MovimientoBancario>();
        while (rd.Read())
            lista.Add(LeerMovimiento(rd));
        return lista;
    }

    private static MovimientoBancario LeerMovimiento(System.Data.Common.DbDataReader rd)
    {
        // Absent or NULL columns fall back to defaults: today for missing dates, null for Saldo,
        // Asiento and Confianza, and "0" for blank sections. TipoTercero "C"/"P" maps back to the
        // receipt type, and any other value maps to Ninguno.
        return new MovimientoBancario
        {
            CodMovimiento = GetInt(rd, "CodMovimiento"),
            CodCuentaBanco = GetString(rd, "CodCuentaBanco"),
            FechaMov = GetDate(rd, "FechaMov") ?? DateTime.Today,
            Concepto = GetString(rd, "Concepto"),
            Importe = GetDecimal(rd, "Importe"),
            Saldo = HasValue(rd, "Saldo") ? GetDecimal(rd, "Saldo") : null,
            Referencia = GetString(rd, "Referencia"),
            TipoMovimiento = GetString(rd, "TipoMovimiento"),
            Estado = DesdeCodigoEstado(GetString(rd, "Estado")),
            MovimientoOrigen = GetInt(rd, "MovimientoOrigen"),
            CodTercero = GetString(rd, "CodTercero"),
            NombreTercero = GetString(rd, "NombreTercero"),
            TipoDocumento = GetString(rd, "TipoTercero") switch
            {
                "C" => TipoDocumentoConciliado.ReciboCliente,
                "P" => TipoDocumentoConciliado.ReciboProveedor,
                _ => TipoDocumentoConciliado.Ninguno,
            },
            Seccion = string.IsNullOrWhiteSpace(GetString(rd, "Seccion")) ? "0" : GetString(rd, "Seccion"),
            NumFactura = GetString(rd, "NumFactura"),
            NumRecibo = GetInt(rd, "NumRecibo"),
            CodCuentaManual = GetString(rd, "CodCuentaManual"),
            CodCentroCoste = GetString(rd, "CodCentroCoste"),
            Asiento = HasValue(rd, "Asiento") ? GetInt(rd, "Asiento") : null,
            FechaAsiento = GetDate(rd, "FechaAsiento"),
            SeccionAsiento = string.IsNullOrWhiteSpace(GetString(rd, "SeccionAsiento")) ? "0" : GetString(rd, "SeccionAsiento"),
            Confianza = HasValue(rd, "Confianza") ? GetInt(rd, "Confianza") : null,
            Nota = GetString(rd, "Nota"),
            FechaImportacion = GetDate(rd, "FechaImportacion") ?? DateTime.Today,
            HashLinea = GetString(rd, "HashLinea"),
            Duplicado = GetBool(rd, "Duplicado", false),
            LoteImportacion = GetString(rd, "LoteImportacion"),
        };
    }

    // ------------------------------------------------------------------
    // Propuesta de coincidencia
    // ------------------------------------------------------------------

    /// <summary>
    /// Propuesta de reconocimiento automático de un movimiento: primero las reglas de
    /// concepto conocidas, después el tercero (por alias o por su nombre en el concepto) y
    /// su recibo pendiente del mismo importe. Si nada encaja, no hay coincidencia.
    /// </summary>
    public PropuestaConciliacion ProponerCoincidencia(MovimientoBancario movimiento)
    {
        // Passing nulls makes the overload read rules, aliases, suppliers and clients fresh for
        // this one movement.
        return ProponerCoincidencia(movimiento, reglasPrecargadas: null, aliasPrecargados: null, proveedoresPrecargados: null, clientesPrecargados: null);
    }

    /// <summary>
    /// Misma propuesta, pero reutiliza listados ya leídos -- para la auto-conciliación masiva
    /// (<see cref="ConciliarAutomatico"/>), evitando releer reglas/alias/proveedores/clientes
    /// una vez por movimiento.
    /// </summary>
    public PropuestaConciliacion ProponerCoincidencia(MovimientoBancario movimiento,
        List<ReglaConciliacion>? reglasPrecargadas,
        List<AliasConciliacion>? aliasPrecargados,
        List<Proveedor>? proveedoresPrecargados,
        List<Cliente>? clientesPrecargados)
    {
        // The concept is normalised once and every pattern and name is normalised before the
        // Contains test, so accents and case do not affect matching.
        string conceptoNorm = Normalizar(movimiento.Concepto);

        // Rules are tried before anything else. Blank patterns are filtered out, because "" is
        // contained in every concept and would match all movements.
        var reglas = (reglasPrecargadas ?? ObtenerReglas()).Where(r => r.Activa && !string.IsNullOrWhiteSpace(r.PatronConcepto));
        // The first matching rule in list order wins. With preloaded lists from ObtenerReglas that
        // is the lowest CodRegla.
        var reglaCoincidente = reglas.FirstOrDefault(r => conceptoNorm.Contains(Normalizar(r.PatronConcepto), StringComparison.Ordinal));
        if (reglaCoincidente != null)
        {
            // A rule match scores 95, above UmbralConfianzaAutomatica (90). ConciliarAutomatico
            // still acts on it only when the rule's ConciliarAutomatico flag is set.
            return new PropuestaConciliacion
            {
                Tipo = TipoPropuesta.ReglaCoincidente,
                Confianza = 95,
                Descripcion = $"Coincide con la regla \"{reglaCoincidente.PatronConcepto}\" → {reglaCoincidente.TipoMovimiento} (cuenta {reglaCoincidente.CodCuenta}).",
                CodRegla = reglaCoincidente.CodRegla,
                CodCuenta = reglaCoincidente.CodCuenta,
                CodCentroCoste = reglaCoincidente.CodCentroCoste,
                ConciliarAutomatico = reglaCoincidente.ConciliarAutomatico,
            };
        }

        var aliases = (aliasPrecargados ?? ObtenerAlias()).Where(a => a.Activa && !string.IsNullOrWhiteSpace(a.PatronConcepto));
        // Only the first matching alias is kept, so at most one alias decides the party.
        var aliasCoincidente = aliases.FirstOrDefault(a => conceptoNorm.Contains(Normalizar(a.PatronConcepto), StringComparison.Ordinal));

        // Only a negative amount counts as an expense. Zero is handled like income and tries
        // clients first.
        bool esGasto = movimiento.Importe < decimal.Zero;

        // A supplier or client matches when its whole normalised name appears inside the concept.
        // Blank names are skipped for the same reason as blank rule patterns.
        var proveedoresNombreCoincidente = (proveedoresPrecargados ?? new AccessProveedorRepository().ObtenerTodos())
            .Where(p => !string.IsNullOrWhiteSpace(p.Nombre) && conceptoNorm.Contains(Normalizar(p.Nombre), StringComparison.Ordinal))
            .ToList();

        var clientesNombreCoincidente = (clientesPrecargados ?? new AccessClienteRepository().ObtenerTodos())
            .Where(c => !string.IsNullOrWhiteSpace(c.Nombre) && conceptoNorm.Contains(Normalizar(c.Nombre), StringComparison.Ordinal))
            .ToList();

        // Un alias guardado tiene prioridad sobre el nombre encontrado en el concepto.
        (string? Nombre, string? Codigo, bool PorAlias) proveedor = aliasCoincidente != null && !aliasCoincidente.EsCliente
            ? (aliasCoincidente.NombreTercero, aliasCoincidente.CodTercero, true)
            : (proveedoresNombreCoincidente.FirstOrDefault()?.Nombre, proveedoresNombreCoincidente.FirstOrDefault()?.Codigo, false);
        (string? Nombre, string? Codigo, bool PorAlias) cliente = aliasCoincidente != null && aliasCoincidente.EsCliente
            ? (aliasCoincidente.NombreTercero, aliasCoincidente.CodTercero, true)
            : (clientesNombreCoincidente.FirstOrDefault()?.Nombre, clientesNombreCoincidente.FirstOrDefault()?.Codigo, false);

        // Se prueba primero el tipo que casa con el signo del importe (gasto -> proveedor,
        // ingreso -> cliente) y después el otro.
        (bool EsCliente, string? Nombre, string? Codigo, bool PorAlias)[] ordenPrueba = esGasto
            ? new[] { (false, proveedor.Nombre, proveedor.Codigo, proveedor.PorAlias), (true, cliente.Nombre, cliente.Codigo, cliente.PorAlias) }
            : new[] { (true, cliente.Nombre, cliente.Codigo, cliente.PorAlias), (false, proveedor.Nombre, proveedor.Codigo, proveedor.PorAlias) };

        // The loop returns on the first party that has a code, whether or not a receipt matches.
        // For a −120.00 payment whose supplier is found, the client side is never tried; it is
        // reached only when no supplier code was found.
        foreach (var tercero in ordenPrueba)
        {
            if (string.IsNullOrWhiteSpace(tercero.Codigo))
                continue;

            // Only the party's receipts that pass these repository filter values are considered.
            var filtro = new EfectosFiltro
            {
                CodTercero = tercero.Codigo,
                EstadoCobroPago = 0,
                EstadoImpresion = 2,
            };
            var recibos = new AccessReciboRepository().Buscar(tercero.EsCliente, filtro);
            decimal importeAbs = Math.Abs(movimiento.Importe);
            // A receipt matches when the difference from the absolute amount is under one cent.
            // For a −250.00 movement, a 250.00 receipt matches and a 249.99 one does not, since
            // 0.01 is not below 0.01. The first match in repository order is taken.
            var recibo = recibos.FirstOrDefault(r => Math.Abs(r.Importe - importeAbs) < 0.01m);
            string sufijo = tercero.PorAlias ? " (por alias guardado, no por el nombre del concepto)" : "";

            if (recibo != null)
            {
                // A receipt match scores 98 and carries the receipt's identifiers.
                // ConciliarAutomatico uses them to fetch the same receipt again.
                return new PropuestaConciliacion
                {
                    Tipo = TipoPropuesta.ReciboCoincidente,
                    Confianza = 98,
                    Descripcion = $"{(tercero.EsCliente ? "Cliente" : "Proveedor")} {tercero.Nombre}: recibo Nº {recibo.NumFactura}-{recibo.NumRecibo} por {recibo.Importe:N2} coincide con el importe.{sufijo}",
                    CodTercero = tercero.Codigo,
                    NombreTercero = tercero.Nombre ?? string.Empty,
                    TipoDocumento = tercero.EsCliente ? TipoDocumentoConciliado.ReciboCliente : TipoDocumentoConciliado.ReciboProveedor,
                    Seccion = string.IsNullOrWhiteSpace(recibo.Seccion) ? "0" : recibo.Seccion,
                    NumFactura = recibo.NumFactura,
                    NumRecibo = recibo.NumRecibo,
                };
            }

            // A known party without a matching receipt scores 55, below the automatic threshold,
            // so it is only ever a suggestion.
            return new PropuestaConciliacion
            {
                Tipo = TipoPropuesta.TerceroSinReciboCoincidente,
                Confianza = 55,
                Descripcion = $"{tercero.Nombre} coincide con un {(tercero.EsCliente ? "cliente" : "proveedor")} registrado, pero no hay ningún recibo pendiente por {Math.Abs(movimiento.Importe):N2}.{sufijo}",
                CodTercero = tercero.Codigo,
                NombreTercero = tercero.Nombre ?? string.Empty,
                TipoDocumento = tercero.EsCliente ? TipoDocumentoConciliado.ReciboCliente : TipoDocumentoConciliado.ReciboProveedor,
            };
        }

        // A score of 0 with no party or account means nothing was recognised.
        return new PropuestaConciliacion
        {
            Tipo = TipoPropuesta.SinCoincidencia,
            Confianza = 0,
            Descripcion = "No se ha identificado ningún proveedor, cliente ni regla para este movimiento.",
        };
    }

    /// <summary>El centro de coste solo se aplica a cuentas de gastos (6) e ingresos (7).</summary>
    private static string CentroCosteSiAplica(string codCuenta, string? codCentroCoste)
    {
        // A null or blank cost centre gives "", so the journal line carries none.
        if (string.IsNullOrWhiteSpace(codCentroCoste)) return string.Empty;
        // Only the first character of the trimmed account decides. "6290001" and "7050001" keep
        // the centre, while a bank account "5720001" or a party account get "".
        string grupo = codCuenta.Trim().Length > 0 ? codCuenta.Trim().Substring(0, 1) : "";
        if (grupo != "6" && grupo != "7") return string.Empty;
        return codCentroCoste;
    }

    /// <summary>
    /// Concilia un movimiento con un recibo de cliente o proveedor: genera el asiento de
    /// cobro/pago contra la cuenta bancaria, marca el recibo como contabilizado y aprende el
    /// alias concepto->tercero.
    /// </summary>
    public void ConciliarConRecibo(MovimientoBancario movimiento,
                                   bool esCliente,
                                   ReciboDocumento recibo,
                                   string codCuentaBanco,
                                   string? codCentroCoste,
                                   int? confianza)
    {
        // The bank account is resolved through ObtenerCuentasBanco, so it must start with "57".
        // Inactive accounts are still found.
        var cuenta = ObtenerCuentasBanco().FirstOrDefault(c => c.CodCuentaBanco.Equals(codCuentaBanco, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("No se ha encontrado la cuenta bancaria propia indicada.");
        if (string.IsNullOrWhiteSpace(cuenta.CodCuenta))
            throw new InvalidOperationException($"La cuenta bancaria '{cuenta.Descripcion}' no tiene indicada su subcuenta contable (572...).");

        var repoAsientos = new AccessAsientoRepository();
        var repoRecibos = new AccessReciboRepository();
        // The entry is dated on the bank movement's date, not the receipt's due date.
        DateTime fechaAsiento = movimiento.FechaMov;
        string seccion = string.IsNullOrWhiteSpace(recibo.Seccion) ? "0" : recibo.Seccion;
        // The entry number is the next one in the receipt's section, and a blank section counts as
        // "0".
        int numeroAsiento = repoAsientos.ObtenerSiguienteNumeroAsiento(seccion);
        string descripcion = esCliente
            ? $"Recibo Cliente Nº {recibo.NumFactura} Fecha {recibo.FechaVencimiento:dd/MM/yyyy} De {recibo.NombreF} (conciliación bancaria)"
            : $"Recibo Proveedor Nº {recibo.NumFactura} Fecha {recibo.FechaVencimiento:dd/MM/yyyy} De {recibo.NombreF} (conciliación bancaria)";

        var cabecera = new AsientoCabecera
        {
            FechaAsiento = fechaAsiento,
            Asiento = numeroAsiento,
            Seccion = seccion,
            Tipo = "",
        };
        // A receipt without a currency is posted in EUR. A zero exchange rate is replaced by 1.
        string codDivisa = string.IsNullOrWhiteSpace(recibo.CodMoneda) ? "EUR" : recibo.CodMoneda;
        decimal cambio = recibo.Cambio == decimal.Zero ? 1m : recibo.Cambio;

        // Amounts come from the receipt, not the movement. A client receipt debits the bank and
        // credits the client account; a supplier receipt debits the payment account and credits
        // the bank.
        var lineas = esCliente
            ? new List<ApunteLinea>
              {
                  new() { CodCuenta = cuenta.CodCuenta!, Descripcion = descripcion, CantidadD = recibo.Importe, CantidadH = decimal.Zero, Divisa = codDivisa, Cambio = cambio, CentroCoste = CentroCosteSiAplica(cuenta.CodCuenta!, codCentroCoste) },
                  new() { CodCuenta = recibo.CodTercero, Descripcion = descripcion, CantidadD = decimal.Zero, CantidadH = recibo.Importe, Divisa = codDivisa, Cambio = cambio, CentroCoste = CentroCosteSiAplica(recibo.CodTercero, codCentroCoste) },
              }
            : new List<ApunteLinea>
              {
                  new()
                  {
                      // The debit account is chosen by ReglasCompraDeInmovilizado.LaCuentaDelPago
                      // from the supplier code, invoice and section, given the invoices that
                      // AccessInmovilizadoRepository lists as fixed-asset purchases.
                      CodCuenta = ReglasCompraDeInmovilizado.LaCuentaDelPago(recibo.CodTercero, recibo.NumFactura, recibo.Seccion, AccessInmovilizadoRepository.FacturasDeCompraDeInmovilizado()),
                      Descripcion = descripcion, CantidadD = recibo.Importe, CantidadH = decimal.Zero, Divisa = codDivisa, Cambio = cambio,
                      CentroCoste = CentroCosteSiAplica(recibo.CodTercero, codCentroCoste),
                  },
                  new() { CodCuenta = cuenta.CodCuenta!, Descripcion = descripcion, CantidadD = decimal.Zero, CantidadH = recibo.Importe, Divisa = codDivisa, Cambio = cambio, CentroCoste = CentroCosteSiAplica(cuenta.CodCuenta!, codCentroCoste) },
              };
        repoAsientos.GuardarAsiento(cabecera, lineas, true, null, null, null);
        // The receipt is marked only after the entry is saved, with that entry's date and number.
        // DeshacerResolucionSinValidar later deletes the entry first and then unmarks the receipt.
        repoRecibos.MarcarContabilizado(esCliente, recibo, fechaAsiento, numeroAsiento, fechaAsiento);

        // ActualizarMovimiento reads the row again by its code, so only the fields set here
        // change, whatever the caller's copy holds.
        ActualizarMovimiento(movimiento.CodMovimiento, m =>
        {
            m.Estado = EstadoConciliacion.Conciliado;
            m.CodTercero = recibo.CodTercero;
            m.NombreTercero = recibo.NombreF;
            m.TipoDocumento = esCliente ? TipoDocumentoConciliado.ReciboCliente : TipoDocumentoConciliado.ReciboProveedor;
            m.Seccion = seccion;
            m.NumFactura = recibo.NumFactura;
            m.NumRecibo = recibo.NumRecibo;
            // A null cost centre is stored as "". The centre is kept on the movement even when
            // CentroCosteSiAplica left it off every journal line.
            m.CodCentroCoste = codCentroCoste ?? string.Empty;
            m.Asiento = numeroAsiento;
            m.FechaAsiento = fechaAsiento;
            m.SeccionAsiento = seccion;
            // The confidence is null for manual reconciliations and the proposal's score (98) for
            // automatic ones.
            m.Confianza = confianza;
        });

        // Aprendizaje del patrón de concepto->tercero.
        CrearOActualizarAliasDesdeConciliacion(movimiento.Concepto, esCliente, recibo.CodTercero, recibo.NombreF);
    }


    // ------------------------------------------------------------------
    // Clasificación manual / deshacer conciliación / marcado pendiente
    // ------------------------------------------------------------------

    /// <summary>
    /// Clasifica un movimiento sin factura (comisión, interés, etc.) -- genera el asiento
    /// entre la cuenta bancaria y la cuenta de destino y aprende la regla del concepto.
    /// </summary>
    public void ClasificarMovimiento(MovimientoBancario movimiento, string codCuentaBanco, string codCuentaDestino, string tipoMovimiento, string? codCentroCoste)
    {
        // A blank destination is rejected before any lookup or posting.
        if (string.IsNullOrWhiteSpace(codCuentaDestino))
            throw new InvalidOperationException("Indica la cuenta contable de destino.");

        var cuenta = ObtenerCuentasBanco().FirstOrDefault(c => c.CodCuentaBanco.Equals(codCuentaBanco, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("No se ha encontrado la cuenta bancaria propia indicada.");
        if (string.IsNullOrWhiteSpace(cuenta.CodCuenta))
            throw new InvalidOperationException($"La cuenta bancaria '{cuenta.Descripcion}' no tiene indicada su subcuenta contable (572...).");

        var repoAsientos = new AccessAsientoRepository();
        DateTime fechaAsiento = movimiento.FechaMov;
        // Classifications always go to section "0". DeshacerResolucionSinValidar reads that
        // section back from SeccionAsiento.
        string seccion = "0";
        int numeroAsiento = repoAsientos.ObtenerSiguienteNumeroAsiento(seccion);
        string descripcion = $"{tipoMovimiento}: {movimiento.Concepto}";
        // Both lines use the absolute amount. The sign of the movement only decides which side is
        // the debit.
        decimal importeAbs = Math.Abs(movimiento.Importe);

        var cabecera = new AsientoCabecera
        {
            FechaAsiento = fechaAsiento, Asiento = numeroAsiento, Seccion = seccion, Tipo = "",
        };
        // A −15.00 commission debits the destination account and credits the bank by 15.00. A
        // positive or zero amount debits the bank and credits the destination.
        var lineas = movimiento.Importe < decimal.Zero
            ? new List<ApunteLinea>
              {
                  new() { CodCuenta = codCuentaDestino, Descripcion = descripcion, CantidadD = importeAbs, CantidadH = decimal.Zero, CentroCoste = CentroCosteSiAplica(codCuentaDestino, codCentroCoste) },
                  new() { CodCuenta = cuenta.CodCuenta!, Descripcion = descripcion, CantidadD = decimal.Zero, CantidadH = importeAbs, CentroCoste = CentroCosteSiAplica(cuenta.CodCuenta!, codCentroCoste) },
              }
            : new List<ApunteLinea>
              {
                  new() { CodCuenta = cuenta.CodCuenta!, Descripcion = descripcion, CantidadD = importeAbs, CantidadH = decimal.Zero, CentroCoste = CentroCosteSiAplica(cuenta.CodCuenta!, codCentroCoste) },
                  new() { CodCuenta = codCuentaDestino, Descripcion = descripcion, CantidadD = decimal.Zero, CantidadH = importeAbs, CentroCoste = CentroCosteSiAplica(codCuentaDestino, codCentroCoste) },
              };
        repoAsientos.GuardarAsiento(cabecera, lineas, true, null, null, null);

        // Aprendizaje: el concepto se guarda como regla reutilizable.
        using (var cn = _conexion())
        {
            // The rule is learned on a separate connection after the entry is saved. The whole
            // trimmed concept becomes the pattern, so later movements containing that exact text
            // match it.
            cn.Open();
            CrearOActualizarReglaDesdeClasificacion(cn, movimiento.Concepto.Trim(), tipoMovimiento, codCuentaDestino, codCentroCoste ?? string.Empty);
        }

        ActualizarMovimiento(movimiento.CodMovimiento, m =>
        {
            // The state "CLAS" is what DeshacerConciliacion and the import history treat as
            // resolved.
            m.Estado = EstadoConciliacion.Clasificado;
            m.TipoMovimiento = tipoMovimiento;
            m.CodCuentaManual = codCuentaDestino;
            m.CodCentroCoste = codCentroCoste ?? string.Empty;
            m.Asiento = numeroAsiento;
            m.FechaAsiento = fechaAsiento;
            m.SeccionAsiento = seccion;
        });
    }

    /// <summary>
    /// Deshace un movimiento ya conciliado o clasificado -- elimina el asiento y marca el
    /// recibo asociado como sin contabilizar. El movimiento vuelve a quedar pendiente.
    /// </summary>
    public void DeshacerConciliacion(MovimientoBancario movimiento)
    {
        // Only movements in the Conciliado or Clasificado state have an entry that can be undone.
        if (movimiento.Estado != EstadoConciliacion.Conciliado && movimiento.Estado != EstadoConciliacion.Clasificado)
            throw new InvalidOperationException("Este movimiento no está conciliado ni clasificado -- no hay ningún asiento que deshacer.");
        // MarcarDuplicado stores duplicates as Conciliado with no entry, so this check keeps the
        // state test above from trying to undo them.
        if (movimiento.Duplicado)
            throw new InvalidOperationException("Este movimiento está marcado como duplicado, no conciliado con ningún documento -- no hay asiento que deshacer.");

        // The state checks above are the only difference from the path EliminarLoteImportacion
        // uses.
        DeshacerResolucionSinValidar(movimiento);
    }

    /// <summary>Lógica compartida de deshacer -- sin validación de estado, para reutilizarla al borrar un lote completo (<see cref="EliminarLoteImportacion"/>).</summary>
    private void DeshacerResolucionSinValidar(MovimientoBancario movimiento)
    {
        // Primero se borra el asiento: si no se puede (p. ej. su analítica cae en un mes bloqueado),
        // el recibo y el movimiento se quedan como estaban.
        if (movimiento.Asiento.HasValue)
        {
            // The entry key is rebuilt from the stored number, date and section. A missing
            // FechaAsiento falls back to FechaMov, and a blank section to "0".
            var asiento = new AsientoCabecera
            {
                FechaAsiento = movimiento.FechaAsiento ?? movimiento.FechaMov,
                Asiento = movimiento.Asiento.Value,
                Seccion = string.IsNullOrWhiteSpace(movimiento.SeccionAsiento) ? "0" : movimiento.SeccionAsiento,
                Tipo = "",
            };
            new AccessAsientoRepository().EliminarAsiento(asiento);
        }

        // The receipt is unmarked only when the movement points to a client or supplier receipt
        // with both party and invoice filled. Classified movements have neither and skip this
        // step.
        if ((movimiento.TipoDocumento == TipoDocumentoConciliado.ReciboCliente
             || movimiento.TipoDocumento == TipoDocumentoConciliado.ReciboProveedor)
            && !string.IsNullOrWhiteSpace(movimiento.CodTercero) && !string.IsNullOrWhiteSpace(movimiento.NumFactura))
        {
            bool esCliente = movimiento.TipoDocumento == TipoDocumentoConciliado.ReciboCliente;
            // Only the key fields are filled, and the receipt repository identifies the receipt by
            // them.
            var recibo = new ReciboDocumento
            {
                Seccion = string.IsNullOrWhiteSpace(movimiento.Seccion) ? "0" : movimiento.Seccion,
                NumFactura = movimiento.NumFactura,
                NumRecibo = movimiento.NumRecibo,
                CodTercero = movimiento.CodTercero,
            };
            new AccessReciboRepository().DesmarcarContabilizado(esCliente, recibo);
        }

        ActualizarMovimiento(movimiento.CodMovimiento, m =>
        {
            // A positive amount goes back to PendienteFactura; zero or negative goes to
            // PendienteIdentificar. Every reconciliation field is cleared, so the movement looks
            // freshly imported apart from its type and Duplicado flag.
            m.Estado = m.Importe > decimal.Zero ? EstadoConciliacion.PendienteFactura : EstadoConciliacion.PendienteIdentificar;
            m.CodTercero = string.Empty;
            m.NombreTercero = string.Empty;
            m.TipoDocumento = TipoDocumentoConciliado.Ninguno;
            m.Seccion = "0";
            m.NumFactura = string.Empty;
            m.NumRecibo = 0;
            m.Asiento = null;
            m.FechaAsiento = null;
            m.SeccionAsiento = "0";
            m.Confianza = null;
            m.Nota = string.Empty;
            m.CodCuentaManual = string.Empty;
            m.CodCentroCoste = string.Empty;
        });
    }

    // ------------------------------------------------------------------
    // Historial de importaciones
    // ------------------------------------------------------------------

    /// <summary>
    /// Resúmenes de todos los lotes importados para una cuenta bancaria, el más reciente primero.
    /// Se calculan agrupando los movimientos por su LoteImportacion.
    /// </summary>
    public List<LoteImportacionResumen> ObtenerHistorialImportaciones(string codCuentaBanco)
    {
        // Movements without a lot value are left out. That includes the children that
        // DividirMovimiento and CrearLineaDiferencia insert, because they write no
        // LoteImportacion.
        return ObtenerMovimientos(codCuentaBanco, null, null)
            .Where(m => !string.IsNullOrWhiteSpace(m.LoteImportacion))
            .GroupBy(m => m.LoteImportacion!, StringComparer.OrdinalIgnoreCase)
            .Select(g => new LoteImportacionResumen
            {
                Lote = g.Key,
                FechaImportacion = g.Min(m => m.FechaImportacion),
                FechaMovDesde = g.Min(m => m.FechaMov),
                FechaMovHasta = g.Max(m => m.FechaMov),
                Total = g.Count(),
                Duplicados = g.Count(m => m.Duplicado),
                Resueltos = g.Count(m => !m.Duplicado && (m.Estado == EstadoConciliacion.Conciliado || m.Estado == EstadoConciliacion.Clasificado)),
                Pendientes = g.Count(m => !m.Duplicado && m.Estado != EstadoConciliacion.Conciliado && m.Estado != EstadoConciliacion.Clasificado),
            })
            .OrderByDescending(r => r.FechaImportacion)
            .ThenByDescending(r => r.FechaMovHasta)
            .ToList();
    }

    /// <summary>
    /// Elimina todos los movimientos de un lote de importación, opcionalmente deshaciendo
    /// antes cada resuelto (<see cref="DeshacerResolucionSinValidar"/>). Si el lote contiene
    /// un movimiento dividido cuyos pagos todavía existen, no se borra nada.
    /// </summary>
    public ResultadoEliminarLote EliminarLoteImportacion(string lote, string codCuentaBanco, bool deshacerResolucionesPrimero)
    {
        // All movements of the account are read, not just the lot's, because split children may
        // sit in other lots or in none.
        var actuales = ObtenerMovimientos(codCuentaBanco, null, null);
        var movimientos = actuales.Where(m => string.Equals(m.LoteImportacion, lote, StringComparison.OrdinalIgnoreCase)).ToList();
        // An empty lot means another window already removed it, so the method stops with a message
        // instead of reporting zero deletions.
        if (movimientos.Count == 0)
            throw new InvalidOperationException("Esta importación ya no existe -- puede que se haya eliminado desde otra ventana. Cierra y vuelve a abrir el Historial de importaciones.");

        // Validación previa: se cancela todo sin borrar nada.
        foreach (var mov in movimientos.Where(m => m.Estado == EstadoConciliacion.Dividido))
        {
            // Any remaining child of a split movement blocks the whole deletion before anything is
            // touched, wherever that child lives in the account.
            if (actuales.Any(h => h.MovimientoOrigen == mov.CodMovimiento))
                throw new InvalidOperationException(
                    $"El movimiento del {mov.FechaMov:dd/MM/yyyy} por {mov.Importe:N2} ({mov.Concepto}) está dividido en varios pagos y esos pagos todavía existen -- resuélvelos o bórralos uno a uno (desde la rejilla normal) antes de eliminar esta importación.");
        }

        int eliminados = 0;
        var errores = new List<string>();

        using var cn = _conexion();
        cn.Open();
        string tabla = ResolverTabla(cn, "MovimientosBancarios");
        string campoPk = ResolverCampo(ObtenerCampos(cn, tabla), "CodMovimiento");

        // Each movement runs in its own try block. A failure is recorded and the rest carry on, so
        // the lot can be left partly deleted and Errores shows which rows stayed.
        foreach (var mov in movimientos)
        {
            try
            {
                // Undoing is optional and applies only to resolved, non-duplicate movements. If
                // the entry cannot be deleted, the exception skips the DELETE and the movement
                // stays.
                if (deshacerResolucionesPrimero && !mov.Duplicado
                    && (mov.Estado == EstadoConciliacion.Conciliado || mov.Estado == EstadoConciliacion.Clasificado))
                {
                    DeshacerResolucionSinValidar(mov);
                }

                string sql = $"DELETE FROM {C(tabla)} WHERE {C(campoPk)} = {DbEngineHelper.Placeholder(1)}";
                Ejecutar(cn, sql, new List<object> { mov.CodMovimiento });
                eliminados++;
            }
            catch (Exception ex)
            {
                errores.Add($"{mov.FechaMov:dd/MM/yyyy} {mov.Concepto} ({mov.Importe:N2}): {ex.Message}");
            }
        }

        return new ResultadoEliminarLote { Eliminados = eliminados, Fallidos = errores.Count, Errores = errores };
    }

    /// <summary>Marca un movimiento como "pendiente de factura" del tercero indicado.</summary>
    public void MarcarPendienteFactura(MovimientoBancario movimiento, string codTercero, string nombreTercero, bool esCliente)
    {
        // Only state, party and receipt type change. Any entry or note already on the movement is
        // kept.
        ActualizarMovimiento(movimiento.CodMovimiento, m =>
        {
            m.Estado = EstadoConciliacion.PendienteFactura;
            m.CodTercero = codTercero;
            m.NombreTercero = nombreTercero;
            m.TipoDocumento = esCliente ? TipoDocumentoConciliado.ReciboCliente : TipoDocumentoConciliado.ReciboProveedor;
        });
    }

    /// <summary>Marca un movimiento como pendiente de identificar tercero.</summary>
    public void MarcarPendienteIdentificar(MovimientoBancario movimiento)
    {
        // Only the state changes. The party, note and entry fields stay as they were.
        ActualizarMovimiento(movimiento.CodMovimiento, m =>
        {
            m.Estado = EstadoConciliacion.PendienteIdentificar;
        });
    }

    /// <summary>Marca un movimiento como "cobro/pago pendiente de asignar" (cobro/pago previo a la factura).</summary>
    public void MarcarCobroPendienteAsignar(MovimientoBancario movimiento)
    {
        // Only the state changes, to "CPEN".
        ActualizarMovimiento(movimiento.CodMovimiento, m =>
        {
            m.Estado = EstadoConciliacion.CobroPendienteAsignar;
        });
    }

    /// <summary>Marca un movimiento como "a revisar" con un motivo en Nota.</summary>
    public void MarcarRevisar(MovimientoBancario movimiento, string motivo)
    {
        // The reason replaces any earlier note.
        ActualizarMovimiento(movimiento.CodMovimiento, m =>
        {
            m.Estado = EstadoConciliacion.Revisar;
            m.Nota = motivo;
        });
    }

    /// <summary>Marca un movimiento como duplicado -- cierra el caso sin contabilizarlo.</summary>
    public void MarcarDuplicado(MovimientoBancario movimiento)
    {
        // Duplicates are stored as Conciliado with the Duplicado flag, and no entry is posted.
        // DeshacerConciliacion refuses them and the import history counts them apart.
        ActualizarMovimiento(movimiento.CodMovimiento, m =>
        {
            m.Estado = EstadoConciliacion.Conciliado;
            m.TipoMovimiento = "Duplicado";
            m.Duplicado = true;
            m.Nota = "Marcado como duplicado de otro movimiento.";
        });
    }

    // ------------------------------------------------------------------
    // Centro de coste de un movimiento ya contabilizado
    // ------------------------------------------------------------------

    /// <summary>
    /// Asigna un centro de coste al movimiento y, si tiene asiento, a sus apuntes de cuentas
    /// de gastos (6) e ingresos (7). Devuelve true si se actualizó algún apunte.
    /// </summary>
    public bool AsignarCentroCoste(MovimientoBancario movimiento, string codCentroCoste)
    {
        // Returns true only when at least one journal line was rewritten. The movement's own
        // centre is updated either way.
        bool apuntesActualizados = false;
        // Both the entry number and its date are needed to find the lines. Without them only the
        // movement row is updated.
        if (movimiento.Asiento.HasValue && movimiento.FechaAsiento.HasValue)
        {
            using var cn = _conexion();
            cn.Open();
            string tabla = ResolverTabla(cn, "Apuntes");
            var campos = ObtenerCampos(cn, tabla);
            // An Apuntes table without a CentroCoste column leaves the journal untouched.
            string? campoCentro = ResolverCampoOpcional(campos, "CentroCoste");
            if (campoCentro != null)
            {
                string campoFecha = ResolverCampo(campos, "FechaAsiento");
                string campoAsiento = ResolverCampo(campos, "Asiento");
                string campoSeccion = ResolverCampo(campos, "Seccion");
                string campoCuenta = ResolverCampo(campos, "CodCuenta");

                var cuentas = new List<string>();
                using (var cmd = cn.CreateCommand())
                {
                    // The entry's lines are identified by date, number and section, the same three
                    // values used when the entry was posted.
                    cmd.CommandText =
                        $"SELECT {C(campoCuenta)} FROM {C(tabla)} WHERE {C(campoFecha)} = {DbEngineHelper.Placeholder(1)} AND {C(campoAsiento)} = {DbEngineHelper.Placeholder(2)} AND {C(campoSeccion)} = {DbEngineHelper.Placeholder(3)}";
                    DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), movimiento.FechaAsiento.Value.Date);
                    DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), movimiento.Asiento.Value);
                    DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), movimiento.SeccionAsiento);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        string codCuenta = rd.IsDBNull(0) ? "" : rd.GetValue(0)?.ToString() ?? "";
                        if (!string.IsNullOrWhiteSpace(codCuenta))
                            cuentas.Add(codCuenta.Trim());
                    }
                }

                // Only accounts starting with 6 or 7 get the centre, with repeats removed. In an
                // entry on 5720001 and 6260001, only 6260001 is updated.
                var cuentasAnaliticas = cuentas
                    .Where(c => c.Length > 0 && (c[0] == '6' || c[0] == '7'))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (cuentasAnaliticas.Count > 0)
                {
                    // Placeholders 1 to 4 are taken by the centre, date, entry and section, so the
                    // IN list starts at 5. Two accounts give markers 5 and 6.
                    string marcadores = string.Join(", ", Enumerable.Range(5, cuentasAnaliticas.Count).Select(DbEngineHelper.Placeholder));
                    string sql =
                        $"UPDATE {C(tabla)} SET {C(campoCentro)} = {DbEngineHelper.Placeholder(1)} " +
                        $"WHERE {C(campoFecha)} = {DbEngineHelper.Placeholder(2)} AND {C(campoAsiento)} = {DbEngineHelper.Placeholder(3)} AND {C(campoSeccion)} = {DbEngineHelper.Placeholder(4)} AND {C(campoCuenta)} IN ({marcadores})";
                    var valores = new List<object> { codCentroCoste, movimiento.FechaAsiento.Value.Date, movimiento.Asiento.Value, movimiento.SeccionAsiento };
                    valores.AddRange(cuentasAnaliticas);
                    Ejecutar(cn, sql, valores);
                    apuntesActualizados = true;
                }
            }
        }

        // The movement keeps the centre even when no journal line could take it.
        ActualizarMovimiento(movimiento.CodMovimiento, m =>
        {
            m.CodCentroCoste = codCentroCoste;
        });
        return apuntesActualizados;
    }

    // ------------------------------------------------------------------
    // División de movimientos y líneas de diferencia
    // ------------------------------------------------------------------

    public void DividirMovimiento(MovimientoBancario movimiento, List<ParteDivisionMovimiento> partes)
    {
        // Splits without a bank account or cost centre and discards the entry number.
        DividirMovimiento(movimiento, partes, null, null);
    }

    /// <summary>
    /// Divide un movimiento con las partes tal como se teclean en el diálogo "Dividir movimiento":
    /// importes en texto, y subcuentas y asuntos en listas alineadas con ellos (subcuentas null si no
    /// se clasifican). El tercero de cada parte es cliente si el movimiento es un cobro.
    /// </summary>
    public int DividirMovimiento(MovimientoBancario movimiento, string codCuentaBanco, List<string> importes, List<string?>? subcuentas, List<string?> asuntos)
    {
        // Amounts are parsed with ExtractoImportService.ParsearImporte. Every part counts as a
        // client when the movement is zero or positive. A blank asunto falls back to the
        // movement's concept, and a null subcuentas list leaves every part without a subaccount.
        var partes = importes.Select((importe, i) => new ParteDivisionMovimiento
        {
            Importe = ExtractoImportService.ParsearImporte(importe),
            EsCliente = movimiento.Importe >= 0m,
            Asunto = string.IsNullOrWhiteSpace(asuntos.ElementAtOrDefault(i)) ? movimiento.Concepto : asuntos[i]!.Trim(),
            CodSubcuenta = subcuentas?.ElementAtOrDefault(i)?.Trim() ?? string.Empty
        }).ToList();
        // The bank account chosen in the dialog is passed on, and no cost centre.
        return DividirMovimiento(movimiento, partes, codCuentaBanco, null);
    }

    /// <summary>
    /// Divide un movimiento en varios pagos. Los pagos con subcuenta se contabilizan juntos
    /// en un asiento; los demás se crean como movimientos hijos pendientes de identificar.
    /// Devuelve el número de asiento generado (0 si no hubo).
    /// </summary>
    public int DividirMovimiento(MovimientoBancario movimiento, List<ParteDivisionMovimiento> partes, string? codCuentaBanco, string? codCentroCoste)
    {
        // A child, one with a non-zero MovimientoOrigen, cannot be split again, so splits are
        // never more than one level deep.
        if (movimiento.MovimientoOrigen != 0)
            throw new InvalidOperationException("Este movimiento ya es, a su vez, un reparto de otro -- no se puede volver a dividir.");
        if (movimiento.Estado == EstadoConciliacion.Dividido)
            throw new InvalidOperationException("Este movimiento ya está dividido.");
        if (partes == null || partes.Count < 2)
            throw new InvalidOperationException("Indica al menos dos pagos para dividir.");
        // Parts are entered as positive amounts. The sign is taken from the parent when children
        // are inserted.
        foreach (var parte in partes)
        {
            if (parte.Importe <= decimal.Zero)
                throw new InvalidOperationException("Cada pago necesita un importe mayor que cero.");
        }

        var conSubcuenta = partes.Where(p => p.TieneSubcuenta).ToList();
        var sinSubcuenta = partes.Where(p => !p.TieneSubcuenta).ToList();
        // Parts with a subaccount are posted as one entry before any child is inserted. The number
        // is 0 when no part has a subaccount.
        int numeroAsiento = conSubcuenta.Count > 0 ? ContabilizarPagosConSubcuenta(movimiento, conSubcuenta, codCuentaBanco, codCentroCoste) : 0;

        using var cn = _conexion();
        cn.Open();
        string tabla = ResolverTabla(cn, "MovimientosBancarios");
        var campos = ObtenerCampos(cn, tabla);
        // Child codes start at MAX+1 and are incremented locally for each insert.
        int siguiente = SiguienteCodigo(cn, tabla, ResolverCampo(campos, "CodMovimiento"));

        foreach (var parte in sinSubcuenta)
        {
            // A child of a −300.00 payment split into 100 and 200 is stored as −100.00 and
            // −200.00.
            decimal importe = movimiento.Importe < decimal.Zero ? -Math.Abs(parte.Importe) : Math.Abs(parte.Importe);
            string asunto = string.IsNullOrWhiteSpace(parte.Asunto) ? movimiento.Concepto : parte.Asunto.Trim();
            var columnas = new List<string>();
            var valores = new List<object>();
            AddInsertIfExists(campos, columnas, valores, "CodMovimiento", siguiente);
            AddInsertIfExists(campos, columnas, valores, "CodCuentaBanco", movimiento.CodCuentaBanco);
            AddInsertIfExists(campos, columnas, valores, "FechaMov", movimiento.FechaMov.Date);
            AddInsertIfExists(campos, columnas, valores, "Concepto", asunto);
            AddInsertIfExists(campos, columnas, valores, "Importe", Convert.ToDouble(importe, CultureInfo.InvariantCulture));
            AddInsertIfExists(campos, columnas, valores, "Referencia", movimiento.Referencia.Trim());
            // The part's asunto serves as both concept and type of the child.
            AddInsertIfExists(campos, columnas, valores, "TipoMovimiento", asunto);
            AddInsertIfExists(campos, columnas, valores, "Estado", CodigoEstado(EstadoConciliacion.PendienteIdentificar));
            AddInsertIfExists(campos, columnas, valores, "CodTercero", parte.CodTercero.Trim());
            AddInsertIfExists(campos, columnas, valores, "NombreTercero", parte.NombreTercero.Trim());
            // The party type stays blank unless the part names a party; otherwise it is "C" or "P"
            // from EsCliente.
            AddInsertIfExists(campos, columnas, valores, "TipoTercero", string.IsNullOrWhiteSpace(parte.CodTercero) ? "" : parte.EsCliente ? "C" : "P");
            AddInsertIfExists(campos, columnas, valores, "Seccion", "0");
            AddInsertIfExists(campos, columnas, valores, "FechaImportacion", DateTime.Today);
            // The suffix gives each child its own hash. A parent hash "abc" and child code 57 give
            // "abc#DIV57", so children neither collide with the parent nor with each other in
            // LeerHashesExistentes.
            AddInsertIfExists(campos, columnas, valores, "HashLinea", $"{movimiento.HashLinea}#DIV{siguiente}");
            AddInsertIfExists(campos, columnas, valores, "Duplicado", false);
            // The parent's code links the child, and EliminarLoteImportacion and DeshacerDivision
            // use it to find children.
            AddInsertIfExists(campos, columnas, valores, "MovimientoOrigen", movimiento.CodMovimiento);
            string sql = $"INSERT INTO {C(tabla)} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", Enumerable.Range(1, valores.Count).Select(DbEngineHelper.Placeholder))})";
            Ejecutar(cn, sql, valores);
            siguiente++;
        }

        DateTime fechaAsiento = movimiento.FechaMov;
        ActualizarMovimiento(movimiento.CodMovimiento, m =>
        {
            // When every part was posted there are no children, so the parent is marked
            // Clasificado. Otherwise it becomes Dividido, which DeshacerDivision requires. For
            // example, three parts with two subaccounts give one entry, one child and a Dividido
            // parent.
            if (sinSubcuenta.Count == 0 && numeroAsiento > 0)
            {
                m.Estado = EstadoConciliacion.Clasificado;
                m.Nota = $"Repartido en {conSubcuenta.Count} apuntes por subcuenta, en el asiento {numeroAsiento}.";
            }
            else
            {
                m.Estado = EstadoConciliacion.Dividido;
                m.Nota = numeroAsiento > 0
                    ? $"Dividido en {partes.Count} pagos ({conSubcuenta.Count} con subcuenta, contabilizados en el asiento {numeroAsiento}; {sinSubcuenta.Count} pendientes de identificar)."
                    : $"Dividido en {partes.Count} pagos.";
            }
            // The entry is stored on the parent in section "0", matching
            // ContabilizarPagosConSubcuenta, so DeshacerDivision can delete it.
            if (numeroAsiento > 0)
            {
                m.Asiento = numeroAsiento;
                m.FechaAsiento = fechaAsiento;
                m.SeccionAsiento = "0";
            }
        });
        return numeroAsiento;
    }

    /// <summary>Genera un único asiento con los pagos que ya traen subcuenta. Devuelve su número.</summary>
    private int ContabilizarPagosConSubcuenta(MovimientoBancario movimiento, List<ParteDivisionMovimiento> conSubcuenta, string? codCuentaBanco, string? codCentroCoste)
    {
        // Without an explicit bank account, the movement's own account is used.
        string codBanco = string.IsNullOrWhiteSpace(codCuentaBanco) ? movimiento.CodCuentaBanco : codCuentaBanco;
        var cuentaBanco = ObtenerCuentasBanco().FirstOrDefault(c => c.CodCuentaBanco.Equals(codBanco, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("No se ha encontrado la cuenta bancaria propia indicada.");
        if (string.IsNullOrWhiteSpace(cuentaBanco.CodCuenta))
            throw new InvalidOperationException($"La cuenta bancaria '{cuentaBanco.Descripcion}' no tiene indicada su subcuenta contable (572...) -- sin ella no se puede generar el asiento de los pagos con subcuenta.");

        var repoAsientos = new AccessAsientoRepository();
        DateTime fechaAsiento = movimiento.FechaMov;
        string seccion = "0";
        // Always posted in section "0".
        int numeroAsiento = repoAsientos.ObtenerSiguienteNumeroAsiento(seccion);
        string descripcion = string.IsNullOrWhiteSpace(movimiento.TipoMovimiento)
            ? movimiento.Concepto
            : $"{movimiento.TipoMovimiento}: {movimiento.Concepto}";
        var cabecera = new AsientoCabecera
        {
            FechaAsiento = fechaAsiento, Asiento = numeroAsiento, Seccion = seccion, Tipo = "",
        };
        // The journal lines are built by RepartoMovimientoService.ConstruirApuntes from the parts,
        // the expense flag, the bank subcuenta and the texts. Each line gets a cost centre only if
        // CentroCosteSiAplica accepts its account.
        var lineas = RepartoMovimientoService.ConstruirApuntes(
            conSubcuenta,
            movimiento.Importe < decimal.Zero,
            cuentaBanco.CodCuenta!,
            descripcion,
            movimiento.Concepto,
            cuenta => CentroCosteSiAplica(cuenta, codCentroCoste));
        repoAsientos.GuardarAsiento(cabecera, lineas, true, null, null, null);
        return numeroAsiento;
    }

    /// <summary>
    /// Crea un movimiento hijo con la diferencia entre el movimiento y la factura con la que
    /// se concilia. Devuelve el código del movimiento nuevo.
    /// </summary>
    public int CrearLineaDiferencia(MovimientoBancario movimiento, decimal importeDiferencia, string concepto)
    {
        // Differences under one cent are rejected. 0.004 counts as zero, while 0.01 creates a
        // line.
        if (Math.Abs(importeDiferencia) < 0.01m)
            throw new InvalidOperationException("La diferencia es cero -- no hay ninguna línea que crear.");

        using var cn = _conexion();
        cn.Open();
        string tabla = ResolverTabla(cn, "MovimientosBancarios");
        var campos = ObtenerCampos(cn, tabla);
        int codMovimiento = SiguienteCodigo(cn, tabla, ResolverCampo(campos, "CodMovimiento"));
        // The sign follows the parent, not the difference. For a −100.00 parent, a difference of 5
        // or −5 is stored as −5.00.
        decimal importe = movimiento.Importe < decimal.Zero ? -Math.Abs(importeDiferencia) : Math.Abs(importeDiferencia);
        string texto = string.IsNullOrWhiteSpace(concepto) ? movimiento.Concepto : concepto.Trim();

        var columnas = new List<string>();
        var valores = new List<object>();
        AddInsertIfExists(campos, columnas, valores, "CodMovimiento", codMovimiento);
        AddInsertIfExists(campos, columnas, valores, "CodCuentaBanco", movimiento.CodCuentaBanco);
        AddInsertIfExists(campos, columnas, valores, "FechaMov", movimiento.FechaMov.Date);
        AddInsertIfExists(campos, columnas, valores, "Concepto", texto);
        AddInsertIfExists(campos, columnas, valores, "Importe", Convert.ToDouble(importe, CultureInfo.InvariantCulture));
        AddInsertIfExists(campos, columnas, valores, "Referencia", movimiento.Referencia.Trim());
        AddInsertIfExists(campos, columnas, valores, "TipoMovimiento", texto);
        AddInsertIfExists(campos, columnas, valores, "Estado", CodigoEstado(EstadoConciliacion.PendienteIdentificar));
        AddInsertIfExists(campos, columnas, valores, "CodTercero", "");
        AddInsertIfExists(campos, columnas, valores, "NombreTercero", "");
        AddInsertIfExists(campos, columnas, valores, "TipoTercero", "");
        AddInsertIfExists(campos, columnas, valores, "Seccion", "0");
        AddInsertIfExists(campos, columnas, valores, "FechaImportacion", DateTime.Today);
        // The "#DIF" suffix keeps the hash distinct from the parent's and from "#DIV" children.
        AddInsertIfExists(campos, columnas, valores, "HashLinea", $"{movimiento.HashLinea}#DIF{codMovimiento}");
        AddInsertIfExists(campos, columnas, valores, "Duplicado", false);
        // The line is linked as a child, so it blocks EliminarLoteImportacion of the parent's lot
        // if the parent is Dividido. The parent itself is not updated here.
        AddInsertIfExists(campos, columnas, valores, "MovimientoOrigen", movimiento.CodMovimiento);
        AddInsertIfExists(campos, columnas, valores, "Nota", $"Diferencia del movimiento #{movimiento.CodMovimiento} al conciliarlo con una factura de otro importe.");
        string sql = $"INSERT INTO {C(tabla)} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", Enumerable.Range(1, valores.Count).Select(DbEngineHelper.Placeholder))})";
        Ejecutar(cn, sql, valores);
        return codMovimiento;
    }

    /// <summary>
    /// Deshace la división de un movimiento: borra los pagos hijos (si ninguno está ya
    /// resuelto), elimina el asiento de los pagos con subcuenta y deja el movimiento pendiente.
    /// </summary>
    public void DeshacerDivision(MovimientoBancario movimiento, string codCuentaBanco)
    {
        // Only Dividido movements can be undone here. A split whose parts all had subaccounts is
        // Clasificado and goes through DeshacerConciliacion.
        if (movimiento.Estado != EstadoConciliacion.Dividido)
            throw new InvalidOperationException("Este movimiento no está dividido -- no hay ninguna división que deshacer aquí.");

        var hijos = ObtenerMovimientos(codCuentaBanco, null, null)
            .Where(m => m.MovimientoOrigen == movimiento.CodMovimiento)
            .ToList();
        // Children with their own entry block the undo. Duplicate children do not, since they
        // carry no entry.
        var resueltos = hijos
            .Where(h => !h.Duplicado && (h.Estado == EstadoConciliacion.Conciliado || h.Estado == EstadoConciliacion.Clasificado))
            .ToList();
        if (resueltos.Count > 0)
        {
            string detalle = string.Join(" | ", resueltos.Select(h => $"{h.FechaMov:dd/MM/yyyy} {h.Concepto} ({h.Importe:N2})"));
            throw new InvalidOperationException(
                $"No se puede deshacer la división: {resueltos.Count} de los pagos que generó ya están resueltos (tienen su propio asiento contable) -- deshazlos o bórralos uno a uno primero, desde la rejilla normal: {detalle}");
        }

        // Children are deleted one by one by their code on a single connection.
        if (hijos.Count > 0)
        {
            using var cn = _conexion();
            cn.Open();
            string tabla = ResolverTabla(cn, "MovimientosBancarios");
            string campoPk = ResolverCampo(ObtenerCampos(cn, tabla), "CodMovimiento");
            foreach (var hijo in hijos)
            {
                string sql = $"DELETE FROM {C(tabla)} WHERE {C(campoPk)} = {DbEngineHelper.Placeholder(1)}";
                Ejecutar(cn, sql, new List<object> { hijo.CodMovimiento });
            }
        }

        // The parent's entry is deleted only when a number is stored. Parents split without any
        // subaccount part carry none.
        if (movimiento.Asiento.HasValue && movimiento.Asiento.Value > 0)
        {
            var asiento = new AsientoCabecera
            {
                FechaAsiento = movimiento.FechaAsiento ?? movimiento.FechaMov,
                Asiento = movimiento.Asiento.Value,
                Seccion = string.IsNullOrWhiteSpace(movimiento.SeccionAsiento) ? "0" : movimiento.SeccionAsiento,
                Tipo = "",
            };
            new AccessAsientoRepository().EliminarAsiento(asiento);
        }

        ActualizarMovimiento(movimiento.CodMovimiento, m =>
        {
            // Uses the same state rule as DeshacerResolucionSinValidar: positive amounts return to
            // PendienteFactura, others to PendienteIdentificar.
            m.Estado = m.Importe > decimal.Zero ? EstadoConciliacion.PendienteFactura : EstadoConciliacion.PendienteIdentificar;
            m.Nota = string.Empty;
            m.Asiento = null;
            m.FechaAsiento = null;
            // A blank section is read back as "0" by LeerMovimiento.
            m.SeccionAsiento = string.Empty;
        });
    }

    /// <summary>Lee un movimiento, le aplica los cambios y guarda sus campos de conciliación.</summary>
    private void ActualizarMovimiento(int codMovimiento, Action<MovimientoBancario> cambios)
    {
        // Performs a read, change, write cycle on its own connection. Callers pass a delegate
        // instead of a full object, so fields they do not touch keep their stored values.
        using var cn = _conexion();
        cn.Open();
        string tabla = ResolverTabla(cn, "MovimientosBancarios");
        var campos = ObtenerCampos(cn, tabla);

        MovimientoBancario mov;
        string sqlLeer = $"SELECT * FROM {C(tabla)} WHERE {C(ResolverCampo(campos, "CodMovimiento"))} = {DbEngineHelper.Placeholder(1)}";
        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = sqlLeer;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codMovimiento);
            using var rd = cmd.ExecuteReader();
            // A code that no longer exists throws instead of updating nothing.
            if (!rd.Read())
                throw new InvalidOperationException($"No se ha encontrado el movimiento bancario {codMovimiento}.");
            mov = LeerMovimiento(rd);
        }

        cambios(mov);

        var sets = new List<string>();
        var valores = new List<object>();
        // Only the reconciliation fields are written. Concept, amount, dates, hash, lot and origin
        // never change through this path.
        AddSetIfExists(campos, sets, valores, "TipoMovimiento", mov.TipoMovimiento);
        AddSetIfExists(campos, sets, valores, "Estado", CodigoEstado(mov.Estado));
        AddSetIfExists(campos, sets, valores, "CodTercero", mov.CodTercero);
        AddSetIfExists(campos, sets, valores, "NombreTercero", mov.NombreTercero);
        // The receipt type goes back to its "C"/"P"/"" code, the reverse of LeerMovimiento's
        // mapping.
        AddSetIfExists(campos, sets, valores, "TipoTercero", mov.TipoDocumento switch
        {
            TipoDocumentoConciliado.ReciboCliente => "C",
            TipoDocumentoConciliado.ReciboProveedor => "P",
            _ => "",
        });
        AddSetIfExists(campos, sets, valores, "Seccion", mov.Seccion);
        AddSetIfExists(campos, sets, valores, "NumFactura", mov.NumFactura);
        AddSetIfExists(campos, sets, valores, "NumRecibo", mov.NumRecibo);
        AddSetIfExists(campos, sets, valores, "CodCuentaManual", mov.CodCuentaManual);
        AddSetIfExists(campos, sets, valores, "CodCentroCoste", mov.CodCentroCoste);
        // Null entry, date and confidence are written as NULL, so undo operations really clear
        // them.
        AddSetIfExists(campos, sets, valores, "Asiento", mov.Asiento.HasValue ? (object)mov.Asiento.Value : DBNull.Value);
        AddSetIfExists(campos, sets, valores, "FechaAsiento", mov.FechaAsiento.HasValue ? (object)mov.FechaAsiento.Value.Date : DBNull.Value);
        AddSetIfExists(campos, sets, valores, "SeccionAsiento", mov.SeccionAsiento);
        AddSetIfExists(campos, sets, valores, "Confianza", mov.Confianza.HasValue ? (object)mov.Confianza.Value : DBNull.Value);
        AddSetIfExists(campos, sets, valores, "Nota", mov.Nota);
        AddSetIfExists(campos, sets, valores, "Duplicado", mov.Duplicado);
        // A table without any of these columns makes the update a no-op.
        if (sets.Count == 0) return;
        valores.Add(codMovimiento);
        string sql = $"UPDATE {C(tabla)} SET {string.Join(", ", sets)} WHERE {C(ResolverCampo(campos, "CodMovimiento"))} = {DbEngineHelper.Placeholder(valores.Count)}";
        Ejecutar(cn, sql, valores);
    }

    // ------------------------------------------------------------------
    // Conciliación automática
    // ------------------------------------------------------------------

    /// <summary>
    /// Recorre los movimientos pendientes y resuelve los que tienen una propuesta de
    /// confianza suficiente (recibo coincidente o regla marcada como automática).
    /// Devuelve cuántos se resolvieron.
    /// </summary>
    public int ConciliarAutomatico(string codCuentaBanco, DateTime? desde, DateTime? hasta, string cuentaBancoActual)
    {
        int resueltos = 0;
        // Only PendienteIdentificar and PendienteFactura movements are considered. Revisar,
        // CobroPendienteAsignar and resolved states are left alone.
        var pendientes = ObtenerMovimientos(codCuentaBanco, desde, hasta)
            .Where(m => m.Estado == EstadoConciliacion.PendienteIdentificar || m.Estado == EstadoConciliacion.PendienteFactura)
            .ToList();
        // The lists are loaded once for the whole run. Rules and aliases learned while the loop
        // runs are not seen by later movements of the same run.
        var reglas = ObtenerReglas();
        var aliases = ObtenerAlias();
        var proveedores = new AccessProveedorRepository().ObtenerTodos();
        var clientes = new AccessClienteRepository().ObtenerTodos();

        foreach (var mov in pendientes)
        {
            var propuesta = ProponerCoincidencia(mov, reglas, aliases, proveedores, clientes);
            // Only receipt matches (98) clear the threshold of 90 on this branch. Party-only
            // matches (55) never do.
            if (propuesta.Tipo == TipoPropuesta.ReciboCoincidente && propuesta.Confianza >= UmbralConfianzaAutomatica)
            {
                bool esCliente = propuesta.TipoDocumento == TipoDocumentoConciliado.ReciboCliente;
                var filtro = new EfectosFiltro
                {
                    CodTercero = propuesta.CodTercero,
                    EstadoCobroPago = 0,
                    EstadoImpresion = 2,
                };
                // The proposal carries only identifiers, so the receipt is searched again and
                // matched on section, invoice and receipt number. If it no longer appears, the
                // movement is skipped.
                var recibo = new AccessReciboRepository().Buscar(esCliente, filtro)
                    .FirstOrDefault(r => (string.IsNullOrWhiteSpace(r.Seccion) ? "0" : r.Seccion) == propuesta.Seccion
                                         && r.NumFactura == propuesta.NumFactura
                                         && r.NumRecibo == propuesta.NumRecibo);
                if (recibo != null)
                {
                    // Automatic reconciliations carry no cost centre and record the proposal's
                    // confidence.
                    ConciliarConRecibo(mov, esCliente, recibo, cuentaBancoActual, null, propuesta.Confianza);
                    resueltos++;
                }
            }
            else if (propuesta.Tipo == TipoPropuesta.ReglaCoincidente && propuesta.ConciliarAutomatico && propuesta.Confianza >= UmbralConfianzaAutomatica)
            {
                // The classification keeps the movement's current type and uses the rule's account
                // and cost centre. Like the receipt branch, it posts to cuentaBancoActual, not to
                // codCuentaBanco.
                ClasificarMovimiento(mov, cuentaBancoActual, propuesta.CodCuenta, mov.TipoMovimiento, propuesta.CodCentroCoste);
                resueltos++;
            }
        }
        return resueltos;
    }

    /// <summary>Tipo de movimiento deducido del concepto del banco (y del signo del importe si no hay pistas).</summary>
    public static string InferirTipoMovimiento(string concepto, decimal importe)
    {
        // Checks run in a fixed order and the first hit wins. "RECIBO COMISION" becomes "Comisión
        // bancaria", and "TRANSFERENCIA NOMINA" becomes "Nómina".
        string c = Normalizar(concepto);
        if (c.Contains("COMISION", StringComparison.Ordinal) || c.Contains("MANTENIMIENTO", StringComparison.Ordinal))
            return "Comisión bancaria";
        if (c.Contains("INTERES", StringComparison.Ordinal))
            return "Intereses";
        if (c.Contains("VISA", StringComparison.Ordinal) || c.Contains("TPV", StringComparison.Ordinal) || c.Contains("TARJETA", StringComparison.Ordinal))
            return "Tarjeta";
        if (c.Contains("NOMINA", StringComparison.Ordinal))
            return "Nómina";
        if (c.Contains("TRASPASO", StringComparison.Ordinal))
            return "Traspaso";
        if (c.Contains("SEPA", StringComparison.Ordinal) || c.Contains("RECIBO", StringComparison.Ordinal))
            return "Recibo";
        if (c.Contains("TRANSFERENCIA", StringComparison.Ordinal) || c.Contains("TRANSF", StringComparison.Ordinal))
            return "Transferencia";
        // With no keyword, the sign decides: negative is "Pago", zero or positive is "Cobro".
        return importe < decimal.Zero ? "Pago" : "Cobro";
    }

    // ------------------------------------------------------------------
    // Helpers de acceso a datos
    // ------------------------------------------------------------------

    private static void Ejecutar(System.Data.Common.DbConnection cn, string sql, List<object> parametros)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        // Parameters are named 1..n in list order, matching the Placeholder numbers the builders
        // used.
        for (int i = 0; i < parametros.Count; i++)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), parametros[i] ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    private static int SiguienteCodigo(System.Data.Common.DbConnection cn, string tabla, string campoClave)
    {
        // The next code is the current maximum plus one. A maximum of 41 gives 42, and an empty
        // table (NULL maximum) gives 1.
        string sql = $"SELECT MAX({C(campoClave)}) FROM {C(tabla)}";
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        object? maximo = cmd.ExecuteScalar();
        if (maximo == null || maximo == DBNull.Value)
            return 1;
        return Convert.ToInt32(maximo, CultureInfo.InvariantCulture) + 1;
    }

    /// <summary>Código con el que se guarda un estado de conciliación en la BD.</summary>
    internal static string CodigoEstado(EstadoConciliacion estado)
    {
        // Any state not listed is stored as "PID".
        return estado switch
        {
            EstadoConciliacion.Conciliado => "CONC",
            EstadoConciliacion.PendienteFactura => "PFAC",
            EstadoConciliacion.PendienteIdentificar => "PID",
            EstadoConciliacion.CobroPendienteAsignar => "CPEN",
            EstadoConciliacion.Clasificado => "CLAS",
            EstadoConciliacion.Revisar => "REV",
            EstadoConciliacion.Dividido => "DIVI",
            _ => "PID",
        };
    }

    /// <summary>
    /// Traduce un código de estado guardado en la BD a su enum -- tolerante (cualquier
    /// valor desconocido cae a PendienteIdentificar en vez de reventar la carga de la rejilla).
    /// </summary>
    internal static EstadoConciliacion DesdeCodigoEstado(string? codigo)
    {
        // Trims and upper-cases first, so " conc " reads as Conciliado. Any other value becomes
        // PendienteIdentificar.
        return (codigo ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "CONC" => EstadoConciliacion.Conciliado,
            "PFAC" => EstadoConciliacion.PendienteFactura,
            "PID" => EstadoConciliacion.PendienteIdentificar,
            "CPEN" => EstadoConciliacion.CobroPendienteAsignar,
            "CLAS" => EstadoConciliacion.Clasificado,
            "REV" => EstadoConciliacion.Revisar,
            "DIVI" => EstadoConciliacion.Dividido,
            _ => EstadoConciliacion.PendienteIdentificar,
        };
    }

    /// <summary>¿La columna existe y tiene valor? (sin lanzar excepción si no existe).</summary>
    private static bool HasValue(System.Data.Common.DbDataReader rd, string campo)
    {
        // GetOrdinal throws when the column does not exist, and the catch turns that into false.
        try { return rd.GetOrdinal(campo) >= 0 && !rd.IsDBNull(rd.GetOrdinal(campo)); }
        catch { return false; }
    }

    private static string GetString(System.Data.Common.DbDataReader rd, string campo)
    {
        try
        {
            // Any value is returned as its ToString. A missing column or a NULL yields "".
            int i = rd.GetOrdinal(campo);
            return i >= 0 && !rd.IsDBNull(i) ? rd.GetValue(i)?.ToString() ?? string.Empty : string.Empty;
        }
        catch { return string.Empty; }
    }

    private static int GetInt(System.Data.Common.DbDataReader rd, string campo)
    {
        try
        {
            int i = rd.GetOrdinal(campo);
            // Convert.ToInt32 rounds doubles to the nearest integer, with halves going to the even
            // one, so 2.5 reads as 2. A missing or unconvertible value gives 0.
            return i >= 0 && !rd.IsDBNull(i) ? Convert.ToInt32(rd.GetValue(i), CultureInfo.InvariantCulture) : 0;
        }
        catch { return 0; }
    }

    private static decimal GetDecimal(System.Data.Common.DbDataReader rd, string campo)
    {
        try
        {
            int i = rd.GetOrdinal(campo);
            // Turns the double values that the inserts store back into decimal. A missing or
            // unconvertible value gives zero.
            return i >= 0 && !rd.IsDBNull(i) ? Convert.ToDecimal(rd.GetValue(i), CultureInfo.InvariantCulture) : decimal.Zero;
        }
        catch { return decimal.Zero; }
    }

    private static bool GetBool(System.Data.Common.DbDataReader rd, string campo, bool porDefecto)
    {
        try
        {
            int i = rd.GetOrdinal(campo);
            // Accepts real booleans, numbers (non-zero is true) and the strings "True"/"False".
            // Anything else, a NULL or a missing column gives porDefecto.
            return i >= 0 && !rd.IsDBNull(i) ? Convert.ToBoolean(rd.GetValue(i), CultureInfo.InvariantCulture) : porDefecto;
        }
        catch { return porDefecto; }
    }

    private static DateTime? GetDate(System.Data.Common.DbDataReader rd, string campo)
    {
        try
        {
            int i = rd.GetOrdinal(campo);
            // A missing, NULL or unconvertible value gives null, and LeerMovimiento replaces it
            // with today where a date is required.
            return i >= 0 && !rd.IsDBNull(i) ? Convert.ToDateTime(rd.GetValue(i), CultureInfo.InvariantCulture) : null;
        }
        catch { return null; }
    }
}
