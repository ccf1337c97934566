namespace SolvaDor.Shared.Datos;

/// <summary>Lo que se pide hacer con una ficha desde la barra del registro.</summary>
public enum QueSeHaceConLaFicha
{
    DarDeBaja,
    DeshacerBaja,
    Borrar,
    Eliminar,
}
