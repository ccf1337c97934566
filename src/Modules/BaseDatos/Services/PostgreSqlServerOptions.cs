/*
 * Holds server-level settings and builds a connection string for any database the caller names, so
 * one options value can reach several databases.
 */
using Npgsql;

namespace SolvaDor.Modules.BaseDatos.Services;

/// <summary>
/// Conexión a un servidor PostgreSQL; la base de datos se indica al construir la cadena.
/// </summary>
public sealed record PostgreSqlServerOptions(
    string Host,
    int Port,
    string Username,
    string Password,
    string PreferredDatabase = "")
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Host))
            throw new InvalidOperationException("Indica el servidor PostgreSQL.");
        if (Port is <= 0 or > 65535)
            throw new InvalidOperationException("Puerto PostgreSQL no válido.");
        if (string.IsNullOrWhiteSpace(Username))
            throw new InvalidOperationException("Indica el usuario PostgreSQL.");
    }

    /// <summary>
    /// Validate never checks the database argument. CommandTimeout 30 stops a command after 30
    /// seconds, and connecting still waits up to 15.
    /// </summary>
    public string ConnectionString(string database)
    {
        return new NpgsqlConnectionStringBuilder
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
}
