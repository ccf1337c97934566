namespace SolvaDor.Modules.Clientes.Models
{
    /// <summary>
    /// One row of a CRM lookup list (incident types, states...): code, description and the
    /// optional extra column some lists carry.
    /// </summary>
    public class CrmLookupItem
    {
        public string Codigo { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public string Extra { get; set; } = "";
    }
}
