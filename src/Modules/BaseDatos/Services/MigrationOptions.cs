/*
 * Holds the settings for copying an Access database into PostgreSQL and builds the connection
 * strings from them. Validate throws unless the code runs on Windows, the Access file exists and a
 * target database name is given. AccessConnectionString picks the OLE DB provider from the file
 * extension. Pg builds a PostgreSQL connection string for any named database, using the shared
 * host, port and credentials.
 */
using System.Data.Common;
using SolvaDor.Shared.Data;
using Npgsql;
using NpgsqlTypes;

namespace SolvaDor.Modules.BaseDatos.Services;

public sealed class MigrationOptions
{
    public string AccessPath { get; init; } = "";
    public string AccessPassword { get; init; } = "";
    public string Host { get; init; } = "localhost";
    public int Port { get; init; } = 5432;
    public string AdminDatabase { get; init; } = "postgres";
    public string Username { get; init; } = "postgres";
    public string PostgreSqlPassword { get; init; } = "";
    public string TargetDatabase { get; init; } = "";
    public string Schema { get; init; } = "public";
    public bool IncludeData { get; init; }
    public bool DropExistingTables { get; init; }

    public void Validate()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("La lectura ACE/OLEDB requiere Windows.");
        if (!File.Exists(AccessPath)) throw new FileNotFoundException("No existe el fichero Access.", AccessPath);
        if (string.IsNullOrWhiteSpace(TargetDatabase)) throw new InvalidOperationException("Indica la base destino.");
    }
    public string AccessConnectionString
    {
        get
        {
            // .mdb files use the Jet 4.0 provider, while every other extension uses the name from
            // ProveedorAccess.
            var provider = Path.GetExtension(AccessPath).Equals(".mdb", StringComparison.OrdinalIgnoreCase)
                ? "Microsoft.Jet.OLEDB.4.0"
                : ProveedorAccess.Nombre;
            // When the password is empty nothing is appended, so the string ends with Persist
            // Security Info=False;.
            var password = string.IsNullOrEmpty(AccessPassword) ? "" : "Jet OLEDB:Database Password=" + AccessPassword + ";";
            return $"Provider={provider};Data Source={AccessPath};Persist Security Info=False;{password}";
        }
    }

    /// <summary>
    /// Timeout allows 15 seconds to connect, and CommandTimeout 0 lets long commands run without a
    /// time limit.
    /// </summary>
    public string Pg(string db) => new NpgsqlConnectionStringBuilder
    {
        Host = Host,
        Port = Port,
        Database = db,
        Username = Username,
        Password = PostgreSqlPassword,
        Timeout = 15,
        CommandTimeout = 0
    }.ConnectionString;
}
