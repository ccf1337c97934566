namespace SolvaDor.Modules.Proveedores.Repositories;

/// <summary>
/// Supplier repository contract; AccessProveedorRepository implements it.
/// </summary>
public interface IProveedorRepository
{
}
