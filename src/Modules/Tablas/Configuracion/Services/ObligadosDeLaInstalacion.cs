using System;
using System.Collections.Generic;
using SolvaDor.Modules.Seguridad.Repositories;
using SolvaDor.Shared.Data;

namespace SolvaDor.Modules.Tablas.Configuracion.Services;

/// <summary>
/// Si en esta instalación facturan varios obligados tributarios (empresas con NIF distinto), que es
/// lo que VERI*FACTU pide marcar en el sistema informático (IndicadorMultiplesOT). Se mira una vez y se
/// recuerda hasta que cambia la lista de empresas.
/// </summary>
public static class ObligadosDeLaInstalacion
{
    private static readonly object Cerrojo = new();
    private static bool? _hayVarios;

    public static bool HayVarios()
    {
        lock (Cerrojo)
        {
            _hayVarios ??= Contar() > 1;
            return _hayVarios.Value;
        }
    }

    /// <summary>La lista de empresas ha cambiado: se vuelve a mirar la próxima vez.</summary>
    public static void Olvidar()
    {
        lock (Cerrojo) _hayVarios = null;
    }

    /// <summary>Los NIF distintos de las empresas del catálogo; una empresa que no se puede leer no cuenta.</summary>
    private static int Contar()
    {
        var nifs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var empresa in new PermisosRepository().ObtenerEmpresas())
        {
            try
            {
                using var cn = DbEngineHelper.CrearConexionEmpresa(empresa);
                cn.Open();
                using var cmd = cn.CreateCommand();
                cmd.CommandText = $"SELECT {DbEngineHelper.Comillas("NIF", empresa.Motor)} FROM {DbEngineHelper.Comillas("Configuracion", empresa.Motor)}";
                string nif = Convert.ToString(cmd.ExecuteScalar())?.Trim() ?? "";
                if (nif.Length > 0) nifs.Add(nif);
            }
            catch
            {
                // Una empresa sin base o sin NIF no es un obligado más.
            }
        }
        return nifs.Count;
    }
}
