/*
 * Which kind of receipt a reconciled entry points to, if any.
 */
using SolvaDor.Shared.Models;

namespace SolvaDor.Modules.Bancos.Models;

public enum TipoDocumentoConciliado
{
    Ninguno,
    ReciboCliente,
    ReciboProveedor
}
