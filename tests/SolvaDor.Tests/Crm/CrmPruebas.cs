using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Crm.Models;
using SolvaDor.Modules.Crm.Repositories;
using SolvaDor.Modules.Crm.Services;
using SolvaDor.Modules.Crm.Views;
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

    /// <summary>CRM-02: un presupuesto suelto del cliente se enlaza a la oportunidad, se ofrece pasar su total, no se enlaza dos veces y se vuelve a soltar.</summary>
    [Fact]
    public void PresupuestoSeEnlazaALaOportunidadYSeSuelta()
    {
        var repo = new AccessCrmPipelineRepository();
        var o = Nueva(repo, "Mostrador nuevo");
        string Enlace() => $"SELECT \"IdOportunidad\" FROM \"VenPrev\" WHERE \"CodCliente\" = '43000001' AND \"Numero\" = 501";

        // «Vincular uno que ya existe»: el suelto del cliente sale en la lista y se puede enlazar.
        var elegido = Assert.Single(ReglasPresupuestos.CandidatosParaEnlazar(repo.ObtenerPresupuestos(), o.CodCliente, o.IdOportunidad), p => p.Numero == 501);
        Assert.True(ReglasPresupuestos.PuedeEnlazarse(elegido, o.CodCliente, o.IdOportunidad).SePuede);
        repo.EnlazarPresupuesto(elegido.CodCliente, elegido.Numero, o.IdOportunidad);
        Assert.Equal(o.IdOportunidad, EmpresaCrm.Valor(Enlace()));
        Assert.Equal((1, 1452m), ReglasPresupuestos.Resumir(ReglasPresupuestos.DeLaOportunidad(repo.ObtenerPresupuestos(), o.IdOportunidad)));

        // Los importes no cuadran: se pregunta y, si se acepta, el total pasa a la oportunidad.
        var decision = ReglasPresupuestos.AlEnlazar(o.ImporteEstimado, elegido.Total);
        Assert.Equal((true, 1200m, 1452m), (decision.SePregunta, decision.ImporteDeLaOportunidad, decision.ImporteDelPresupuesto));
        o.ImporteEstimado = decision.ImporteDelPresupuesto;
        repo.Actualizar(o, "ana");
        Assert.Equal(1452m, EmpresaCrm.Valor($"SELECT \"ImporteEstimado\" FROM \"CRMOportunidades\" WHERE \"IdOportunidad\" = {o.IdOportunidad}"));

        // Ya enlazado, no se vuelve a enlazar; «Quitar de esta oportunidad» lo deja suelto otra vez.
        var yaEnlazado = repo.ObtenerPresupuestos().Single(p => p.Numero == 501);
        Assert.Equal("Ese presupuesto ya cuelga de esta oportunidad.", ReglasPresupuestos.PuedeEnlazarse(yaEnlazado, o.CodCliente, o.IdOportunidad).Motivo);
        repo.EnlazarPresupuesto(yaEnlazado.CodCliente, yaEnlazado.Numero, 0);
        Assert.Equal(0, EmpresaCrm.Valor(Enlace()));
        Assert.Empty(ReglasPresupuestos.DeLaOportunidad(repo.ObtenerPresupuestos(), o.IdOportunidad));
    }

    /// <summary>CRM-03: una actividad de la oportunidad se apunta, se modifica y se marca hecha (con su número para colgarle documentos); sin asunto no se deja guardar.</summary>
    [Fact]
    public void ActividadSeApuntaSeModificaYSeCompleta()
    {
        var repo = new AccessCrmPipelineRepository();
        var incidencias = new AccessCrmRepository();
        var o = Nueva(repo, "Cambio de estanterías");
        var sinAsunto = ReglasActividades.PuedeGuardarse("  ");
        Assert.Equal((false, "Asunto"), (sinAsunto.SePuede, sinAsunto.Campo));
        Assert.Equal("Escribe el asunto de la actividad: es lo que se lee en la lista y en el aviso.", sinAsunto.Motivo);

        // El alta, tal como la arma NuevaActividadWindow al aceptar.
        Assert.True(ReglasActividades.PuedeGuardarse("Enviar la oferta").SePuede);
        var ahora = DateTime.Now;
        incidencias.Guardar(new CrmIncidencia
        {
            CodCliente = o.CodCliente, IdOportunidad = o.IdOportunidad, Asunto = "Enviar la oferta", Realiza = "ana", Crea = "ana",
            Fecha = ahora.Date, Hora = ahora.ToString("HH:mm:ss"), FechaVencimiento = DateTime.Today.AddDays(7), Prioridad = 0,
        });

        // Modificarla: la fila de la pestaña, cambiada como la ventana en modo edición.
        var fila = Assert.Single(repo.ActividadesConSuFila(o.IdOportunidad)).incidencia;
        (fila.Asunto, fila.Realiza, fila.Prioridad, fila.Observaciones, fila.FechaVencimiento) = ("Enviar la oferta revisada", "luis", 1, "Con el descuento", DateTime.Today.AddDays(2));
        incidencias.Guardar(fila);

        // Marcarla hecha, como el botón de la pestaña: hecha hoy y con el estado cerrado de la tabla.
        var hecha = Assert.Single(repo.ActividadesConSuFila(o.IdOportunidad)).incidencia;
        var alCompletar = ReglasActividades.AlCompletar(DateTime.Today, ReglasActividades.EstadoCerradoDeLaTabla(repo.CerradoDeCadaEstado().Select(p => (p.Key, p.Value))));
        (hecha.Completada, hecha.FechaCompletada, hecha.Estado) = (alCompletar.Completada, alCompletar.FechaCompletada, alCompletar.Estado);
        incidencias.Guardar(hecha);

        var donde = $"FROM \"Incidencias\" WHERE \"IdOportunidad\" = {o.IdOportunidad}";
        Assert.Equal(1L, EmpresaCrm.Valor("SELECT COUNT(*) " + donde));
        Assert.Equal("Enviar la oferta revisada|luis|1|Con el descuento|HEC|true",
            EmpresaCrm.Valor("SELECT \"Asunto\" || '|' || \"Realiza\" || '|' || \"Prioridad\" || '|' || \"Observaciones\" || '|' || \"Estado\" || '|' || \"Completada\" " + donde));
        Assert.Equal(DateTime.Today, EmpresaCrm.Valor("SELECT \"FechaCompletada\" " + donde));
        Assert.False(ReglasActividades.EstaPendiente(Assert.Single(repo.ActividadesDeLaOportunidad(o.IdOportunidad))));
        Assert.Equal(EmpresaCrm.Valor("SELECT \"IdActividad\" " + donde), incidencias.AsegurarIdActividad(hecha));
    }

    /// <summary>CRM-08: en la ventana de los motivos de pérdida un motivo se da de alta con su nombre, orden y activo, y se borra eligiéndolo en la lista.</summary>
    [AvaloniaFact]
    public void MotivoDePerdidaSeDaDeAltaYSeBorraEnSuVentana()
    {
        var repo = new AccessCrmPipelineRepository();
        repo.BorrarMotivo("CARO");
        var ventana = new ListaDelCrmWindow(motivos: true);
        ventana.Show();
        void Pulsar(string boton) => ventana.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, boton)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var cajas = ventana.GetLogicalDescendants().OfType<TextBox>().ToList();

        (cajas[0].Text, cajas[1].Text, cajas[2].Text) = ("CARO", "Precio alto", "50");
        Pulsar("Guardar");
        Assert.Contains(repo.ObtenerMotivosDePerdida(), m => m is { Id: "CARO", Nombre: "Precio alto", Orden: 50, Activo: true });

        var rejilla = ventana.GetLogicalDescendants().OfType<DataGrid>().Single();
        rejilla.SelectedItem = ((IEnumerable<CrmListaItem>)rejilla.ItemsSource!).Single(m => m.Id == "CARO");
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Pulsar("Borrar");
        Assert.DoesNotContain(repo.ObtenerMotivosDePerdida(), m => m.Id == "CARO");
        ventana.Close();
    }
}
