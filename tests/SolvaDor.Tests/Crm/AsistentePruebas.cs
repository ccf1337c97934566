using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using SolvaDor.Modules.Asistente.Services;
using SolvaDor.Modules.Asistente.Views;
using SolvaDor.Modules.Clientes.Views;
using SolvaDor.Shared.Welbevio;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Crm;

/// <summary>El asistente: abrir por el nombre, la voz (sin motor de voz aquí) y las preguntas de análisis a WELBEVIO (stubs/welbevio).</summary>
[Collection(EmpresaDemo.Coleccion)]
public class AsistentePruebas : PruebaConEmpresaCrm
{
    public AsistentePruebas(EmpresaDemo demo) : base(demo) { }

    /// <summary>ASI-01: «abre …» propone y abre la ventana del catálogo: la que se llama igual, si no la que empieza así, si no la que lo contiene; un código abre su ficha.
    /// «abre clientes» con Intro abre Clientes (no busca un cliente que se llame «clientes»).</summary>
    [AvaloniaFact]
    public void AbreLaVentanaOLaFichaPorSuNombre()
    {
        var abiertas = new List<Window>();
        using var vigia = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => abiertas.Add((Window)s!));
        var ventana = new AsistenteWindow();
        ventana.Show();
        var caja = ventana.FindControl<TextBox>("InputBox")!;
        caja.Text = "abre clientes";
        Dispatcher.UIThread.RunJobs();
        var sugerida = ventana.FindControl<ListBox>("SugerenciasBox")!.ItemsSource!.Cast<CatalogoVentanasPrograma.EntradaVentanaPrograma>().First();
        Assert.Equal("Clientes", sugerida.Clave);
        caja.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Dispatcher.UIThread.RunJobs();
        Assert.Single(abiertas.OfType<ClientesWindow>()).Close();
        ventana.Close();

        var asistente = new InterpretePreguntasService();
        Assert.Equal("Proveedores", asistente.Interpretar("abre proveedores").Accion?.ClaveVentana);
        Assert.Equal("Articulos", asistente.Interpretar("abre articulos").Accion?.ClaveVentana);
        // «amortiz» está dentro de «grupos de amortizacion», pero «amortizaciones» empieza así y gana.
        Assert.Equal("EjecutarAmortizaciones", asistente.Interpretar("abre amortiz").Accion?.ClaveVentana);
        Assert.Equal("CentrosCoste", asistente.Interpretar("busca coste").Accion?.ClaveVentana);
        var ambigua = asistente.Interpretar("abre prov");
        Assert.Null(ambigua.Accion);
        Assert.Contains("\"Provincias\", \"Proveedores\"", ambigua.Mensaje);

        var ficha = asistente.Interpretar("abre 43000001").Accion!;
        Assert.Equal((TipoAccionAsistente.AbrirCliente, "43000001"), (ficha.Tipo, ficha.Codigo));
    }

    /// <summary>ASI-03: sin el modelo de voz, escuchar dice cómo instalarlo en vez de fallar.</summary>
    [Fact]
    public async Task SinModeloDeVozLoDiceAlEscuchar()
    {
        Assert.False(ReconocimientoVozService.ModeloDisponible);
        var escucha = await ReconocimientoVozService.EscucharAsync(TestContext.Current.CancellationToken);
        Assert.False(escucha.Exito);
        Assert.Contains("modelo de reconocimiento de voz", escucha.Error);
    }

    /// <summary>ASI-04: WELBEVIO, en la dirección de los valores por defecto de la empresa, contesta de sus ventas; lo que no sabe lo dice.</summary>
    [Fact]
    public async Task PreguntaDeAnalisisAWelbevio()
    {
        using var stub = new Sustituto(Path.Combine("welbevio", "welbevio.cs"), EmpresaCrm.Servidor, EmpresaDemo.Puerto.ToString(), "postgres", "");
        EmpresaCrm.Ejecutar($"UPDATE \"Defecto\" SET \"WelbevioUrl\" = '{stub.Url}', \"WelbevioTiempoMaximo\" = 30");

        var (direccion, cliente) = WelbevioCliente.DeLaEmpresaAbierta();
        Assert.Equal(stub.Url, direccion);
        Assert.NotNull(cliente);
        var salud = await cliente!.SaludAsync(TestContext.Current.CancellationToken);
        Assert.Equal(ComoEstaWelbevio.ConEstaEmpresa, ReglasWelbevio.ComoEsta(salud, EmpresaCrm.BaseDatos, true));

        var ventas = await cliente.PreguntarAsync(EmpresaCrm.BaseDatos, "ventas por familia de 2026", "ana", TestContext.Current.CancellationToken);
        Assert.True(ventas.HaContestado, ventas.Detalle);
        Assert.Equal(ConfianzaWelbevio.Alta, ventas.Confianza);
        Assert.Equal(["HER", "122.00"], ventas.Tabla!.Filas[0].Select(c => c?.ToString()));
        Assert.Equal(["TOR", "40.00"], ventas.Tabla.Filas[1].Select(c => c?.ToString()));

        var noLoSabe = await cliente.PreguntarAsync(EmpresaCrm.BaseDatos, "¿qué tiempo hará mañana?", "ana", TestContext.Current.CancellationToken);
        Assert.Equal(ConfianzaWelbevio.NoLoSe, noLoSabe.Confianza);
    }
}
