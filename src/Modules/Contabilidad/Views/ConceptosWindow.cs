/*
 * Sets up the window with a new view model whose close request closes the window, and makes the
 * record bar's print button open the "Contabilidad" listing selector for this window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SolvaDor.Modules.Contabilidad.ViewModels;
using SolvaDor.Shared.Controls;
using SolvaDor.Modules.Documentos.Services;

namespace SolvaDor.Modules.Contabilidad.Views;

public partial class ConceptosWindow : Window
{
    public ConceptosWindow()
    {
        // This must run first, so that BarraRegistro exists before its button is wired below.
        InitializeComponent();
        DataContext = new ConceptosViewModel();
        if (DataContext is ConceptosViewModel vm)
            vm.RequestClose += (_, _) => Close();
        BarraRegistro.ImprimirButton.Click += async (_, _) => await DocumentoImpresionLegacyService.MostrarSelectorListadosAsync(this, "Contabilidad");
    }
}
