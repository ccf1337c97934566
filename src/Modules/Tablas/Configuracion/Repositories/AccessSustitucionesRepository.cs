using System.Data;
using System.Data.Common;
using System.Globalization;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Tablas.Configuracion.Repositories;

/// <summary>
/// Las facturas ya sustituidas por otra: tabla <c>FacturasSustituidas</c>, una fila por
/// factura sustituida, con su sustituta, la <c>FechaSustituida</c> y la fecha de la sustitución.
/// </summary>
public sealed class AccessSustitucionesRepository
{
    public const string Tabla            = "FacturasSustituidas";
    public const string CampoSustituida  = "NumSerieSustituida";
    public const string CampoSustituta   = "NumSerieSustituta";
    public const string CampoFechaSustituida = "FechaSustituida";
    public const string CampoFecha       = "FechaSustitucion";

    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>Si la base de datos de la empresa tiene la tabla.</summary>
    public static bool Existe(DbConnection cn)
        => DbEngineHelper.ObtenerColumnasTabla(cn, Tabla).Count > 0;

    /// <summary>
    /// Todas las filas de la tabla, en una sola lectura: <c>NumSerieSustituida</c> →
    /// <c>NumSerieSustituta</c>. Vacío si no hay sustituciones o no hay tabla.
    /// </summary>
    public Dictionary<string, string> SustituidosPorNumero()
    {
        // Keys are compared case-insensitively. If a number appears twice, the last row read wins.
        var mapa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            if (!Existe(cn)) return mapa;

            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT {C(CampoSustituida)}, {C(CampoSustituta)} FROM {C(Tabla)}";
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var sustituida  = rd.IsDBNull(0) ? "" : (Convert.ToString(rd.GetValue(0), CultureInfo.InvariantCulture) ?? "").Trim();
                var sustituta   = rd.IsDBNull(1) ? "" : (Convert.ToString(rd.GetValue(1), CultureInfo.InvariantCulture) ?? "").Trim();
                // Rows without a replaced number are skipped. A row with an empty substitute still
                // counts as replaced, mapping to "".
                if (sustituida.Length > 0) mapa[sustituida] = sustituta;
            }
        }
        catch (Exception) { /* sin la tabla en esta empresa no hay sustituciones */ }
        return mapa;
    }

    /// <summary>
    /// Los números de las facturas que ya están sustituidas.
    /// </summary>
    public HashSet<string> NumerosDeTicketsSustituidos()
    {
        var n = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var par in SustituidosPorNumero())
            if (par.Key.Length > 0) n.Add(par.Key);
        return n;
    }

    /// <summary>
    /// La condición que deja fuera las facturas ya sustituidas. Devuelve cadena vacía si no hay
    /// tabla o si no hay ninguna sustitución.
    /// </summary>
    public static string CondicionQueDejaFueraLosSustituidos(DbConnection cn, string campoNumSerieFactura)
    {
        // An empty string means "no condition". Callers must leave it out of the WHERE clause, not
        // join it with AND.
        if (!Existe(cn)) return "";
        // With an empty table the subquery would exclude nothing, so it is left out entirely.
        if (!HayAlgunaSustitucion(cn)) return "";
        // Rows whose number is NULL are kept explicitly, since NOT IN alone would not return them.
        return $"({C(campoNumSerieFactura)} IS NULL OR {C(campoNumSerieFactura)} NOT IN " +
               $"(SELECT {C(CampoSustituida)} FROM {C(Tabla)} WHERE {C(CampoSustituida)} IS NOT NULL))";
    }

    /// <summary>
    /// Si la tabla tiene al menos una fila.
    /// </summary>
    public static bool HayAlgunaSustitucion(DbConnection cn)
    {
        try
        {
            if (!Existe(cn)) return false;
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM " + C(Tabla);
            object? n = cmd.ExecuteScalar();
            // ExecuteScalar may give null or DBNull; both count as no rows.
            return n is not null && n is not DBNull && Convert.ToInt32(n, CultureInfo.InvariantCulture) > 0;
        }
        catch (Exception) { return false; } // sin la tabla en esta empresa no hay sustituciones
    }

    /// <summary>
    /// La factura que sustituye a un ticket (<c>NumSerieSustituta</c> de su fila). Vacío si no
    /// está sustituido o no se ha podido leer.
    /// </summary>
    public string SustitutaDeTicket(string numSerieTicket)
    {
        // A blank number returns "" without opening a connection.
        if (string.IsNullOrWhiteSpace(numSerieTicket)) return "";
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            // Unlike SustitutaDe, errors here become "", so a read failure looks the same as "not
            // replaced".
            return SustitutaDe(cn, null, numSerieTicket);
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Las facturas sustituidas por <paramref name="numSerieSustituta"/>, cada una con su
    /// <c>FechaSustituida</c>.
    /// </summary>
    public List<(string Sustituida, DateTime? FechaSustituida)> SustituidasPor(string numSerieSustituta)
    {
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            return SustituidasPor(cn, numSerieSustituta);
        }
        catch (Exception) { return new(); } // sin la tabla en esta empresa no hay sustituciones
    }

    public static List<(string Sustituida, DateTime? FechaSustituida)> SustituidasPor(DbConnection cn, string numSerieSustituta)
    {
        var resultado = new List<(string, DateTime?)>();
        // A blank substitute returns an empty list before touching the database.
        if (string.IsNullOrWhiteSpace(numSerieSustituta)) return resultado;
        try
        {
            if (!Existe(cn)) return resultado;
            using var cmd = cn.CreateCommand();
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"SELECT {C(CampoSustituida)}, {C(CampoFechaSustituida)} FROM {C(Tabla)} WHERE {C(CampoSustituta)} = ?");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), numSerieSustituta.Trim());
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var sustituida = rd.IsDBNull(0) ? "" : (Convert.ToString(rd.GetValue(0), CultureInfo.InvariantCulture) ?? "").Trim();
                // A NULL date is kept as null. A value that does not convert throws, ending the
                // loop with only the rows read before it.
                DateTime? fecha = rd.IsDBNull(1) ? null : Convert.ToDateTime(rd.GetValue(1), CultureInfo.InvariantCulture);
                if (sustituida.Length > 0) resultado.Add((sustituida, fecha));
            }
        }
        catch (Exception) { }
        return resultado;
    }

    /// <summary>
    /// La factura que sustituye a un ticket, dentro de la conexión y transacción dadas. Vacío si
    /// no hay tabla o el ticket no está sustituido.
    /// </summary>
    public static string  SustitutaDe(DbConnection cn, DbTransaction? tx, string numSerieTicket)
    {
        // Errors after the table check are not caught here, so a caller in a transaction sees the
        // failure.
        if (!Existe(cn)) return "";

        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT {C(CampoSustituta)} FROM {C(Tabla)} WHERE {C(CampoSustituida)} = ?");
        // The number is trimmed, as it is when stored, so padded input still matches.
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), (numSerieTicket ?? "").Trim());
        using var rd = cmd.ExecuteReader();
        // Only the first matching row is read; a NULL substitute reads as "".
        if (!rd.Read() || rd.IsDBNull(0)) return "";
        return (Convert.ToString(rd.GetValue(0), CultureInfo.InvariantCulture) ?? "").Trim();
    }

    /// <summary>
    /// Anota las facturas sustituidas por una factura sustitutiva, una fila por cada una.
    /// </summary>
    public static void Anotar(
        DbConnection cn,
        DbTransaction? tx,
        string numSerieSustituta,
        IReadOnlyList<FacturaSustituidaRef> sustituidas,
        DateTime cuando)
    {
        // Without the table a ticket could be exchanged twice, so this stops instead of silently
        // skipping the record.
        if (!Existe(cn))
            throw new InvalidOperationException(
                "La tabla FacturasSustituidas no existe en esta empresa, y sin ella no se puede " +
                "garantizar que un ticket no se canjee dos veces. Pasa Actualiza.dbq " +
                "(Seleccione empresa > Actualizar) y vuelve a intentarlo.");

        // An empty list inserts nothing. Each row goes into the given transaction, and a failure
        // partway leaves commit or rollback to the caller.
        foreach (var sus in sustituidas)
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"INSERT INTO {C(Tabla)} ({C(CampoSustituida)}, {C(CampoSustituta)}, {C(CampoFechaSustituida)}, {C(CampoFecha)}) " +
                "VALUES (?, ?, ?, ?)");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), sus.NumSerieFactura);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), numSerieSustituta);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), sus.FechaExpedicion);
            // FechaSustituida is the replaced invoice's issue date; cuando is the moment of the
            // substitution, one value for all rows.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), cuando);
            cmd.ExecuteNonQuery();
        }
    }
}
