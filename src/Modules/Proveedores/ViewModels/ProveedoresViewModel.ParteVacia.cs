using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Data;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Modules.Proveedores.Services;
using SolvaDor.Shared.Dialogs;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Proveedores.ViewModels
{
    public partial class ProveedoresViewModel : RegistroViewModelBase<Proveedor>
    {
    }
}
