using SolvaDor.Modules.Cartera.Views;
using SolvaDor.Modules.Compras.Services;
using SolvaDor.Modules.Compras.Views;

namespace SolvaDor.Modules.Shell.Views;

public partial class MainMenuWindow
{
    /// <summary>Menú Compras › Pedidos por debajo del mínimo y Menú Cartera › Recibos manuales.</summary>
    partial void AbrirDeArticulos(int id, ref Task? tarea)
    {
        Avalonia.Controls.Window? ventana = id switch
        {
            1053 => new PedidosBajoMinimosCondicionesWindow(ModoPedidosBajoMinimos.PorProveedor),
            1054 => new PedidosBajoMinimosCondicionesWindow(ModoPedidosBajoMinimos.PorArticulo),
            1074 => new RecibosManualesWindow(false),
            1075 => new RecibosManualesWindow(true),
            _ => null,
        };
        if (ventana is null) return;
        ventana.Show();
        tarea = Task.CompletedTask;
    }
}
