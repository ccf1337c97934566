using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Views;
using SolvaDor.Shared.Controls;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Articulos;

/// <summary>ART-06: las tarifas por cliente o grupo, por su ventana general (TarifasGeneralWindow), el buscador y la ficha de cada tarifa.</summary>
[Collection(EmpresaDemo.Coleccion)]
public sealed class TarifasPruebas
{
    public TarifasPruebas(EmpresaDemo _) { }

    /// <summary>ART-06: sin cliente el programa avisa; con él, el precio de un artículo se guarda, vuelve a salir y se borra.</summary>
    [AvaloniaFact]
    public async Task El_precio_de_un_articulo_para_un_cliente_se_guarda_y_vuelve_a_salir()
    {
        var abiertas = new List<Window>();
        using var vigia = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => abiertas.Add((Window)s!));
        var ventana = new TarifasGeneralWindow();
        ventana.Show();
        await Esperar();
        var barra = ventana.GetLogicalDescendants().OfType<ErpActionToolbar>().Single();

        // Sin Cliente/Grupo en la cabecera, "Nuevo" solo da el aviso del programa.
        Pulsar(barra.NuevoButton);
        await Esperar();
        var aviso = abiertas.Last();
        Assert.Contains(aviso.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Primero selecciona un Cliente o Grupo en la cabecera.");
        aviso.Close();

        // El cliente se elige en su buscador (el primero de la lista).
        Pulsar(ventana.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "...")));
        await Esperar();
        Pulsar(abiertas.OfType<TarifaLookupWindow>().Single().GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Aceptar")));
        await Esperar();

        string articulo = "T6" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        DateTime fecha = DateTime.Today.AddDays(-3);
        Pulsar(barra.NuevoButton);
        await Esperar();
        var tarifa = abiertas.OfType<TarifaWindow>().Single();
        Junto<TextBox>(tarifa, "Artículo :").Text = articulo;
        Junto<TextBox>(tarifa, "Precio :").Text = "14,75";
        Junto<TextBox>(tarifa, "Dto. línea :").Text = "5";
        Junto<DatePicker>(tarifa, "Fecha Modif. :").SelectedDate = new DateTimeOffset(fecha);
        Pulsar(tarifa.GetLogicalDescendants().OfType<RegistroBar>().Single().AceptarButton);
        await Esperar();

        // La rejilla se recarga de la base de datos con la tarifa del cliente.
        var rejilla = ventana.GetLogicalDescendants().OfType<DataGrid>().First();
        var guardada = Assert.Single(rejilla.ItemsSource!.Cast<ClientePrecioEspecial>(), p => p.CodArticulo == articulo);
        Assert.Equal<(decimal?, decimal?, string, DateTime?)>((14.75m, 5m, "EUR", fecha), (guardada.Precio, guardada.DtoLinea, guardada.CodMoneda, guardada.FechaUltModif));

        // Se borra con la barra, y no queda en la demostración.
        rejilla.SelectedItem = guardada;
        Pulsar(barra.EliminarButton);
        await Esperar();
        Assert.DoesNotContain(rejilla.ItemsSource!.Cast<ClientePrecioEspecial>(), p => p.CodArticulo == articulo);
        ventana.Close();
    }

    /// <summary>El campo que va a la derecha de su etiqueta en la ficha.</summary>
    private static T Junto<T>(Window ventana, string etiqueta) where T : Control
    {
        var texto = ventana.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == etiqueta);
        return ((Grid)texto.Parent!).Children.OfType<T>()
            .Single(c => Grid.GetRow(c) == Grid.GetRow(texto) && Grid.GetColumn(c) == Grid.GetColumn(texto) + 1);
    }

    private static void Pulsar(Button boton) => boton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static async Task Esperar()
    {
        for (int i = 0; i < 10; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
    }
}
