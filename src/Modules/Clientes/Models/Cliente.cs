/*
 * Holds a customer's code and name, both starting as empty strings.
 */
namespace SolvaDor.Modules.Clientes.Models;

public class Cliente
{
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
}
