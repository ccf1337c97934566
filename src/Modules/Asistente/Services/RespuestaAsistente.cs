/*
 * Bundles one assistant reply as init-only data: a message, suggestions, and an optional action
 * and Welbevio entry.
 */
using System;
using System.Collections.Generic;
using SolvaDor.Shared.Welbevio;

namespace SolvaDor.Modules.Asistente.Services;

public sealed class RespuestaAsistente
{
    public string Mensaje { get; init; } = "";
    /// <summary>
    /// Defaults to a shared empty array, so an unset list reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<SugerenciaAsistente> Sugerencias { get; init; } = Array.Empty<SugerenciaAsistente>();
    public AccionAsistente? Accion { get; init; }
    public WelbevioPuedeIntentarlo? WelbevioPuede { get; init; }
}
