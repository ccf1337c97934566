using System;
using System.Collections.Generic;
using System.Linq;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Bancos.Views;

/// <summary>
/// Sugerencias de subcuenta para las partes de "Dividir en varios pagos": las subcuentas de
/// cliente (43...) o de proveedor (40..., 41...) cuyo título casa con las palabras del asunto.
/// </summary>
internal static class ConciliacionBancariaHelper
{
    private static readonly string[] PrefijosCliente = ["43"];
    private static readonly string[] PrefijosProveedor = ["40", "41"];

    /// <summary>La subcuenta de cliente cuyo título comparte más palabras con el asunto; null si ninguna.</summary>
    public static string? BuscarSubCuentaAsociadaYMasCasadaCliente(string? asunto) => MasCasada(asunto, PrefijosCliente);

    /// <summary>La subcuenta de proveedor cuyo título comparte más palabras con el asunto; null si ninguna.</summary>
    public static string? BuscarSubCuentaAsociadaYMasCasadaProveedor(string? asunto) => MasCasada(asunto, PrefijosProveedor);

    /// <summary>Las subcuentas de cliente cuyo título empieza por dos palabras que están en el asunto.</summary>
    public static List<string> BuscarSubCuentasCompatiblesCliente(string? asunto) => Compatibles(asunto, PrefijosCliente);

    /// <summary>Las subcuentas de proveedor cuyo título empieza por dos palabras que están en el asunto.</summary>
    public static List<string> BuscarSubCuentasCompatiblesProveedor(string? asunto) => Compatibles(asunto, PrefijosProveedor);

    private static string? MasCasada(string? asunto, string[] prefijos)
    {
        var palabras = Palabras(asunto);
        if (palabras.Count == 0) return null;
        return SubCuentas(prefijos)
            .Select(s => (s.CodCuenta, Casan: Palabras(s.Titulo).Count(palabras.Contains)))
            .Where(s => s.Casan > 0)
            .OrderByDescending(s => s.Casan)
            .Select(s => s.CodCuenta)
            .FirstOrDefault();
    }

    private static List<string> Compatibles(string? asunto, string[] prefijos)
    {
        var palabras = Palabras(asunto);
        if (palabras.Count == 0) return [];
        return SubCuentas(prefijos)
            .Where(s => Palabras(s.Titulo).Take(2) is var primeras && primeras.Any() && primeras.All(palabras.Contains))
            .Select(s => s.CodCuenta)
            .ToList();
    }

    private static List<string> Palabras(string? texto) =>
        (texto ?? string.Empty).ToUpperInvariant()
            .Split([' ', ',', '.', ';', ':', '-', '/', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Length > 2)
            .ToList();

    private static List<(string CodCuenta, string Titulo)> SubCuentas(string[] prefijos)
    {
        var resultado = new List<(string, string)>();
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        var condiciones = prefijos.Select((_, i) => $"{DbEngineHelper.Comillas("CodCuenta")} LIKE {DbEngineHelper.Placeholder(i + 1)}");
        cmd.CommandText = $"SELECT {DbEngineHelper.Comillas("CodCuenta")}, {DbEngineHelper.Comillas("Titulo")} FROM {DbEngineHelper.Comillas("SubCuentas08")} WHERE {string.Join(" OR ", condiciones)}";
        for (int i = 0; i < prefijos.Length; i++)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), prefijos[i] + "%");
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            resultado.Add((Convert.ToString(rd.GetValue(0))?.Trim() ?? string.Empty, Convert.ToString(rd.GetValue(1))?.Trim() ?? string.Empty));
        return resultado;
    }
}
