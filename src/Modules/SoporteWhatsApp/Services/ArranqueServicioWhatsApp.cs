using Avalonia.Controls.ApplicationLifetimes;

namespace SolvaDor.Modules.SoporteWhatsApp.Services;

/// <summary>
/// El modo <c>--whatsapp-servicio &lt;empresa&gt;</c>: sin ventanas ni inicio de sesión, busca la
/// empresa por su código y deja el servicio de soporte atendiendo hasta que la aplicación se cierra.
/// Si la empresa no está, lo apunta en la traza y cierra con código 1.
/// </summary>
public static class ArranqueServicioWhatsApp
{
    public static void Iniciar(IClassicDesktopStyleApplicationLifetime vida, string codigoEmpresa)
    {
        var anfitrion = new ServicioWhatsAppAnfitrion(codigoEmpresa);
        var cancelar = new CancellationTokenSource();
        vida.ShutdownRequested += (_, _) => cancelar.Cancel();
        vida.Exit += (_, _) => cancelar.Cancel();

        _ = Task.Run(async () =>
        {
            try
            {
                var empresa = ServicioWhatsAppAnfitrion.BuscarEmpresa(codigoEmpresa);
                if (empresa is null)
                {
                    anfitrion.Traza("No hay ninguna empresa con el código «" + codigoEmpresa + "»: no se arranca.");
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => vida.Shutdown(1));
                    return;
                }
                await anfitrion.EjecutarAsync(empresa, cancelar.Token);
            }
            catch (Exception exc)
            {
                anfitrion.Traza("El servicio se ha parado por un fallo: " + exc.GetType().Name + ": " + exc.Message);
                Avalonia.Threading.Dispatcher.UIThread.Post(() => vida.Shutdown(1));
            }
        });
    }
}
