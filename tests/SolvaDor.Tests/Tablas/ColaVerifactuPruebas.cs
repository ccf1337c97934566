/*
 * Walks official records through the AEAT send queue on the test company's RegistrosOficiales
 * table: three pending rows are seeded, then one fails to send, one is rejected and the rejected
 * one is reopened. After each step the pending list, the diagnosis counts or the queue summary are
 * checked. Every expected count assumes these three rows are the only ones in the table.
 */
using SolvaDor.Modules.Tablas.Configuracion.Services;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using Xunit;

namespace SolvaDor.Tests.Tablas;

/// <summary>VF-05: la cola de envío a la AEAT (pendientes, no llegados con su turno de reintento, rechazados reabiertos).</summary>
[Collection("EmpresaTablas")]
public class ColaVerifactuPruebas : PruebaEnEmpresaTablas
{

    [Fact]
    public void LaColaRespetaElTurnoYReabreLosRechazados()
    {
        // The table is emptied first so the counts below see only these rows. F3 belongs to
        // another NIF, so it counts toward the environment total but is never read as pending for
        // B87654324.
        EmpresaTablas.Ejecutar("DELETE FROM \"RegistrosOficiales\"; INSERT INTO \"RegistrosOficiales\" " +
            "(\"Orden\", \"Entorno\", \"NifEmisor\", \"TipoRegistro\", \"NumSerieFactura\", \"FechaExpedicion\", \"Estado\", \"Xml\", \"Intentos\") VALUES " +
            "(1, 'Pruebas', 'B87654324', 'Alta', 'F1', '01-12-2026', 'Pendiente', '<x/>', 0), " +
            "(2, 'Pruebas', 'B87654324', 'Alta', 'F2', '01-12-2026', 'Pendiente', '<x/>', 0), " +
            "(3, 'Pruebas', 'B00000000', 'Alta', 'F3', '01-12-2026', 'Pendiente', '<x/>', 0)");
        var cola = new AccessEnvioVerifactuRepository();

        // With a limit of 1000, both rows for the NIF come back in Orden order: F1 then F2.
        Assert.Equal(new[] { "F1", "F2" }, cola.LeerPendientes("Pruebas", "B87654324", 1000).Select(p => p.NumSerieFactura));

        // F1 no llega: espera su turno, salvo si se fuerza el envío.
        cola.GuardarErrorDeEnvio("Pruebas", "B87654324", 1, "Alta", "F1", "Sin conexión", 0);
        Assert.Equal(new[] { "F2" }, cola.LeerPendientes("Pruebas", "B87654324", 1000).Select(p => p.NumSerieFactura));
        // Passing false as the fourth argument lists pending rows without honouring the retry
        // turn, so F1 is counted again, giving 2.
        Assert.Equal(2, cola.LeerPendientes("Pruebas", "B87654324", 1000, false).Count);
        var diagnostico = cola.Diagnosticar("Pruebas", "B87654324");
        // Worked numbers: 3 rows in the Pruebas environment, 2 of this NIF, 2 still sendable (F1
        // and F2), and 1 waiting for its turn (F1).
        Assert.Equal((3, 2, 2, 1), (diagnostico.TotalEnEntorno, diagnostico.DelNif, diagnostico.Enviables, diagnostico.Esperando));

        // F2 la rechaza la AEAT: sale de la cola hasta que se reabre.
        cola.GuardarResultado("Pruebas", "B87654324", 2, "Alta", "F2",
            new LineaEnvioVerifactu { NumSerieFactura = "F2", Estado = EstadoRegistroAeat.Rechazado, Codigo = "1100", Descripcion = "Valor no permitido" }, "", "");
        var resumen = cola.LeerResumenCola("Pruebas", "B87654324");
        // After the rejection: SinLlegar is F1, Rechazados is F2, DeOtroNif is F3, one each.
        Assert.Equal((1, 1, 1), (resumen.SinLlegar, resumen.Rechazados, resumen.DeOtroNif));
        Assert.Equal(1, cola.ReabrirRechazados("Pruebas", "B87654324"));
        // Only F2 returns, because F1 is still waiting its turn, and it carries the flag saying
        // the AEAT already rejected it.
        var f2 = Assert.Single(cola.LeerPendientes("Pruebas", "B87654324", 1000));
        Assert.True(f2.YaLoRechazoLaAeat);
    }
}
