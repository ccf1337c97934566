using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using SolvaDor.Modules.Asistente.Services;
using SolvaDor.Modules.Asistente.Views;
using SolvaDor.Shared.Welbevio;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Crm;

/// <summary>El asistente: abrir por el nombre, la voz (sin motor de voz aquí) y las preguntas de análisis a WELBEVIO (stubs/welbevio).</summary>
[Collection(EmpresaDemo.Coleccion)]
public class AsistentePruebas : PruebaConEmpresaCrm
{
    public AsistentePruebas(EmpresaDemo demo) : base(demo) { }

    /// <summary>ASI-01: «abre …» propone y abre la ventana del catálogo: la que se llama igual, si no la que empieza así, si no la que lo contiene; un código abre su ficha.</summary>
    [AvaloniaFact]
    public void AbreLaVentanaOLaFichaPorSuNombre()
    {
        var ventana = new AsistenteWindow();
        ventana.Show();
        ventana.FindControl<TextBox>("InputBox")!.Text = "abre clientes";
        Dispatcher.UIThread.RunJobs();
        var sugerida = ventana.FindControl<ListBox>("SugerenciasBox")!.ItemsSource!.Cast<CatalogoVentanasPrograma.EntradaVentanaPrograma>().First();
        Assert.Equal("Clientes", sugerida.Clave);
        ventana.Close();

        var asistente = new InterpretePreguntasService();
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
