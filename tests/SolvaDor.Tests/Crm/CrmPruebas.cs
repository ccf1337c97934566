using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Crm.Models;
using SolvaDor.Modules.Crm.Repositories;
using SolvaDor.Modules.Crm.Services;
using SolvaDor.Shared.Crm;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Crm;

/// <summary>Los trabajos del CRM sobre la empresa de pruebas, por el repositorio del embudo y las reglas del programa.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class CrmPruebas : PruebaConEmpresaCrm
{
    public CrmPruebas(EmpresaDemo demo) : base(demo) { }

    private static Oportunidad Nueva(AccessCrmPipelineRepository repo, string titulo)
    {
        var inicial = ReglasPipeline.EstadoInicial(repo.ObtenerEstadosDelPipeline());
        var o = new Oportunidad { CodCliente = "43000001", Titulo = titulo, IdEstado = inicial.Id, Probabilidad = inicial.Probabilidad, ImporteEstimado = 1200m };
        repo.Insertar(o, "ana");
        return o;
    }

    /// <summary>CRM-01/CRM-04: una oportunidad nace en el estado inicial, avanza por el embudo y al ganarla se cierra con fecha; perderla sin motivo no se deja.</summary>
    [Fact]
    public void OportunidadAvanzaPorElEmbudoYSeGana()
    {
        var repo = new AccessCrmPipelineRepository();
        var o = Nueva(repo, "Reforma de la tienda");
        Assert.True(o.IdOportunidad > 0);
        var estados = repo.ObtenerEstadosDelPipeline();

        OportunidadDelListado Tarjeta() => repo.ObtenerParaElListado().Single(x => x.IdOportunidad == o.IdOportunidad);
        void Mover(string idDestino, string? motivo = null)
        {
            var destino = estados.Single(e => e.Id == idDestino);
            var tarjeta = Tarjeta();
            var partimosDe = estados.Single(e => e.Id == tarjeta.IdEstado);
            var decision = ReglasTableroKanban.AlMover(tarjeta, destino, motivo ?? "", partimosDe);
            Assert.True(decision.SePuede, decision.Motivo);
            var leida = repo.ObtenerOportunidad(o.IdOportunidad)!;
            leida.IdEstado = destino.Id;
            leida.Probabilidad = decision.Probabilidad;
            leida.FechaCierreReal = ReglasPipeline.FechaDeCierre(destino, leida.FechaCierreReal, DateTime.Now);
            leida.IdMotivoPerdida = ReglasPipeline.MotivoDePerdidaAlPasarA(destino, leida.IdMotivoPerdida, motivo ?? "");
            repo.Actualizar(leida, "ana");
        }

        Assert.Equal(ReglasPipeline.EstadoLead, Tarjeta().IdEstado);
        Mover("PRESUPUESTO");
        Assert.Equal(60m, Tarjeta().Probabilidad);
        Assert.Null(Tarjeta().FechaCierreReal);

        // Perderla sin motivo: el tablero lo pide y las reglas no lo dejan pasar.
        var perdido = estados.Single(e => e.EsPerdido);
        var sinMotivo = ReglasTableroKanban.AlMover(Tarjeta(), perdido, "", estados.Single(e => e.Id == "PRESUPUESTO"));
        Assert.False(sinMotivo.SePuede);
        Assert.True(sinMotivo.PideMotivo);

        Mover(ReglasPipeline.EstadoGanado);
        var ganada = Tarjeta();
        Assert.Equal(100m, ganada.Probabilidad);
        Assert.Equal(DateTime.Today, ganada.FechaCierreReal!.Value.Date);
        Assert.DoesNotContain(ReglasListadoDeOportunidades.Filtrar(repo.ObtenerParaElListado(), estados,
            ReglasListadoDeOportunidades.FiltroDeEntrada("ana"), DateTime.Now), x => x.IdOportunidad == o.IdOportunidad);
    }

    /// <summary>CRM-06: un estado nuevo se guarda en su orden; quitar el único «ganado» no se deja.</summary>
    [Fact]
    public void EstadosDelEmbudoSeGuardanYNoSeQuedanSinGanado()
    {
        var repo = new AccessCrmPipelineRepository();
        ReglasConfiguracionDelCrm.EstadoQueSeEdita Regla(CrmListaItem e) => new()
        { Id = e.Id, Nombre = e.Nombre, Orden = e.Orden, Probabilidad = e.Probabilidad, EsInicial = e.EsInicial, EsGanado = e.EsGanado, EsPerdido = e.EsPerdido, Activo = e.Activo };

        var lista = repo.ObtenerEstados().Select(Regla).ToList();
        var nuevo = new ReglasConfiguracionDelCrm.EstadoQueSeEdita { Id = "DEMO", Nombre = "Seguimiento", Orden = 3, Probabilidad = 50 };
        Assert.True(ReglasConfiguracionDelCrm.PuedeGuardarseElEstado(nuevo, [.. lista, nuevo]).SePuede);
        repo.GuardarEstado(new CrmListaItem { Id = nuevo.Id, Nombre = nuevo.Nombre, Orden = nuevo.Orden, Probabilidad = nuevo.Probabilidad, Activo = true });
        var ids = repo.ObtenerEstados().Select(e => e.Id).ToList();
        Assert.Equal(ids.IndexOf("REUNION") + 1, ids.IndexOf("DEMO"));

        var ganado = repo.ObtenerEstados().Select(Regla).Single(e => e.EsGanado);
        var borrar = ReglasConfiguracionDelCrm.PuedeBorrarseElEstado(ganado, repo.ObtenerEstados().Select(Regla).ToList(), 0);
        Assert.False(borrar.SePuede);
        Assert.Equal("SIN_GANADO", borrar.Motivo);
        var sinNombre = new ReglasConfiguracionDelCrm.EstadoQueSeEdita { Id = "X", Nombre = " " };
        Assert.Equal("SIN_NOMBRE", ReglasConfiguracionDelCrm.PuedeGuardarseElEstado(sinNombre, [sinNombre]).Motivo);
    }

    /// <summary>CRM-07: con una actividad vencida, el aviso al arrancar sale (urgente) una vez por empresa.</summary>
    [Fact]
    public void AvisoAlArrancarConUnaActividadVencida()
    {
        var repo = new AccessCrmPipelineRepository();
        var o = Nueva(repo, "Renovación del contrato");
        new AccessCrmRepository().Guardar(new CrmIncidencia
        {
            CodCliente = "43000001", IdOportunidad = o.IdOportunidad, Fecha = DateTime.Today.AddDays(-10), Tipo = "LLA",
            Estado = "PEN", Asunto = "Llamar para renovar", Crea = "luis", Realiza = "luis", FechaVencimiento = DateTime.Today.AddDays(-3),
        });

        var empresa = "PRUEBAS-AVISO-" + Guid.NewGuid().ToString("N")[..6];
        var aviso = AvisoDelCrmAlArrancar.Calcular("luis", empresa, DateTime.Now);
        Assert.True(aviso.HayQueEnsenar);
        Assert.True(aviso.EsUrgente);
        var linea = Assert.Single(aviso.Lineas, l => l.Asunto == "Llamar para renovar");
        Assert.Equal(("Vencida", 3), (linea.Clave, linea.Dias));
        Assert.Equal("Ferretería Ruiz", ReglasAvisoDelCrm.ComoSeLlamaElCliente(linea.NombreCliente, linea.CodCliente));

        AvisoDelCrmAlArrancar.Apuntar(empresa);
        Assert.False(AvisoDelCrmAlArrancar.Calcular("luis", empresa, DateTime.Now).HayQueEnsenar);
    }

    /// <summary>CRM-05: el informe por origen del periodo cuenta las ganadas y perdidas y saca la conversión, con lo que facturaron.</summary>
    [Fact]
    public void InformePorOrigenConLaConversion()
    {
        var repo = new AccessCrmPipelineRepository();
        var estados = repo.ObtenerEstadosDelPipeline();
        foreach (var (titulo, estado, importe) in new[] { ("Feria A", ReglasPipeline.EstadoGanado, 500m), ("Feria B", ReglasPipeline.EstadoPerdido, 300m), ("Feria C", "REUNION", 100m) })
        {
            var o = Nueva(repo, titulo);
            o.IdOrigen = "EVENTO";
            o.IdEstado = estado;
            o.ImporteEstimado = importe;
            o.FechaCierreReal = ReglasPipeline.FechaDeCierre(estados.Single(e => e.Id == estado), null, DateTime.Now);
            if (estado == ReglasPipeline.EstadoPerdido) o.IdMotivoPerdida = "PRECIO";
            repo.Actualizar(o, "ana");
        }

        var delPeriodo = ReglasInformesDelCrm.Delperiodo(repo.ObtenerParaElListado(), DateTime.Today.AddDays(-1), DateTime.Today,
            ReglasInformesDelCrm.CriterioDeFecha.PorAlta, incluirArchivadas: true);
        var nombres = repo.ObtenerOrigenes().ToDictionary(i => i.Id, i => i.Nombre);
        var evento = Assert.Single(ReglasInformesDelCrm.PorOrigen(delPeriodo, estados, new Dictionary<int, decimal>(), nombres), f => f.Clave == "EVENTO");
        Assert.Equal(("Evento", 3, 1, 1, 1, 900m), (evento.Nombre, evento.Cuantas, evento.Ganadas, evento.Perdidas, evento.Abiertas, evento.Estimado));
        Assert.Equal(50m, evento.ConversionPorCien);
        var motivo = Assert.Single(ReglasInformesDelCrm.PorMotivoDePerdida(delPeriodo, estados, new Dictionary<int, decimal>(),
            repo.ObtenerMotivosDePerdida().ToDictionary(i => i.Id, i => i.Nombre)), f => f.Clave == "PRECIO");
        Assert.Equal(("Precio", 1), (motivo.Nombre, motivo.Cuantas));
    }
}
