namespace SolvaDor.Shared.Config;

/// Lo que hace falta para abrir la base de datos: el motor y los datos de cada uno.
public sealed record ConfiguracionBbdd(MotorBaseDatos Motor, string RutaPermisosAccess, ConfiguracionPostgres? Postgres)
{
    /// ACCESS, que es el comportamiento que había hasta ahora y el que se asume
    /// cuando no hay nada que diga lo contrario.
    public static ConfiguracionBbdd AccessPorDefecto(string rutaPermisosPorDefecto)
        => new(MotorBaseDatos.Access, rutaPermisosPorDefecto, Postgres: null);
}
