/*
 * Tests PermisosRepository against the demo company's catalog: logging in, and creating and
 * deleting a user whose password is not stored as plain text. It also hides a client-form tab for
 * one user through a stored permission row that PermisosContexto applies. The shared xUnit
 * collection keeps these tests from running in parallel with the other demo-company classes.
 */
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
        // The Administrador user must validate with an empty password and carry the Administrador
        // flag; any other password gives null.
        var admin = _repo.ValidarUsuario("Administrador", "");
        Assert.NotNull(admin);
        Assert.True(admin.Administrador);
        Assert.Null(_repo.ValidarUsuario("Administrador", "no es"));
    }

    [Fact]
    public void UnUsuarioNuevoEntraConSuContrasenaQueSeGuardaComoHash()
    {
        // Deletes leftover users with this name, so the Single below finds exactly one.
        foreach (var viejo in _repo.ObtenerUsuarios().Where(u => u.Usuario == "seguridad_prueba")) _repo.BorrarUsuario(viejo.IdUsuario);
        var nuevo = new UsuarioRegistro { Usuario = "seguridad_prueba", Contrasena = "clave", Idioma = "es-ES", CodAlmacenDefecto = "01" };

        _repo.GuardarUsuario(nuevo);

        var guardado = _repo.ObtenerUsuarios().Single(u => u.Usuario == "seguridad_prueba");
        // The stored Contrasena differs from "clave", yet "clave" still validates, so validation
        // compares against the stored form.
        Assert.NotEqual("clave", guardado.Contrasena);
        Assert.NotNull(_repo.ValidarUsuario("seguridad_prueba", "clave"));
        _repo.BorrarUsuario(guardado.IdUsuario);
        Assert.Null(_repo.ValidarUsuario("seguridad_prueba", "clave"));
    }

    /// <summary>SEG-10: una pestaña oculta al usuario no sale en la ficha de clientes; al administrador no le afecta.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void UnaPestanaOcultaDejaDeVerseAlVolverAEntrar()
    {
        var usuario = _repo.ObtenerUsuarios().Single(u => u.Usuario == "Usuario 1");
        var comerciales = CatalogoPermisos.FormularioClientes.Hijos.Single(h => h.ClaveI18n == "Clientes.Tab.Comerciales");
        // ClaveDe gives the form, subform and item keys that identify this tab in permission rows.
        var (f, s, i) = CatalogoPermisos.ClaveDe(comerciales);
        // Clearing first leaves exactly one row for this user, with CodPermiso "0", which the
        // asserts show hides the tab.
        _repo.BorrarTodosLosPermisos(demo.Empresa.Codigo, usuario.IdUsuario);
        _repo.GuardarPermiso(new PermisoRegistro { CodEmpresa = demo.Empresa.Codigo, CodUsuario = usuario.IdUsuario, CodFormulario = f, CodSubFormulario = s, CodItemSubFormulario = i, CodPermiso = "0" });
        try
        {
            // Loads this company and user into the static context before ClientesWindow is built,
            // because the window reads it at construction.
            PermisosContexto.Inicializar(demo.Empresa.Codigo, usuario.IdUsuario, esAdministrador: false);
            Assert.False(PermisosContexto.EsVisible(comerciales));
            var ficha = new SolvaDor.Modules.Clientes.Views.ClientesWindow();
            Assert.False(Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(ficha).OfType<Avalonia.Controls.TabItem>()
                .Single(t => t.Name == "Clientes_Tab_Comerciales").IsVisible);
            // Al administrador no le afectan las excepciones.
            PermisosContexto.Inicializar(demo.Empresa.Codigo, usuario.IdUsuario, esAdministrador: true);
            // With esAdministrador true, the same stored row no longer hides the tab.
            Assert.True(PermisosContexto.EsVisible(comerciales));
        }
        finally
        {
            // Removes the row and clears the static context, so later tests do not inherit a
            // hidden tab or this user's identity.
            _repo.BorrarTodosLosPermisos(demo.Empresa.Codigo, usuario.IdUsuario);
            PermisosContexto.Limpiar();
        }
    }
}
