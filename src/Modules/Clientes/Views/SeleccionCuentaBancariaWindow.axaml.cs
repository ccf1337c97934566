/*
 * Carries five text fields describing a bank account; each starts as an empty string rather than
 * null.
 */
using Avalonia.Controls;

namespace SolvaDor.Modules.Clientes.Views;

public class CuentaBancariaSeleccionResultado
{
    public string CodCuenta { get; set; } = "";
    public string BIC { get; set; } = "";
    public string IBAN { get; set; } = "";
    /// <summary>
    /// Stored as plain text, so no date format is checked here.
    /// </summary>
    public string FechaFirma { get; set; } = "";
    public string Sufijo { get; set; } = "";
}
