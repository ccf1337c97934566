namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>Un tercero ya dado de alta en SolvaDor, resumido a lo que hace falta para cruzarlo.</summary>
public sealed record TerceroExistente(string Codigo, string Nif, string Nombre, string NombreFiscal, string Telefono);
