namespace SolvaDor.Shared.SoporteWhatsApp;

/// <summary>
/// El relé que guarda los webhooks de Meta hasta que el servicio los recoge: entregar lo pendiente
/// y olvidar lo ya atendido.
/// </summary>
public interface IReleWhatsApp
{
    Task<IReadOnlyList<EntregaRele>> RecogerAsync(CancellationToken cancelar);
    Task ConfirmarAsync(List<string> ids, CancellationToken cancelar);
}
