/*
 * Pairs the pg_dump and pg_restore paths with the version text for each.
 */
namespace SolvaDor.Modules.BaseDatos.Services;

public sealed record PostgreSqlToolInfo(
    string PgDumpPath,
    string PgDumpVersion,
    string PgRestorePath,
    string PgRestoreVersion);
