using System;

namespace SolvaDor.Shared.SoporteWhatsApp;

// El envío de un mensaje a Meta no se ha podido hacer, y se sabe si vale la
// pena reintentarlo o si el error es permanente.
public sealed class ErrorEnvioMeta : Exception
{
    /// <summary>
    /// True when retrying the same send may succeed; false marks a permanent failure.
    /// </summary>
    public bool Reintentable { get; }

    public ErrorEnvioMeta(string mensaje, bool reintentable) : base(mensaje)
    {
        Reintentable = reintentable;
    }
}
