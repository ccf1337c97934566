/*
 * Declares a toolbar control that adds nothing to ErpToolbarControl's behavior.
 */
using SolvaDor.Shared.Controls;

namespace SolvaDor.Modules.Clientes.Views;

public class TarifaToolbarControl : ErpToolbarControl
{
    /// <summary>
    /// Empty; all setup runs in the base parameterless constructor.
    /// </summary>
    public TarifaToolbarControl()
    {
    }
}
