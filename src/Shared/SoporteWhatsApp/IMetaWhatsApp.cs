namespace SolvaDor.Shared.SoporteWhatsApp;

/// <summary>
/// El envío de las respuestas por la API de WhatsApp de Meta. Lanza <see cref="ErrorEnvioMeta"/>
/// cuando no se puede enviar.
/// </summary>
public interface IMetaWhatsApp
{
    Task EnviarTextoAsync(string telefono, string texto, CancellationToken cancelar);
}
