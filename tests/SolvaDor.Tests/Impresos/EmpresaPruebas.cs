using Avalonia.Headless.XUnit;
using SolvaDor.Modules.Correo.ViewModels;
using SolvaDor.Modules.Dashboard.Models;
using SolvaDor.Modules.Dashboard.Views;
using Xunit;

namespace SolvaDor.Tests.Impresos;

/// <summary>IMP-05 y COR-03 sobre la empresa de pruebas.</summary>
[Collection("EmpresaImpresos")]
public class EmpresaPruebas
{
    [AvaloniaFact]
    public void Dashboard_de_ventas_con_las_facturas_del_anio()
    {
        EmpresaImpresos.Activar();

        var ventana = new DashboardWindow(DashboardDepartamento.Ventas);

        Assert.NotNull(ventana.Datos);
        Assert.Equal("2", ventana.Datos!.Kpis.Single(k => k.Etiqueta == "Nº facturas").Valor);
        Assert.Contains(ventana.Datos.Rankings.SelectMany(r => r.Items), i => i.Nombre == "Ferretería Ruiz");
    }

    [Fact]
    public void Plantilla_de_correo_se_guarda_y_sin_nombre_no()
    {
        EmpresaImpresos.Activar();
        var vm = new PlantillasCorreoEditorViewModel();

        vm.Mensaje = "<b>Hola</b>";
        vm.GuardarCommand.Execute(null);
        Assert.Equal("Escribe un nombre para la plantilla antes de guardar.", vm.Estado);

        vm.Nombre = "Envío de factura";
        vm.PorDefecto = true;
        vm.GuardarCommand.Execute(null);
        Assert.Equal("Envío de factura", vm.PlantillaSeleccionada?.Nombre);
        Assert.Contains(new PlantillasCorreoEditorViewModel().Plantillas, p => p.Nombre == "Envío de factura" && p.PorDefecto);

        vm.EliminarCommand.Execute(null);
        Assert.DoesNotContain(new PlantillasCorreoEditorViewModel().Plantillas, p => p.Nombre == "Envío de factura");
    }
}

/// <summary>IMP-04 / COR-01: la ventana de correo con el PDF del documento, la dirección del cliente y la cuenta de la empresa.</summary>
[Collection("EmpresaImpresos")]
public class EnviarCorreoPruebas
{
    [AvaloniaFact]
    public async Task El_documento_sale_por_correo_desde_la_cuenta_de_la_empresa()
    {
        EmpresaImpresos.Activar();
        string asunto = "Albarán " + Guid.NewGuid().ToString("N");
        string pdf = Path.Combine(Path.GetTempPath(), "albaran_" + Guid.NewGuid().ToString("N") + ".pdf");
        await File.WriteAllTextAsync(pdf, "%PDF-1.4\n%%EOF\n");
        try
        {
            var vm = new SolvaDor.Modules.Correo.ViewModels.EnviarCorreoViewModel(new SolvaDor.Modules.Correo.Models.EnviarCorreoContexto
            {
                CodCliente = "4300000001", RutaAdjuntoInicial = pdf, AsuntoInicial = asunto
            });
            Assert.Equal("compras@ferreteria.example", Assert.Single(vm.Destinatarios).Email);
            Assert.Contains("la cuenta de la empresa", vm.CuentaOrigenMostrada);

            await vm.EnviarCommand.ExecuteAsync(null);

            Assert.Equal("Enviado correctamente.", vm.Mensaje);
            Assert.NotNull(CorreoPruebas.LeerDelBuzon(asunto));
        }
        finally
        {
            File.Delete(pdf);
        }
    }
}
