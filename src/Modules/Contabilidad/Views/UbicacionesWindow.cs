/*
 * Creates the window, gives it a new UbicacionesViewModel as its data context, and closes the
 * window whenever that view model raises RequestClose.
 */
namespace SolvaDor.Modules.Contabilidad.Views
{
    public partial class UbicacionesWindow : Avalonia.Controls.Window
    {
        public UbicacionesWindow()
        {
            InitializeComponent(true);
            DataContext = new global::SolvaDor.Modules.Contabilidad.ViewModels.UbicacionesViewModel();
            var vm = DataContext as global::SolvaDor.Modules.Contabilidad.ViewModels.UbicacionesViewModel;
            if (vm != null)
                vm.RequestClose += (_, _) => Close();
        }
    }
}
