using System;

namespace SolvaDor.Shared.Licencias;

/// <summary>Los datos de una licencia, como vienen, ya verificada su firma, dentro de un texto firmado con el servidor.</summary>
/// <param name="Kid">Qué clave firmó la licencia.</param>
/// <param name="Id">Identificador de la licencia.</param>
/// <param name="Tipo">completa o demo.</param>
/// <param name="Titular">A nombre de quién.</param>
/// <param name="Nif">Su NIF.</param>
/// <param name="Puestos">Cuántos equipos puede activar.</param>
/// <param name="ActualizacionesHasta">Hasta cuándo actualiza gratis; obligatoria en una completa.</param>
/// <param name="Caduca">Cuándo deja de funcionar; obligatoria en una demo.</param>
/// <param name="Distribuidor">Quién la vende.</param>
/// <param name="Emitida">Cuándo se emitió.</param>
public sealed record DatosLicencia(
    string Kid,
    string Id,
    string Tipo,
    string Titular,
    string Nif,
    int Puestos,
    DateOnly? ActualizacionesHasta,
    DateOnly? Caduca,
    string Distribuidor,
    DateTimeOffset Emitida)
{
    /// <summary>Una demo caduca; una completa no.</summary>
    public bool EsDemo => Tipo == "demo";
}
