// Sustituto de la librería de reconocimiento de voz Vosk (no está en NuGet y el modelo español no se
// puede descargar aquí). Tiene solo lo que usa ReconocimientoVozService: cargar un modelo falla
// siempre diciendo que no hay modelo, así que el asistente responde lo mismo que cuando falta la
// carpeta del modelo. El día que se pueda tener Vosk, se quita este fichero y se pone el paquete.
namespace Vosk
{
    public static class Vosk
    {
        public static void SetLogLevel(int nivel) { }
    }

    public sealed class Model : System.IDisposable
    {
        public Model(string ruta)
        {
            throw new System.IO.DirectoryNotFoundException(
                "No hay motor de reconocimiento de voz en este equipo: no se puede cargar el modelo de «" + ruta + "».");
        }

        public void Dispose() { }
    }

    public sealed class VoskRecognizer : System.IDisposable
    {
        public VoskRecognizer(Model modelo, float frecuencia) { }

        public bool AcceptWaveform(byte[] datos, int longitud) => false;

        public string FinalResult() => "{\"text\":\"\"}";

        public void Dispose() { }
    }
}
