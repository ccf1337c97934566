namespace SolvaDor.Modules.Seguridad.Repositories;

/// <summary>
/// Una fila de la tabla <c>Usuarios</c> del catálogo, tal como la lee y la guarda
/// <see cref="PermisosRepository"/>.
/// </summary>
public class UsuarioRegistro
{
    public int IdUsuario { get; set; }
    public string Usuario { get; set; } = "";
    public string Contrasena { get; set; } = "";
    public bool Administrador { get; set; }
    public string Idioma { get; set; } = "";
    public string CodAlmacenDefecto { get; set; } = "";
}
