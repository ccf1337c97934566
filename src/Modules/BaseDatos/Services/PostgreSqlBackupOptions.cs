/*
 * Carries PostgreSQL server settings, checks them, and turns them into Npgsql connection strings
 * that may target any database on that server.
 */
using Npgsql;

namespace SolvaDor.Modules.BaseDatos.Services;

public sealed record PostgreSqlBackupOptions(
    string Host,
    int Port,
    string Database,
    string Username,
    string Password)
{
    /// <summary>
    /// Password is not checked, so an empty one passes; the port must be between 1 and 65535.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Host)) throw new InvalidOperationException("Indica el servidor PostgreSQL.");
        if (Port <= 0 || Port > 65535) throw new InvalidOperationException("Puerto PostgreSQL no válido.");
        if (string.IsNullOrWhiteSpace(Database)) throw new InvalidOperationException("Indica la base de datos.");
        if (string.IsNullOrWhiteSpace(Username)) throw new InvalidOperationException("Indica el usuario PostgreSQL.");
    }

    /// <summary>
    /// The database comes from the argument, not the Database property; Npgsql reads both timeouts
    /// in seconds.
    /// </summary>
    public string ConnectionString(string database) => new NpgsqlConnectionStringBuilder
    {
        Host = Host,
        Port = Port,
        Database = database,
        Username = Username,
        Password = Password,
        Timeout = 15,
        CommandTimeout = 30,
        IncludeErrorDetail = true
    }.ConnectionString;
}
