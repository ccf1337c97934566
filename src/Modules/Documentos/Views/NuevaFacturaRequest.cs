/*
 * Holds init-only values for a new invoice request: the client strings start empty, Seccion starts
 * as "0", MesesAnalitica starts as 1, and FechaAnalitica stays null unless set.
 */
using System;

namespace SolvaDor.Modules.Documentos.Views;

public sealed class NuevaFacturaRequest
{
    public string CodCliente { get; init; } = string.Empty;
    public string NombreCliente { get; init; } = string.Empty;
    public string Seccion { get; init; } = "0";
    public DateTime FechaFactura { get; init; }
    public int NumeroFactura { get; init; }
    public int MesesAnalitica { get; init; } = 1;
    public string NumeroFacturaProveedor { get; init; } = string.Empty;
    public DateTime? FechaAnalitica { get; init; }
}
