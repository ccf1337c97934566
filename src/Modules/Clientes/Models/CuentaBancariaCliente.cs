/*
 * Holds a customer bank account entirely as strings, keeping entity, office, account number and
 * check digits apart from IBAN and BIC; every field defaults to empty, and FechaFirma stores its
 * date as text.
 */
namespace SolvaDor.Modules.Clientes.Models
{
    public class CuentaBancariaCliente
    {
        public string CodCliente { get; set; } = "";
        public string CodCuenta { get; set; } = "";

        public string CodEntidad { get; set; } = "";
        public string CodOficina { get; set; } = "";
        public string NumCuenta { get; set; } = "";
        public string DC { get; set; } = "";

        public string Direccion { get; set; } = "";
        public string CodPais { get; set; } = "";
        public string CodPostal { get; set; } = "";

        public string BIC { get; set; } = "";
        public string IBAN { get; set; } = "";
        public string Sufijo { get; set; } = "";
        public string FechaFirma { get; set; } = "";
    }
}
