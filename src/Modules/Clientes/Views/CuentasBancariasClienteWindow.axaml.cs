/*
 * Shows a client's bank accounts in a grid and lets the user pick one as principal by
 * double-tapping a row. The three-argument constructor creates the view model and leaves column
 * creation and event wiring to the Opened event. A double tap copies some fields of the selected
 * row into a result, passes it to the optional callback and closes the window. The view model can
 * also ask the window to close itself or to show a message in a modal dialog.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Clientes.Views
{
    public partial class CuentasBancariasClienteWindow : Window
    {
        /// <summary>
        /// Optional receiver of the chosen account; when null, a selection just closes the window.
        /// </summary>
        private readonly Action<CuentaBancariaSeleccionResultado>? _seleccionarPrincipal;

        /// <summary>
        /// Sets no view model and hooks no Opened handler, so the grid gets no columns and no
        /// events.
        /// </summary>
        public CuentasBancariasClienteWindow()
        {
            InitializeComponent();
        }

        public CuentasBancariasClienteWindow(
            string codCliente,
            string nombreCliente,
            Action<CuentaBancariaSeleccionResultado>? seleccionarPrincipal)
        {
            InitializeComponent();

            _seleccionarPrincipal = seleccionarPrincipal;
            DataContext = new CuentasBancariasClienteViewModel(codCliente, nombreCliente);

            Opened += CuentasBancariasClienteWindow_Opened;
        }

        private void CuentasBancariasClienteWindow_Opened(object? sender, EventArgs e)
        {
            CrearColumnasCuentas();
            SuscribirEventos();
        }

        private void CrearColumnasCuentas()
        {
            // Clearing first drops any existing columns, so the grid holds only the twelve added
            // below.
            CuentasGrid.Columns.Clear();

            AddColumna("CodCuenta", "Cod. Cuenta", 95);
            AddColumna("BIC", "BIC", 120);
            AddColumna("NombreBanco", "Banco", 190);
            AddColumna("IBAN", "IBAN", 230);
            AddColumna("CodEntidad", "Entidad", 75);
            AddColumna("NombreEntidad", "Nombre Entidad", 170);
            AddColumna("CodOficina", "Oficina", 75);
            AddColumna("NumCuenta", "Núm. Cuenta", 120);
            AddColumna("Direccion", "Dirección", 190);
            AddColumna("Ciudad", "Ciudad", 130);
            AddColumna("Pais", "País", 100);
            AddColumna("FechaFirma", "Fecha Firma", 105);
        }

        /// <summary>
        /// The binding path is an indexer on the row item, e.g. campo "IBAN" becomes "[IBAN]", and
        /// the width is a fixed pixel value.
        /// </summary>
        private void AddColumna(string campo, string cabecera, double ancho)
        {
            CuentasGrid.Columns.Add(new DataGridTextColumn
            {
                Header = cabecera,
                Binding = new Avalonia.Data.Binding($"[{campo}]"),
                Width = new DataGridLength(ancho)
            });
        }

        private void SuscribirEventos()
        {
            // Returns early when no view model of this type is set, as with the parameterless
            // constructor.
            if (DataContext is not CuentasBancariasClienteViewModel vm)
            {
                return;
            }

            vm.RequestClose += (_, _) => Close();
            vm.RequestMessage += (_, message) => MostrarMensaje(message);

            CuentasGrid.DoubleTapped += (_, _) =>
            {
                SeleccionarComoPrincipalYCerrar(vm);
            };
        }

        private void SeleccionarComoPrincipalYCerrar(CuentasBancariasClienteViewModel vm)
        {
            // Double taps are ignored while the view model reports an edit in progress, so the
            // window stays open.
            if (vm.IsEnEdicion)
            {
                return;
            }

            // Does nothing when no row is selected or the selected item is not a LookupRow.
            if (CuentasGrid.SelectedItem is not LookupRow row)
            {
                return;
            }

            // Sufijo is read from the row even though no grid column shows it.
            var resultado = new CuentaBancariaSeleccionResultado
            {
                CodCuenta = row.GetString("CodCuenta"),
                BIC = row.GetString("BIC"),
                IBAN = row.GetString("IBAN"),
                FechaFirma = row.GetString("FechaFirma"),
                Sufijo = row.GetString("Sufijo")
            };

            // The callback runs before Close, while this window is still open.
            _seleccionarPrincipal?.Invoke(resultado);
            Close();
        }

        private async void MostrarMensaje(string message)
        {
            // Assigned inside the object initializer so its Click handler can be attached once the
            // dialog exists.
            Button okButton;
            var dialog = new Window
            {
                Title = "Cuentas Bancarias",
                Width = 460,
                Height = 170,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new Avalonia.Thickness(18),
                    Children =
                    {
                        new TextBlock
                        {
                            Text = message,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        (okButton = new Button
                        {
                            Content = "Aceptar",
                            MinWidth = 90,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Margin = new Avalonia.Thickness(0, 12, 0, 0)
                        })
                    }
                }
            };

            okButton.Click += (_, _) => dialog.Close();

            // Passing this as owner makes the dialog modal to this window and lets CenterOwner
            // place it.
            await dialog.ShowDialog(this);
        }
    }
}
