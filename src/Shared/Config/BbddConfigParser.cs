using System;

namespace SolvaDor.Shared.Config;

/// <summary>
/// Interpretación pura de las líneas del fichero <c>bbdd.config</c>: recibe las líneas ya leídas
/// (del disco, de la caché o del respaldo local) y devuelve la configuración resultante.
/// Sin E/S, para poder probarla directamente desde el Tester.
/// </summary>
public static class BbddConfigParser {
    private const int PuertoPostgresPorDefecto = 5432;

    /// <summary>
    /// Líneas del fichero:
    /// <list type="number">
    ///   <item>Motor de la base de datos (<c>Access</c> o <c>Postgres</c>). Vacía o no reconocida = Access.</item>
    ///   <item>Ruta de permisos; si está en blanco se usa <paramref name="rutaPermisosPorDefecto"/>.</item>
    ///   <item>Servidor PostgreSQL (opcional — solo aplica si se selecciona Postgres).</item>
    ///   <item>Puerto PostgreSQL (opcional — si está en blanco o no es válido, 5432).</item>
    ///   <item>Usuario PostgreSQL (opcional).</item>
    ///   <item>Contraseña PostgreSQL, cifrada (opcional).</item>
    /// </list>
    /// Una configuración de Postgres queda si en el servidor, el usuario o la contraseña hay algo.
    /// </summary>
    public static ConfiguracionBbdd Parsear(string[] lineas, string rutaPermisosPorDefecto) {
        // Anything other than "postgres" or "postgresql" (any case), blank included, selects
        // Access.
        MotorBaseDatos motor = EsPostgres(ObtenerLinea(lineas, 0).Trim()) ? MotorBaseDatos.Postgres : MotorBaseDatos.Access;

        string rutaPermisos = ObtenerLinea(lineas, 1).Trim();
        if (string.IsNullOrWhiteSpace(rutaPermisos))
            rutaPermisos = rutaPermisosPorDefecto;

        string postgresServidor = ObtenerLinea(lineas, 2).Trim();
        string postgresPuerto = ObtenerLinea(lineas, 3).Trim();
        string postgresUsuario = ObtenerLinea(lineas, 4).Trim();
        string postgresContrasena = ObtenerLinea(lineas, 5).Trim();

        ConfiguracionPostgres postgres = null;
        // A port on its own does not create a PostgreSQL configuration.
        if (!string.IsNullOrWhiteSpace(postgresServidor) || !string.IsNullOrWhiteSpace(postgresUsuario)
            || !string.IsNullOrWhiteSpace(postgresContrasena)) {
            int puerto = PuertoPostgresPorDefecto;
            // A non-numeric, zero or negative port falls back to 5432; no upper limit is checked
            // here.
            if (!string.IsNullOrWhiteSpace(postgresPuerto) && int.TryParse(postgresPuerto, out int parseado) && parseado > 0)
                puerto = parseado;

            postgres = new ConfiguracionPostgres(postgresServidor, puerto, postgresUsuario, postgresContrasena);
        }

        return new ConfiguracionBbdd(motor, rutaPermisos, postgres);
    }

    private static bool EsPostgres(string motorTexto) {
        return string.Equals(motorTexto, "postgres", StringComparison.OrdinalIgnoreCase)
            || string.Equals(motorTexto, "postgresql", StringComparison.OrdinalIgnoreCase);
    }

    private static string ObtenerLinea(string[] lineas, int indice) {
        // Missing and null lines read as "", so a short or partly empty file still parses.
        return indice >= 0 && indice < lineas.Length && lineas[indice] != null ? lineas[indice] : "";
    }
}
