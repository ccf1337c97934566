using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaDor.Shared.Importacion.Emparejado;
using static SolvaDor.Shared.I18n.LanguageService;

namespace SolvaDor.Modules.Importacion.ViewModels;

/// <summary>Una opción del desplegable: "(no importar)", un campo o una cuenta de filtro.</summary>
public sealed record OpcionCampo(TipoOpcion Tipo, string Clave, string Etiqueta)
{
    /// <summary>
    /// The dropdown displays whatever ToString returns, so the label is what the user sees for each
    /// option.
    /// </summary>
    public override string ToString() => Etiqueta;
}

/// <summary>Una columna del Excel: su emparejado y la lista vigente de opciones.</summary>
// partial: [ObservableProperty] genera el resto en tiempo de compilación.
public sealed partial class ColumnaViewModel : ObservableObject
{
    private readonly Action<ColumnaViewModel, OpcionCampo> _alCambiar;
    // Bandera para no avisar al padre de los cambios que somos nosotros mismos los que provocamos.
    private bool _refrescando;
    public ColumnaViewModel(ColumnaAnalizada columna, Action<ColumnaViewModel, OpcionCampo> alCambiar)
    {
        Columna = columna;
        _alCambiar = alCambiar;
        // Shows at most three samples; one longer than 28 characters is cut to 27 plus an
        // ellipsis, so 30 characters become 28.
        Muestras = string.Join("  ·  ", columna.Muestras
            .Take(3)
            .Select(m => (m.Length > 28 ? m[..27] + "…" : m)));
        // With no samples the joined text is empty, so a placeholder is shown instead.
        if (Muestras.Length == 0) Muestras = T("Importacion.Asistente.Columna.Vacia", "(vacía)");
    }

    public ColumnaAnalizada Columna { get; }
    public int Indice => Columna.Indice;
    public string Letra => Columna.Letra;
    public string Titulo => Columna.Titulo;
    public string Muestras { get; }

    /// <summary>
    /// Vuelca al ViewModel lo que el emparejado ha calculado — la lista y la opción
    /// vigentes, la confianza y el motivo — decidiendo además si está importada.
    /// </summary>
    public void Refrescar(IReadOnlyList<OpcionCampo> opciones,
        OpcionCampo seleccionada,
        Confianza confianza,
        string motivo)
    {
        // Raised before any property is set, because setting Seleccionada fires
        // OnSeleccionadaChanged, and this flag keeps that change from going back to the parent as
        // if the user had chosen it.
        _refrescando = true;
        try
        {
            Opciones = opciones;
            Seleccionada = seleccionada;
            // A column counts as imported whenever the chosen option is anything other than "do
            // not import", whatever the confidence.
            Importada = seleccionada.Tipo != TipoOpcion.NoImportar;
            Motivo = motivo;
            if (Importada)
            {
                ConfianzaTexto = confianza == Confianza.Segura
                    ? T("Importacion.Asistente.Columna.Seguro", "Seguro")
                    : T("Importacion.Asistente.Columna.Probable", "Probable");
                // The class is a fixed key the view styles on, so it stays untranslated while the
                // text is translated.
                ConfianzaClase = confianza == Confianza.Segura ? "segura" : "probable";
            }
            else { ConfianzaTexto = ""; ConfianzaClase = "ninguna"; }
        }
        finally { _refrescando = false; }
    }
    [ObservableProperty] private IReadOnlyList<OpcionCampo> _opciones = Array.Empty<OpcionCampo>();

    /// <summary>
    /// La opción vigente. Se avisa al padre solo cuando la cambia el usuario,
    /// no mientras se está refrescando.
    /// </summary>
    [ObservableProperty] private OpcionCampo _seleccionada;
    [ObservableProperty] private bool _importada;
    [ObservableProperty] private string _confianzaTexto = string.Empty, _confianzaClase = "ninguna", _motivo = string.Empty;

    /// <summary>
    /// Runs for every change of Seleccionada, including the ones Refrescar makes; only those made
    /// outside Refrescar reach the callback.
    /// </summary>
    partial void OnSeleccionadaChanged(OpcionCampo value)
    {
        if (!_refrescando) _alCambiar(this, value);
    }
}
