namespace SolvaDor.Shared.Datos;

/// <summary>De dónde sale el precio de un artículo para un cliente; cuanto más arriba, más prioridad.</summary>
public enum NivelDePrecio
{
    ArticuloCliente,
    SubfamiliaCliente,
    FamiliaCliente,
    ArticuloGrupo,
    SubfamiliaGrupo,
    FamiliaGrupo,
    TarifaDelCliente,
    PrecioBaseDelArticulo
}
