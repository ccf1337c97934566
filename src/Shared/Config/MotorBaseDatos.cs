namespace SolvaDor.Shared.Config;

/// <summary>Motor de una base de datos. En el catálogo de empresas (columna Motor): 1 = Access, 2 = PostgreSQL.</summary>
public enum MotorBaseDatos
{
    Access = 1,
    Postgres = 2,
}
