using SolvaDor.Modules.Cartera.Views;
using SolvaDor.Modules.Compras.Services;
using SolvaDor.Modules.Compras.Views;

namespace SolvaDor.Modules.Shell.Views;

public partial class MainMenuWindow
{
    /// <summary>Menú Compras › Pedidos por debajo del mínimo y Menú Cartera › Recibos manuales.</summary>
    partial void AbrirDeArticulos(int id, ref Task? tarea)
    {
        if (id is 1053 or 1054)
        {
            tarea = PedidosBajoMinimosAsync(id == 1053 ? ModoPedidosBajoMinimos.PorProveedor : ModoPedidosBajoMinimos.PorArticulo);
            return;
        }
        Avalonia.Controls.Window? ventana = id switch
        {
            1074 => new RecibosManualesWindow(false),
            1075 => new RecibosManualesWindow(true),
            _ => null,
        };
        if (ventana is null) return;
        ventana.Show();
        tarea = Task.CompletedTask;
    }

    /// <summary>Las condiciones; con su rango, las propuestas por proveedor van a la revisión, que crea los pedidos.</summary>
    private async Task PedidosBajoMinimosAsync(ModoPedidosBajoMinimos modo)
    {
        var rango = await new PedidosBajoMinimosCondicionesWindow(modo).ShowDialog<PedidosBajoMinimosCondicionesWindow.RangoCodigos?>(this);
        if (rango is null) return;
        var calculo = new PedidosBajoMinimosService().CalcularPropuestas(modo, rango.Desde, rango.Hasta);
        await new PedidosBajoMinimosRevisionWindow(calculo.Propuestas, calculo.ArticulosSinProveedorExcluidos, calculo.PropuestaSinProveedor).ShowDialog(this);
    }
}
