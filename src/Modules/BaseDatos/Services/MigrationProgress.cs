/*
 * Pairs a completion percentage with a status message to report migration progress.
 */
namespace SolvaDor.Modules.BaseDatos.Services;
public sealed record MigrationProgress(int Percent, string Message);
