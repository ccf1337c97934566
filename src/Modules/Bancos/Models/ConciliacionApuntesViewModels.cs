/*
 * Two enums classify bank entries during reconciliation: the state an entry is in, and the kind of
 * match proposed for it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Bancos.Services;
using SolvaDor.Modules.Bancos.Views;
using SolvaDor.Shared.Models;

namespace SolvaDor.Modules.Bancos.Models;

public enum EstadoConciliacion
{
    Conciliado,
    PendienteFactura,
    PendienteIdentificar,
    CobroPendienteAsignar,
    Clasificado,
    Revisar,
    Dividido
}

public enum TipoPropuesta
{
    SinCoincidencia,
    ReciboCoincidente,
    TerceroSinReciboCoincidente,
    ReglaCoincidente
}
