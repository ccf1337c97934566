namespace SolvaDor.Shared.Config;

/// <summary>
/// Qué hacer al arrancar con PostgreSQL: entrar, pedir la conexión, crear el catálogo o pedir
/// la conexión con el aviso de por qué no se pudo entrar.
/// La decisión va aquí, sin Avalonia, para que las comprobaciones las haga quien llama como
/// llamadas y el árbol de decisión se pruebe aparte.
/// </summary>
public static class ArranqueConPostgres {
    /// <summary>
    /// <paramref name="existeElCatalogo"/> se comprueba <b>después</b> de lo demás: en una
    /// configuración que no es de PostgreSQL no se toca el servidor.
    /// </summary>
    public static (QueHacerAlArrancar Que, string Aviso) Decidir(
        bool permisosConPostgres,
        bool esWindows,
        bool hayFichero,
        bool hayServidor,
        bool hayContrasena,
        System.Func<bool?> existeElCatalogo,
        System.Func<string> errorAlEntrarEnElCatalogo) {
        // Neither PostgreSQL permissions nor the non-Windows case without a file: go straight in
        // without touching the server.
        if (!(permisosConPostgres || (!esWindows && !hayFichero))) return (QueHacerAlArrancar.Entrar, "");
        if (!hayServidor) return (QueHacerAlArrancar.PedirConexion, "");
        // The server is set but permissions are not on PostgreSQL: go in without looking at the
        // catalogue.
        if (!permisosConPostgres) return (QueHacerAlArrancar.Entrar, "");

        var catalogo = existeElCatalogo();
        // null means the check could not answer, so fall through to ask why.
        if (catalogo == false) return (QueHacerAlArrancar.CrearCatalogo, "");
        if (catalogo == true) return (QueHacerAlArrancar.Entrar, "");

        var porQue = errorAlEntrarEnElCatalogo();

        // No error text means entry can go ahead.
        if (porQue == null) return (QueHacerAlArrancar.Entrar, "");
        // Without a saved password the failure is expected, so the connection is asked for without
        // a warning.
        if (!hayContrasena) return (QueHacerAlArrancar.PedirConexion, "");

        return (QueHacerAlArrancar.PedirConexionConAviso, porQue);
    }
}
