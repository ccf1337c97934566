using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Modules.SoporteWhatsApp.Repositories;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Crm;

/// <summary>WA-02 sobre la empresa de demostración puesta al día con «Actualiza» (Actualiza.dbq), no sobre una base hecha a mano.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class ContactosWhatsAppPruebas
{
    public ContactosWhatsAppPruebas(EmpresaDemo demo) { _ = demo; }

    /// <summary>WA-02: el servicio lee los contactos con acceso y su baja, columnas que la estructura de la empresa trae.</summary>
    [Fact]
    public void El_servicio_lee_los_contactos_con_acceso()
    {
        var estructura = new DbEstructuraUpdateService();
        estructura.ActualizarEmpresa(AppSession.CurrentCompany!, estructura.LeerInstrucciones(Path.Combine(AppContext.BaseDirectory, "Actualiza.dbq")));
        EmpresaDePrueba.Ejecutar("DELETE FROM \"ContactosClientes\" WHERE \"CodContacto\" = 'WA02'; " +
            "INSERT INTO \"ContactosClientes\" (\"CodCliente\", \"CodContacto\", \"Nombre\", \"Movil\", \"AccesoWhatsApp\") VALUES ('4300000011', 'WA02', 'Lucía', '600222333', true)");
        try
        {
            var contacto = Assert.Single(new AccessSoporteWhatsAppRepository().LeerContactosConAcceso(), c => c.CodContacto == "WA02");

            Assert.Equal("4300000011", contacto.CodCliente);
            Assert.Equal("600222333", contacto.Movil);
            Assert.False(contacto.DadoDeBaja);
        }
        finally
        {
            EmpresaDePrueba.Ejecutar("DELETE FROM \"ContactosClientes\" WHERE \"CodContacto\" = 'WA02'");
        }
    }
}
