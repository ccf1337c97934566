using SolvaDor.Shared.Services;

namespace SolvaDor.Tests.Clientes;

/// <summary>
/// La empresa de demostración se crea una vez y luego se reutiliza: antes de las pruebas de clientes
/// se le pasa EstructuraInicial.dbq con el «Actualizar» del programa (DbEstructuraUpdateService), que
/// solo añade las tablas y columnas que le falten (las de esta parte: cuentas de clientes, contactos…).
/// </summary>
internal static class EstructuraAlDia
{
    private static readonly object Cerrojo = new();
    private static bool _hecho;

    public static void Aplicar()
    {
        lock (Cerrojo)
        {
            if (_hecho) return;
            // El servicio es de Seguridad; mientras no esté en la compilación no hay nada que aplicar.
            var tipo = typeof(AppSession).Assembly.GetType("SolvaDor.Modules.Seguridad.Services.DbEstructuraUpdateService");
            if (tipo is null) return;
            dynamic servicio = Activator.CreateInstance(tipo)!;
            dynamic instrucciones = servicio.LeerInstrucciones(Path.Combine(AppContext.BaseDirectory, "EstructuraInicial.dbq"));
            servicio.ActualizarEmpresa(AppSession.CurrentCompany!, instrucciones);
            _hecho = true;
        }
    }
}
