namespace SolvaDor.Shared.SoporteWhatsApp;

/// <summary>Contactos encontrados para un teléfono: uno si se le identifica, varios si corresponde a varios clientes.</summary>
public sealed record Identificacion(
    ResultadoIdentificacion Resultado,
    IReadOnlyList<ContactoWhatsApp> Contactos);
