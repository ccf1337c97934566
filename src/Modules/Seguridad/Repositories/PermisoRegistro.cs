namespace SolvaDor.Modules.Seguridad.Repositories;

/// <summary>
/// Una fila de la tabla <c>Permisos</c> del catálogo: la excepción de un usuario en una empresa
/// sobre un formulario, sub-formulario o elemento (<c>CodPermiso</c> "0" oculto, o C/A/M/T).
/// </summary>
public class PermisoRegistro
{
    public string CodEmpresa { get; set; } = "";
    public int CodUsuario { get; set; }
    public int CodFormulario { get; set; }
    public int CodSubFormulario { get; set; }
    public int CodItemSubFormulario { get; set; }
    public string CodPermiso { get; set; } = "";
}
