using SolvaDor.Modules.Correo.Repositories;
using SolvaDor.Modules.Correo.ViewModels;
using SolvaDor.Modules.Correo.Views;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Impresos;

/// <summary>COR-02: la cuenta de correo del usuario de la sesión (Administrador de la empresa de demostración), con la contraseña cifrada.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class CuentaCorreoPruebas
{
    private readonly EmpresaDemo _demo;

    public CuentaCorreoPruebas(EmpresaDemo demo) => _demo = demo;

    [Fact]
    public void La_cuenta_se_guarda_con_la_contrasena_cifrada_y_se_vuelve_a_cargar()
    {
        var vm = new CuentaCorreoUsuarioViewModel { SmtpServer = "", DeEmail = "" };
        vm.ProbarCommand.Execute(null);
        Assert.StartsWith("Rellena al menos el servidor SMTP", vm.Mensaje);

        vm.SmtpServer = "127.0.0.1";
        vm.PuertoSmtp = "2525";
        vm.DeEmail = "administrador@empresa.example";
        vm.Usuario = "";                                   // el servidor de pruebas no pide autenticación
        vm.Contrasena = "secreto-de-prueba";
        vm.GuardarCommand.Execute(null);
        Assert.Equal("Datos guardados. Ya puedes enviar correos con esta cuenta.", vm.Mensaje);

        var guardada = new AccessUsuariosCorreoRepository().ObtenerPorUsuario(_demo.Usuario.IdUsuario)!;
        Assert.StartsWith("MEC1:", guardada.ContrasenaAlmacenada);
        Assert.Equal("secreto-de-prueba", SolvaDor.Shared.Correo.CredencialCorreoProtector.Desproteger(guardada.ContrasenaAlmacenada));

        var otra = new CuentaCorreoUsuarioViewModel();
        Assert.Equal("127.0.0.1", otra.SmtpServer);
        Assert.Equal("2525", otra.PuertoSmtp);
        Assert.Equal("••••••••", otra.Contrasena);
    }

    /// <summary>COR-01/COR-02: con el acuse de recibo marcado en la cuenta del usuario, la ventana de envío lo propone marcado.</summary>
    [Fact]
    public void El_acuse_de_recibo_de_la_cuenta_se_propone_al_enviar()
    {
        var cuenta = new CuentaCorreoUsuarioViewModel { SmtpServer = "127.0.0.1", PuertoSmtp = "2525", DeEmail = "administrador@empresa.example", AcuseDeRecibo = true };
        cuenta.GuardarCommand.Execute(null);
        try
        {
            Assert.True(new EnviarCorreoViewModel().SolicitarAcuseDeRecibo);
        }
        finally
        {
            cuenta.AcuseDeRecibo = false;
            cuenta.GuardarCommand.Execute(null);
        }
        Assert.False(new EnviarCorreoViewModel().SolicitarAcuseDeRecibo);
    }

    /// <summary>COR-03: el editor de plantillas guarda y borra una plantilla y lo dice (el aviso no se pierde al recargar la lista).</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void El_editor_guarda_y_borra_una_plantilla_y_lo_avisa()
    {
        var ventana = new PlantillasCorreoEditorWindow();
        ventana.Show();
        var editor = (PlantillasCorreoEditorViewModel)ventana.DataContext!;
        string nombre = "COR03 " + Guid.NewGuid().ToString("N")[..8];
        editor.NuevoCommand.Execute(null);
        editor.Nombre = nombre;
        editor.Mensaje = "Estimado cliente:<br/>le adjuntamos el documento.";

        editor.GuardarCommand.Execute(null);

        Assert.Equal("Plantilla guardada.", editor.Estado);
        var guardada = new AccessPlantillasCorreoRepository().ObtenerPlantillas().Single(p => p.Nombre == nombre);
        Assert.Equal(editor.Mensaje, guardada.Mensaje);

        editor.EliminarCommand.Execute(null);

        Assert.Equal("Plantilla eliminada.", editor.Estado);
        Assert.DoesNotContain(new AccessPlantillasCorreoRepository().ObtenerPlantillas(), p => p.Nombre == nombre);
    }
}
