using System;

namespace SolvaDor.Modules.Seguridad.Services;

/// <summary>
/// Lo que va diciendo un sembrado mientras trabaja: la fase, y dentro de ella el paso por el que va
/// de los que tiene («Artículos (6 de 10)»). Sin nadie que escuche no hace nada.
/// </summary>
public sealed class ProgresoDeSembrado
{
    private readonly string[] _pasos;
    private readonly Action<string>? _avisar;
    private int _numero;
    private string _actual = "";

    public ProgresoDeSembrado(string[] pasos, Action<string>? avisar)
    {
        _pasos = pasos ?? Array.Empty<string>();
        _avisar = avisar;
    }

    /// <summary>Empieza el paso siguiente.</summary>
    public void Empieza(string paso)
    {
        _numero++;
        _actual = paso;
        _avisar?.Invoke(_pasos.Length > 0 ? $"{paso} ({Math.Min(_numero, _pasos.Length)} de {_pasos.Length})" : paso);
    }

    /// <summary>Un detalle del paso en curso.</summary>
    public void Detalle(string texto) =>
        _avisar?.Invoke(string.IsNullOrEmpty(_actual) ? texto : _actual + ": " + texto);

    /// <summary>Una fase de un proceso que tiene varios sembrados.</summary>
    public static void Fase(Action<string>? avisar, string fase) => avisar?.Invoke(fase + "…");

    /// <summary>El último mensaje del proceso.</summary>
    public static void Final(Action<string>? avisar, string texto) => avisar?.Invoke(texto);
}
