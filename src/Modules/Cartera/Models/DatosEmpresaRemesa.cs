/*
 * Plain holder for the company's tax ID, fiscal name and address fields; each starts empty so
 * unread columns stay blank.
 */
namespace SolvaDor.Modules.Cartera.Models;

public sealed class DatosEmpresaRemesa
{
    public string Nif { get; set; } = "";
    public string NombreFiscal { get; set; } = "";
    public string Domicilio { get; set; } = "";
    public string CodigoPostal { get; set; } = "";
    public string Poblacion { get; set; } = "";
    public string Provincia { get; set; } = "";
}
