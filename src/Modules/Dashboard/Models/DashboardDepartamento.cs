/*
 * Departments a dashboard can be scoped to, with General first.
 */
namespace SolvaDor.Modules.Dashboard.Models;

public enum DashboardDepartamento
{
    General,
    Ventas,
    Compras,
    Contabilidad,
    Cartera,
    Almacen,
    Crm
}
