namespace SolvaDor.Shared.SoporteWhatsApp;

/// <summary>Un mensaje recibido del canal: identificador, cuerpo en bruto y firma.</summary>
public sealed record EntregaRele(string Id, byte[] Cuerpo, string Firma);
