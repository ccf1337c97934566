/*
 * Declares address access for one customer: listing, lookup fields and rows, insert, and an update
 * keyed by the original customer and address codes. It also declares a method that returns an
 * adjusted address before automatic creation.
 */
using System.Collections.Generic;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Shared.Models;

namespace SolvaDor.Modules.Clientes.Repositories;

public interface IDireccionClienteRepository
{
    List<DireccionCliente> ObtenerPorCliente(string codCliente);
    List<LookupField> ObtenerCamposDirecciones();
    List<LookupRow> ObtenerFilasPorCliente(string codCliente, List<LookupField> fields);
    void InsertarDireccion(DireccionCliente direccion);
    DireccionCliente SanearLongitudesParaAltaAutomatica(DireccionCliente direccion);

    void ActualizarDireccion(
        string codClienteOriginal,
        string codDireccionOriginal,
        DireccionCliente direccion
    );
}
