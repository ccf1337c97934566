using Avalonia.Controls;
using SolvaDor.Shared.Views;

namespace SolvaDor.Modules.Documentos.Views;

public partial class DocumentoWindow
{
    /// <summary>Pregunta Aceptar/Cancelar antes de una operación sobre el documento: true si se confirma.</summary>
    private Task<bool> ConfirmarOperacionDocumentoAsync(string titulo, string mensaje)
        => DialogoDeAviso.PreguntarAsync(this, titulo, mensaje);

    /// <summary>La misma pregunta, desde otra ventana que trabaja con el documento seleccionado (la ficha del proveedor).</summary>
    public static Task<bool> MostrarConfirmacionDocumentoSeleccionadoAsync(Window propietario, string titulo, string mensaje)
        => DialogoDeAviso.PreguntarAsync(propietario, titulo, mensaje);
}
