using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Importacion.Proceso;

namespace SolvaDor.Modules.Importacion.ViewModels;

/// <summary>Un lote del historial, con su texto ya compuesto: así la vista no traduce nada y un lote deshecho se puede atenuar entero.</summary>
public sealed partial class LoteViewModel
{
    /// <summary>
    /// The lot is kept as given; every text is worked out from it on each read.
    /// </summary>
    public LoteViewModel(LoteImportacion lote) => Lote = lote;
    public LoteImportacion Lote { get; }
    /// <summary>Deshecho: tiene la fecha en que se deshizo.</summary>
    public bool Deshecho => Lote.DeshechoEl != null;
    /// <summary>
    /// Undone lots are drawn at 55% opacity so the whole row looks dimmed.
    /// </summary>
    public double Opacidad => Deshecho ? 0.55 : 1;
    public string Titulo => $"{Lote.Fecha:dd/MM/yyyy HH:mm}  ·  {Lote.Destino}  ·  {Lote.Fichero}";
    /// <summary>
    /// An undone lot shows when and by whom it was undone in place of its summary; the user part is
    /// dropped when empty.
    /// </summary>
    public string Detalle => Deshecho
        ? string.Format(LanguageService.T("Importacion.Asistente.Lote.Deshecha", "Deshecha el {0}"), $"{Lote.DeshechoEl:dd/MM/yyyy HH:mm}")
          + (string.IsNullOrEmpty(Lote.DeshechoPor) ? string.Empty : string.Format(LanguageService.T("Importacion.Asistente.Lote.Frag.Por", " por {0}"), Lote.DeshechoPor))
        : Lote.Resumen + (string.IsNullOrEmpty(Lote.Usuario) ? string.Empty : "  ·  " + Lote.Usuario);
}
