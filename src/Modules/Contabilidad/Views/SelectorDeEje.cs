using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>El selector del eje analítico que se pone encima de lo que va por grupo: los
/// centros de coste y sus grupos. La etiqueta lleva los nombres de los ejes
/// (<see cref="SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository.ObtenerEjes"/>).
/// Solo se ve si hay más de un eje; si no, vale el primero que haya (o el 1).</summary>
public sealed class SelectorDeEje : StackPanel
{
    private readonly ComboBox _combo;
    private List<EjeAnalitico> _ejes = ReglasEjesAnaliticos.LosQueHay();
    private bool _cargando;

    /// <summary>El eje que se ha elegido ha cambiado (el usuario, no el programa al cargar).</summary>
    public event EventHandler? CambioElEje;

    public SelectorDeEje()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 6;
        VerticalAlignment = VerticalAlignment.Center;
        Children.Add(new TextBlock { Text = LanguageService.T("Analitica.Eje.Etiqueta", "Eje:"), VerticalAlignment = VerticalAlignment.Center });
        _combo = new ComboBox { MinWidth = 170 };
        // Changes made by Cargar or Elegir are silenced by _cargando; only the user's selection
        // reaches CambioElEje.
        _combo.SelectionChanged += (_, _) => { if (!_cargando) CambioElEje?.Invoke(this, EventArgs.Empty); };
        Children.Add(_combo);
        // Hidden until Cargar finds more than one axis.
        IsVisible = false;
    }

    /// <summary>El eje que está mirando la ventana ahora.</summary>
    public string CodEje => (_combo.SelectedItem as ComboBoxItem)?.Tag is string e && e.Length > 0 ? e : _ejes.FirstOrDefault()?.CodEje ?? "1";

    /// <summary>El nombre del eje que se está mirando.</summary>
    public string NombreDelEje => ReglasEjesAnaliticos.ComoSeLlama(_ejes.FirstOrDefault(e => string.Equals(e.CodEje, CodEje, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Si el selector se ve (y por tanto si importa el eje).</summary>
    public bool HayVarios => _ejes.Count > 1;

    /// <summary>Carga los ejes del repositorio; si no se pueden leer, se queda con los de siempre.</summary>
    public void Cargar(Repositories.AccessAnaliticaRepository repo)
    {
        List<EjeAnalitico> ejes;
        // Any failure while reading falls back to the default axes instead of leaving the selector
        // empty.
        try { ejes = repo.ObtenerEjes(); }
        catch { ejes = ReglasEjesAnaliticos.LosQueHay(); }
        Cargar(ejes);
    }

    /// <summary>Lo mismo, a partir de los ejes que ya se han leído.</summary>
    public void Cargar(IEnumerable<EjeAnalitico> ejes)
    {
        // The code is read before the list is replaced, so the previous choice can be selected
        // again after reloading; if it no longer exists, the first axis is chosen.
        var antes = CodEje;
        _ejes = ReglasEjesAnaliticos.LosQueHay(ejes);
        // While the flag is set, the SelectionChanged handler does not raise CambioElEje, so
        // reloading is not reported as a user change.
        _cargando = true;
        try
        {
            var items = _ejes.Select(e => new ComboBoxItem { Content = ReglasEjesAnaliticos.ComoSeLlama(e), Tag = e.CodEje }).ToList();
            _combo.ItemsSource = items;
            _combo.SelectedItem = items.FirstOrDefault(i => string.Equals(i.Tag as string, antes, StringComparison.OrdinalIgnoreCase)) ?? items.FirstOrDefault();
        }
        finally { _cargando = false; }
        // With one axis or none the choice doesn't matter, so the selector stays hidden.
        IsVisible = _ejes.Count > 1;
    }

    /// <summary>Pone el eje que sea. No salta <see cref="CambioElEje"/>. Devuelve si estaba en la lista.</summary>
    public bool Elegir(string codEje)
    {
        // Before the first Cargar there are no items, so nothing can be chosen and the result is
        // false.
        if (_combo.ItemsSource is not IEnumerable<ComboBoxItem> items) return false;
        // A null code is treated as empty, and spaces are trimmed before comparing without regard
        // to case.
        var item = items.FirstOrDefault(i => string.Equals(i.Tag as string, (codEje ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        if (item is null) return false;
        _cargando = true;
        try { _combo.SelectedItem = item; }
        finally { _cargando = false; }
        return true;
    }

    /// <summary>Los centros que cuelgan de este eje.</summary>
    public List<CentroDeCoste> SoloLosDelEje(IEnumerable<CentroDeCoste> centros) => ReglasEjesAnaliticos.LosCentrosDelEje(centros, CodEje);

    /// <summary>Y los grupos de este eje.</summary>
    public List<GrupoDeCentros> SoloLosDelEje(IEnumerable<GrupoDeCentros> grupos) => ReglasEjesAnaliticos.LosGruposDelEje(grupos, CodEje);
}
