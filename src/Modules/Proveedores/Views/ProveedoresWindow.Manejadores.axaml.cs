/*
 * Event handlers and small helpers for the providers window. Closing the window saves the
 * ProveedoresGrid layout. The provider code box applies its comma shortcut on Enter or when it
 * loses focus. The Prm buttons, grid and tab either open the Prm window or queue a reload. Helpers
 * read text from nested header controls, build bound text columns and read string properties off
 * the DataContext by name through reflection.
 */
using System;
using System.Data;
using System.Reflection;

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Threading;
using SolvaDor.Modules.Proveedores.ViewModels;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Services;
using SolvaDor.Modules.Documentos.Services;

namespace SolvaDor.Modules.Proveedores.Views
{
    public partial class ProveedoresWindow : Window
    {
        /// <summary>
        /// Recurses through wrapper controls to find the first readable text. For example, a Panel
        /// holding an empty TextBlock and then a TextBlock "Nombre" yields "Nombre". Anything
        /// unmatched falls back to ToString().
        /// </summary>
        private static string ObtenerTextoHeaderPrm(object? header)
        {
            if (header == null) return string.Empty;
            if (header is string s) return s;
            if (header is TextBlock tb) return tb.Text ?? string.Empty;
            if (header is ContentControl cc) return ObtenerTextoHeaderPrm(cc.Content);
            if (header is Border border) return ObtenerTextoHeaderPrm(border.Child);
            if (header is Panel panel)
            {
                foreach (var child in panel.Children)
                {
                    var txt = ObtenerTextoHeaderPrm(child);
                    if (!string.IsNullOrWhiteSpace(txt)) return txt;
                }
            }
            return header.ToString() ?? string.Empty;
        }

        private static DataGridTextColumn PrmCol(string header, string binding, double width)
            => new() { Header = header, Binding = new Binding(binding), Width = new DataGridLength(width) };

        /// <summary>
        /// Tries each name in order, case-insensitively, including non-public properties. If a
        /// getter throws, the exception is swallowed and the next name is tried.
        /// </summary>
        private string GetStringFromDataContextPrm(params string[] names)
        {
            var dc = DataContext;
            if (dc == null) return string.Empty;

            foreach (var name in names)
            {
                try
                {
                    var prop = dc.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                    if (prop != null)
                    {
                        var value = prop.GetValue(dc);
                        // The first name that matches an existing property ends the search, even
                        // when its value is null. In that case the result is empty and later names
                        // are never tried.
                        return value?.ToString()?.Trim() ?? string.Empty;
                    }
                }
                catch { }
            }

            return string.Empty;
        }

        private static string DetectarUsuarioActualPrm()
        {
            return AppSession.UsuarioActualOElDeWindows();
        }

        private bool EstaEnEdicion()
        {
            return DataContext is ProveedoresViewModel vm && vm.IsEnEdicion;
        }

        private async void ListadosButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            await DocumentoImpresionLegacyService.MostrarSelectorListadosAsync(this, "Proveedores", null);
        }

        private void Window_Closing(object? sender, WindowClosingEventArgs e)
        {
            var grid = this.FindControl<DataGrid>("ProveedoresGrid");
            if (grid != null)
                DataGridLayoutService.GuardarDiseno(grid, "ProveedoresWindow.ProveedoresGrid");
        }

        private void CodigoProveedorTextBox_LostFocus(object? sender, FocusChangedEventArgs e)
        {
            AplicarAtajoComaCodigoProveedor();
        }

        private void CodigoProveedorTextBox_KeyDown(object? sender, KeyEventArgs e)
        {
            // Only Enter triggers the shortcut; other keys pass through untouched.
            if (e.Key == Key.Enter)
                AplicarAtajoComaCodigoProveedor();
        }
        private void CerrarSolicitado(object? sender, EventArgs e) { Close(); }

        /// <summary>
        /// true opens the Prm window for a new entry, and false opens an existing one.
        /// </summary>
        private void NuevoPrm_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => AbrirPrmWindow(true);
        private void AbrirPrm_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => AbrirPrmWindow(false);
        private void PrmGrid_Tapped(object? sender, Avalonia.Input.TappedEventArgs e) => AbrirPrmWindow(false);
        private void PrmTab_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Background priority lets the pending input and the tab switch finish before loading.
            // A pointer press followed by focus can queue two loads.
            Avalonia.Threading.Dispatcher.UIThread.Post(CargarPrmRuntime, Avalonia.Threading.DispatcherPriority.Background);
        }
        private void PrmTab_GotFocus(object? sender, Avalonia.Input.FocusChangedEventArgs e)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(CargarPrmRuntime, Avalonia.Threading.DispatcherPriority.Background);
        }
    }
}
