/*
 * Avalonia window that creates its own view model as data context and closes itself when that view
 * model raises its close request.
 */
using Avalonia.Controls;
using SolvaDor.Modules.Contabilidad.ViewModels;

namespace SolvaDor.Modules.Contabilidad.Views
{
    public partial class ConceptosAmortWindow : Window
    {
        public ConceptosAmortWindow()
        {
            InitializeComponent();
            DataContext = new ConceptosAmortViewModel();
            if (DataContext is ConceptosAmortViewModel vm)
            {
                // Event arguments are ignored, so any RequestClose raised by this view model
                // closes the window.
                vm.RequestClose += (_, _) => Close();
            }
        }
    }
}
