using SolvaDor.Modules.Asistente.Services;
using SolvaDor.Shared.Welbevio;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Crm;

/// <summary>El asistente: la voz (sin motor de voz aquí) y las preguntas de análisis a WELBEVIO (stubs/welbevio).</summary>
[Collection(EmpresaDemo.Coleccion)]
public class AsistentePruebas : PruebaConEmpresaCrm
{
    public AsistentePruebas(EmpresaDemo demo) : base(demo) { }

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
