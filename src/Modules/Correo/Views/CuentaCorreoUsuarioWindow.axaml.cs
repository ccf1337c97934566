/*
 * Avalonia window that builds its controls from markup, then binds them to a newly created view
 * model.
 */
using Avalonia.Controls;
using SolvaDor.Modules.Correo.ViewModels;

namespace SolvaDor.Modules.Correo.Views
{
    public partial class CuentaCorreoUsuarioWindow : Window
    {
        public CuentaCorreoUsuarioWindow()
        {
            InitializeComponent();
            DataContext = new CuentaCorreoUsuarioViewModel();
        }
    }
}
