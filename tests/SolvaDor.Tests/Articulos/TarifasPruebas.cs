using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Views;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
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

    /// <summary>ART-06: las tarifas de un grupo por familia grabadas sin artículo (como las de la demostración) se modifican sin duplicarse y se borran.</summary>
    [AvaloniaFact]
    public async Task La_tarifa_de_un_grupo_por_familia_sin_articulo_se_modifica_y_se_borra()
    {
        string grupo = "G6" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        Ejecutar("INSERT INTO \"TipoCliente\" (\"CodTipo\", \"Descripcion\") VALUES (?, 'Grupo de ART-06')", grupo);
        foreach (var (familia, precio) in new[] { ("FA", "5"), ("FB", "8") })
            Ejecutar("INSERT INTO \"Tarifas\" (\"CodCliGru\", \"CodFamilia\", \"Precio\", \"ArtOFamilia\") VALUES (?, ?, CAST(? AS NUMERIC), TRUE)", grupo, familia, precio);
        var abiertas = new List<Window>();
        using var vigia = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => abiertas.Add((Window)s!));
        var ventana = new TarifasGeneralWindow();
        ventana.Show();
        await Esperar();
        var barra = ventana.GetLogicalDescendants().OfType<ErpActionToolbar>().Single();

        // Origen «Grupo», y el grupo se busca por su código en el buscador.
        ventana.GetLogicalDescendants().OfType<ComboBox>().First(c => c.Items.Contains("Grupo")).SelectedItem = "Grupo";
        Pulsar(ventana.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "...")));
        await Esperar();
        var buscador = abiertas.OfType<TarifaLookupWindow>().Single();
        var filtro = buscador.GetLogicalDescendants().OfType<TextBox>().First();
        filtro.Text = grupo;
        filtro.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = Key.Enter });
        Pulsar(buscador.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Aceptar")));
        await Esperar();

        // Se modifica el precio de la familia FA: queda una sola fila con el precio nuevo.
        var rejilla = ventana.GetLogicalDescendants().OfType<DataGrid>().First();
        IEnumerable<ClientePrecioEspecial> Filas() => rejilla.ItemsSource!.Cast<ClientePrecioEspecial>();
        rejilla.SelectedItem = Filas().Single(p => p.CodFamilia == "FA");
        Pulsar(barra.EditarButton);
        await Esperar();
        var tarifa = abiertas.OfType<TarifaWindow>().Single();
        Junto<TextBox>(tarifa, "Precio :").Text = "6";
        Pulsar(tarifa.GetLogicalDescendants().OfType<RegistroBar>().Single().AceptarButton);
        await Esperar();
        Assert.Equal(["FA 6", "FB 8"], Filas().Select(p => $"{p.CodFamilia} {p.Precio:0.##}").Order());

        // Y la de FB, que sigue sin artículo, se borra con la barra.
        rejilla.SelectedItem = Filas().Single(p => p.CodFamilia == "FB");
        Pulsar(barra.EliminarButton);
        await Esperar();
        Assert.Equal(["FA 6"], Filas().Select(p => $"{p.CodFamilia} {p.Precio:0.##}"));
        ventana.Close();
    }

    private static void Ejecutar(string sql, params string[] valores)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        for (int i = 0; i < valores.Length; i++)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), valores[i]);
        cmd.ExecuteNonQuery();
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
