/*
 * Holds the active company's identity and contact data as init-only strings, filled from the
 * Configuracion row. Every field defaults to empty except CodMoneda, which starts as "EUR", the
 * same fallback the repository applies.
 */
namespace SolvaDor.Shared.Context;

public sealed class EmpresaActivaContext
{
    public string NombreComercial { get; init; } = string.Empty;
    public string NombreFiscal { get; init; } = string.Empty;
    public string Nif { get; init; } = string.Empty;
    public string Domicilio { get; init; } = string.Empty;
    public string CodigoPostal { get; init; } = string.Empty;
    public string Poblacion { get; init; } = string.Empty;
    public string Provincia { get; init; } = string.Empty;
    public string Pais { get; init; } = string.Empty;
    public string Telefono1 { get; init; } = string.Empty;
    public string Telefono2 { get; init; } = string.Empty;
    public string Fax { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Web { get; init; } = string.Empty;
    public string RegistroMercantil { get; init; } = string.Empty;
    public string CodMoneda { get; init; } = "EUR";
}
