using SolvaDor.Shared.Importacion.Destinos;
using SolvaDor.Shared.Importacion.Emparejado;

namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>Un aviso asociado a una fila de la vista previa.</summary>
public sealed record AvisoFila(string? CampoClave, NivelAviso Nivel, string Mensaje)
{
    /// <summary>El mensaje, precedido del campo si lo tiene.</summary>
    public override string ToString() =>
        CampoClave != null ? CampoClave + ": " + Mensaje : Mensaje;
}
