namespace SolvaDor.Shared.Crm;

/// <summary>
/// El orden del listado de oportunidades. El valor es también la posición en el desplegable
/// «Orden» de la pantalla del CRM.
/// </summary>
public enum OrdenDelListado
{
    LoQueCorreMasPrisa,
    PorImporte,
    PorFechaDeAlta,
    PorCliente,
    PorEstado,
}
