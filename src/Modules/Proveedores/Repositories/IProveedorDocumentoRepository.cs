/*
 * Contract for a supplier's document summaries, filtered by document kind, optional dates and
 * section.
 */
using SolvaDor.Modules.Proveedores.Models;

namespace SolvaDor.Modules.Proveedores.Repositories;

public interface IProveedorDocumentoRepository
{
    List<ProveedorDocumentoResumen> ObtenerDocumentos(
        string codProveedor,
        ProveedorDocumentoFiltro filtro,
        DateTime? fechaDesde,
        DateTime? fechaHasta,
        string seccion);
}
