namespace SolvaDor.Shared.SoporteWhatsApp;

/// <summary>
/// Petición recibida por WhatsApp.
/// No contiene SQL. Solo describe qué quiere el usuario.
/// </summary>
public sealed record PeticionWhatsApp(
    IntencionWhatsApp Intencion,
    TipoDocumentoWhatsApp? TipoDocumento = null,
    string? NumeroDocumento = null,
    bool ElUltimo = false,
    int? Anio = null,
    string? Articulo = null,
    bool SoloVencidas = false);
