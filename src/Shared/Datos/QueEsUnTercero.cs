namespace SolvaDor.Shared.Datos;

/// <summary>Un tercero es un cliente o un proveedor.</summary>
public enum QueEsUnTercero
{
    Cliente,
    Proveedor,
}
