/*
 * Builds a window that creates its own view model, closes when that view model raises
 * RequestClose, and opens a listing selector for "Contabilidad" when the print button is clicked.
 */
using Avalonia.Controls;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.Contabilidad.ViewModels;
using Avalonia.Interactivity;
using System;

namespace SolvaDor.Modules.Contabilidad.Views
{
    public partial class PlanContableWindow : Window
    {
        public PlanContableWindow()
        {
            InitializeComponent();
            DataContext = new PlanContableViewModel();
            if (DataContext is PlanContableViewModel vm)
            {
                vm.RequestClose += (_, _) => Close();
            }
            // BarraRegistro comes from the markup, so this hookup depends on InitializeComponent
            // having run first.
            BarraRegistro.ImprimirButton.Click += async (_, _) =>
                await DocumentoImpresionLegacyService.MostrarSelectorListadosAsync(this, "Contabilidad");
        }
    }
}
