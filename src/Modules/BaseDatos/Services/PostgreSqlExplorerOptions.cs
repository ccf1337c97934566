/*
 * Holds the connection settings for one database and schema, checks them with Validate and turns
 * them into an Npgsql connection string. The getter builds a new string on every read and does not
 * call Validate itself.
 */
using Npgsql;

namespace SolvaDor.Modules.BaseDatos.Services;

/// <summary>
/// Conexión PostgreSQL para el gestor de tablas.
/// </summary>
public sealed record PostgreSqlExplorerOptions(
    string Host,
    int Port,
    string Database,
    string Schema,
    string Username,
    string Password)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Host))
            throw new InvalidOperationException("Indica el servidor PostgreSQL.");
        // Only ports 1–65535 are accepted; 0 or 70000 throws.
        if (Port is <= 0 or > 65535)
            throw new InvalidOperationException("Puerto PostgreSQL no válido.");
        if (string.IsNullOrWhiteSpace(Database))
            throw new InvalidOperationException("Indica la base de datos PostgreSQL.");
        if (string.IsNullOrWhiteSpace(Schema))
            throw new InvalidOperationException("Indica el esquema PostgreSQL.");
        if (string.IsNullOrWhiteSpace(Username))
            throw new InvalidOperationException("Indica el usuario PostgreSQL.");
    }

    public string ConnectionString
    {
        get
        {
            // Schema is not part of the string. Timeout 15 limits connecting to 15 seconds, and
            // CommandTimeout 0 lets commands run with no time limit.
            return new NpgsqlConnectionStringBuilder
            {
                Host = Host,
                Port = Port,
                Database = Database,
                Username = Username,
                Password = Password,
                Timeout = 15,
                CommandTimeout = 0,
                IncludeErrorDetail = true
            }.ConnectionString;
        }
    }
}
