using SolvaDor.Modules.Licencias.Services;

namespace SolvaDor.Modules.Shell.Views;

public partial class MainMenuWindow
{
    /// <summary>La licencia se sincroniza en segundo plano al abrirse el menú (si le toca).</summary>
    partial void AlAbrirLicencia() => LicenciaDelPrograma.SincronizarEnSegundoPlano();
}
