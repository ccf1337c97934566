using Avalonia.Controls;
using Avalonia.Interactivity;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Modules.Contabilidad.Views;

/// Extracto de UNA subcuenta: los apuntes que cargaron y abonaron en ella, uno por línea,
/// en orden cronológico, con el saldo corrido y con el centro de cada apunte, que se puede
/// filtrar.
public partial class ExtractoWindow : Window
{
    private readonly Action<DateTime, int, string>? _irAAsiento;
    bool _montandoElFiltro;

    // lo que se ha leído y lo que se está viendo son cosas distintas: las líneas se leen una
    // sola vez y el filtro solo mira
    public ExtractoWindow() : this("", null) { }

    List<Models.ExtractoLinea> _todas = new();

    //   irAAsiento: si se da, hacer DOBLE CLIC en una línea del extracto lleva al asiento donde
    //   está esa línea —el diario, en su mes, con el cursor ahí— para leer el diario y el
    //   extracto a la par, que es como se audita esto de verdad
    public ExtractoWindow(string codCuenta, Action<DateTime, int, string>? irAAsiento = null)
    {
        InitializeComponent();
        _irAAsiento = irAAsiento;
        var repo = new AccessAsientoRepository();
        TxtCodCuenta.Text = codCuenta;
        TxtTitulo.Text = repo.ObtenerTituloCuenta(codCuenta);
        _todas = repo.ObtenerExtracto(codCuenta);
        PonerElFiltroDeCentros();
        PintarLasLineas();
        DataGridLayoutService.AplicarDiseno(ExtractoGrid, "ExtractoWindow.ExtractoGrid");
        Closing += (_, _) => DataGridLayoutService.GuardarDiseno(ExtractoGrid, "ExtractoWindow.ExtractoGrid");
    }

    /// El filtro de centros se monta con los centros que SALEN en este extracto, detrás de
    /// la opción de verlos todos.
    void PonerElFiltroDeCentros()
    {
        // Setting ItemsSource and SelectedIndex below raises SelectionChanged; the flag makes
        // CmbCentro_SelectionChanged ignore those events, and the finally clears it even if
        // building the list throws.
        _montandoElFiltro = true;
        try
        {
            var filtros = new List<string> { LanguageService.T("Extracto.Centro.Todos", "(todos)") };
            filtros.AddRange(ReglasAnaliticaDelExtracto.LosCentrosQueSalen(_todas.Select(l => (l.CentroQue, (IEnumerable<(string, decimal)>)l.Imputaciones))));
            CmbCentro.ItemsSource = filtros;
            CmbCentro.SelectedIndex = 0;
            CmbCentro.IsEnabled = filtros.Count > 1;
        }
        finally { _montandoElFiltro = false; }
    }

    void CmbCentro_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_montandoElFiltro) return;
        PintarLasLineas();
    }

    void PintarLasLineas()
    {
        var filtro = ElFiltroElegido();
        // _todas is read once in the constructor; filtering only builds a new list from it and
        // never reads the repository again.
        var lineas = _todas.Where(l => ReglasAnaliticaDelExtracto.EncajaConElFiltro(filtro, l.CentroQue, l.Imputaciones)).ToList();
        ExtractoGrid.ItemsSource = lineas;
        // The pending-assignment warning is computed from all lines, not the filtered ones, so it
        // does not change when a centre is picked.
        TxtPendientes.Text = ReglasAnaliticaDelExtracto.LoQueFaltaPorImputar(_todas.Select(l => new ElCentroDeUnApunte { Que = l.CentroQue, Texto = l.CentroTexto }));
    }

    string ElFiltroElegido()
        => CmbCentro.SelectedIndex <= 0 ? "" : CmbCentro.SelectedItem as string ?? "";

    // doble clic en una línea: saltar al asiento y a la posición con el cursor encima de esa línea
    void ExtractoGrid_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (_irAAsiento == null) return;
        // A double click with no selected row, or with something other than an extract line
        // selected, does nothing.
        if (ExtractoGrid.SelectedItem is not Models.ExtractoLinea l) return;
        _irAAsiento(l.FechaAsiento, l.Asiento, l.Seccion);
    }
}
