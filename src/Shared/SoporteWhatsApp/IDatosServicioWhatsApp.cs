namespace SolvaDor.Shared.SoporteWhatsApp;

/// <summary>
/// Lo que el servicio (<see cref="ServicioWhatsApp"/>) necesita saber de lo ya atendido y apuntar.
/// El programa lo implementa sobre su base de datos (AccessSoporteWhatsAppRepository).
/// </summary>
public interface IDatosServicioWhatsApp
{
    bool YaAtendido(string idMensaje);
    int ContarMensajesDesde(string telefono, string? resultado, DateTime desde);
    void Registrar(RegistroSoporte registro);
}
