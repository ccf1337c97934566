namespace SolvaDor.Shared.Config;

/// <summary>Lo que decide <see cref="ArranqueConPostgres.Decidir"/> al arrancar.</summary>
public enum QueHacerAlArrancar
{
    Entrar,
    PedirConexion,
    PedirConexionConAviso,
    CrearCatalogo,
}
