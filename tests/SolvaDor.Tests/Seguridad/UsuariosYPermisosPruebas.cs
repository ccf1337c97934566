using SolvaDor.Modules.Seguridad.Models;
using SolvaDor.Modules.Seguridad.Repositories;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Seguridad;

/// <summary>SEG-01, SEG-09 y SEG-10: entrar, mantener usuarios y sus privilegios, contra el catálogo de la empresa común.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class UsuariosYPermisosPruebas(EmpresaDemo demo)
{
    private readonly PermisosRepository _repo = new();

    [Fact]
    public void ElAdministradorEntraSinContrasenaYConOtraNo()
    {
        var admin = _repo.ValidarUsuario("Administrador", "");
        Assert.NotNull(admin);
        Assert.True(admin.Administrador);
        Assert.Null(_repo.ValidarUsuario("Administrador", "no es"));
    }

    [Fact]
    public void UnUsuarioNuevoEntraConSuContrasenaQueSeGuardaComoHash()
    {
        foreach (var viejo in _repo.ObtenerUsuarios().Where(u => u.Usuario == "seguridad_prueba")) _repo.BorrarUsuario(viejo.IdUsuario);
        var nuevo = new UsuarioRegistro { Usuario = "seguridad_prueba", Contrasena = "clave", Idioma = "es-ES", CodAlmacenDefecto = "01" };

        _repo.GuardarUsuario(nuevo);

        var guardado = _repo.ObtenerUsuarios().Single(u => u.Usuario == "seguridad_prueba");
        Assert.NotEqual("clave", guardado.Contrasena);
        Assert.NotNull(_repo.ValidarUsuario("seguridad_prueba", "clave"));
        _repo.BorrarUsuario(guardado.IdUsuario);
        Assert.Null(_repo.ValidarUsuario("seguridad_prueba", "clave"));
    }

    [Fact]
    public void UnaPestanaOcultaDejaDeVerseAlVolverAEntrar()
    {
        var usuario = _repo.ObtenerUsuarios().Single(u => u.Usuario == "Usuario 1");
        var precios = CatalogoPermisos.FormularioClientes.Hijos.Single(h => h.ClaveI18n == "Clientes.Tab.Precios");
        var (f, s, i) = CatalogoPermisos.ClaveDe(precios);
        _repo.BorrarTodosLosPermisos(demo.Empresa.Codigo, usuario.IdUsuario);
        _repo.GuardarPermiso(new PermisoRegistro { CodEmpresa = demo.Empresa.Codigo, CodUsuario = usuario.IdUsuario, CodFormulario = f, CodSubFormulario = s, CodItemSubFormulario = i, CodPermiso = "0" });
        try
        {
            PermisosContexto.Inicializar(demo.Empresa.Codigo, usuario.IdUsuario, esAdministrador: false);
            Assert.False(PermisosContexto.EsVisible(precios));
            // Al administrador no le afectan las excepciones.
            PermisosContexto.Inicializar(demo.Empresa.Codigo, usuario.IdUsuario, esAdministrador: true);
            Assert.True(PermisosContexto.EsVisible(precios));
        }
        finally
        {
            _repo.BorrarTodosLosPermisos(demo.Empresa.Codigo, usuario.IdUsuario);
            PermisosContexto.Limpiar();
        }
    }
}
