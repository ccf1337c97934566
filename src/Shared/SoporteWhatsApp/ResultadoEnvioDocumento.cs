namespace SolvaDor.Shared.SoporteWhatsApp;

// Qué pasó al pedir mandar un archivo.
//
// Enviado dice si de verdad ha salido; si no, Motivo dice por qué.
public sealed record ResultadoEnvioDocumento(bool Enviado, string Motivo);
