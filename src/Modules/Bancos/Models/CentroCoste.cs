namespace SolvaDor.Modules.Bancos.Models;

///<summary>Departamento o línea de actividad a la que se puede repartir un gasto o ingreso
///bancario.</summary>
public sealed class CentroCoste
{
    public string CodCentroCoste { get; set; } = string.Empty;
    public string Descripcion    { get; set; } = string.Empty;
    public bool   Activo         { get; set; } = true;

    /// <summary>
    /// Shallow copy; with only strings and a bool, the copy can be edited independently.
    /// </summary>
    public CentroCoste Clone() => (CentroCoste)MemberwiseClone();
}
