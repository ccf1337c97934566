/*
 * Creates the official balances window with its own view model and wires the print button: each
 * click calculates and saves a balance, then prints the legacy listing for that balance code
 * without prompting.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SolvaDor.Modules.Contabilidad.ViewModels;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.Impresos.Data;
using SolvaDor.Modules.Impresos.Engine;

namespace SolvaDor.Modules.Contabilidad.Views;

public partial class BalancesOficialesWindow : Window
{
    public BalancesOficialesWindow()
    {
        InitializeComponent();
        var vm = new BalancesOficialesViewModel();
        DataContext = vm;

        var botonImprimir = this.FindControl<Button>("BotonImprimir");
        // Without a control named BotonImprimir no handler is attached and nothing can be printed.
        if (botonImprimir is not null)
        {
            botonImprimir.Click += async (_, _) =>
            {
                var codBalance = vm.CalcularYGuardar();
                // A null code means no balance was saved, so no printing happens.
                if (codBalance is null) return;

                // Invariant culture keeps the code's text the same whatever the user's locale.
                var parametros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["CodBalance"] = codBalance.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                };

                await DocumentoImpresionLegacyService.ImprimirListadoSinPreguntarAsync(this, "BalanceOficial.txt", parametros);

                // Read only after the awaited print completes, so any warning replaces the
                // calculation message.
                var avisoImpresion = DiagnosticoDeImpresion.AvisoSiNoHaTraidoNada(AccessImpresoDataProvider.LastDiagnostics);
                if (avisoImpresion is not null)
                    vm.MensajeCalculo = avisoImpresion;
            };
        }
    }
}
