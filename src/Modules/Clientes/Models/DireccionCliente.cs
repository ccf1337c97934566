namespace SolvaDor.Modules.Clientes.Models
{
    /// <summary>
    /// Customer (or supplier) address, one row of the "Direcciones" table keyed by CodCliente and
    /// CodDireccion. Poblacion and Provincia are not stored in the row: the repository fills them
    /// from the postal code and province tables.
    /// </summary>
    public class DireccionCliente
    {
        public string CodCliente { get; set; } = "";
        public string CodDireccion { get; set; } = "";
        public string Destinatario { get; set; } = "";
        public string Direccion { get; set; } = "";
        public string CodPais { get; set; } = "";
        public string CodPostal { get; set; } = "";
        public string Poblacion { get; set; } = "";
        public string CodProvincia { get; set; } = "";
        public string Provincia { get; set; } = "";
        public string Telefono { get; set; } = "";
        public string Email { get; set; } = "";
        public string Observaciones { get; set; } = "";
        public string Observaciones1 { get; set; } = "";
        public string Observaciones2 { get; set; } = "";
        public string Observaciones3 { get; set; } = "";
    }
}
