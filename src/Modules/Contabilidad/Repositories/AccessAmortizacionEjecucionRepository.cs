using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Shared.Context;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Contabilidad.Repositories;

public sealed class ResultadoAplicarAmortizaciones
{
    // Lo que ha hecho.
    public List<(string NIns, decimal TotalDotado, int OrdAsiento)> Aplicados { get; } = new();

    /// <summary>
    /// Each applied asset produces one entry, so this count is used for both assets and entries in
    /// Resumen.
    /// </summary>
    public int CuantosAplicados => Aplicados.Count;

    // Los que NO se han dotado y por qué. NO se mueve su «Total Amortizado» para
    // disimularlo: así el inventario y la contabilidad siguen diciendo lo mismo.
    public List<(string NIns, string Denominacion, IReadOnlyList<string> Falta)> Dejados { get; } = new();

    public int CuantosDejados => Dejados.Count;

    // Lo que se ha dotado en total, para el mensaje.
    public decimal TotalDotado
    {
        get
        {
            decimal t = 0;
            // The sum only covers applied assets; assets left out add nothing.
            foreach (var (_, d, _) in Aplicados) t += d;
            return t;
        }
    }

    // POR QUÉ se ha parado la ejecución de este recálculo, vacío si ha llegado
    // al final.
    public string PorQueSeHaParado { get; set; } = "";

    // ¿Se ha parado la ejecución a la mitad?
    public bool SeHaParado { get; set; }

    // Lo que cuenta: lo aplicado, lo dejado sin tocar y, si lo hay, por qué se ha parado.
    public string Resumen(string seccion, DateTime fecha)
    {
        var sb = new System.Text.StringBuilder();
        // With nothing applied, nothing left out and no stop, the short message is returned before any
        // other text is added.
        if (CuantosAplicados == 0 && CuantosDejados == 0 && !SeHaParado)
            return "No había nada que amortizar.";

        sb.Append(CuantosAplicados == 0
            ? "No se ha aplicado ninguna amortización."
            : $"{CuantosAplicados} activo(s) amortizados y {CuantosAplicados} asiento(s) generado(s) en la sección {seccion}, fecha {fecha:dd/MM/yyyy}.");

        if (CuantosDejados > 0)
        {
            sb.AppendLine().AppendLine();
            sb.AppendLine($"⚠ {CuantosDejados} activo(s) se han dejado SIN TOCAR, porque su asiento no se podía generar. No se les ha " +
                "movido el Total Amortizado: así el inventario y la contabilidad siguen diciendo lo mismo. " +
                "Arregla esto y vuelve a calcular:");
            foreach (var (nIns, den, falta) in Dejados)
                sb.AppendLine($"   • {nIns} ({den}): falta {string.Join("; ", falta)}.");
        }

        if (SeHaParado)
        {
            sb.AppendLine();
            sb.AppendLine(PorQueSeHaParado);
        }
        // TrimEnd removes the trailing line break left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}

// Lo que se ha deshecho de un recálculo y lo que no se ha podido deshacer.
public sealed class ResultadoDeshacerAmortizaciones
{
    // Los que no se pueden deshacer, para que el mensaje no diga
    // «no hay nada que deshacer» cuando lo que pasa es que los asientos
    // no se han podido reconstruir.
    public List<string> NoSePuede { get; } = new();

    public List<(string NIns, decimal Cuota)> Deshechos { get; } = new();

    public string Resumen()
    {
        var sb = new System.Text.StringBuilder();
        // The count is only of undone assets; the ones that could not be undone are listed
        // separately by NIns below.
        sb.Append(string.Format(LanguageService.T("EjecutarAmortizaciones.Deshacer.Hechos",
            "{0} activo(s) devueltos a lo que tenían, y sus asientos borrados."), Deshechos.Count));
        if (NoSePuede.Count > 0)
            sb.AppendLine().AppendLine().Append(string.Format(LanguageService.T("EjecutarAmortizaciones.Deshacer.NoSePuede",
                "De estos no se puede saber qué tenían, porque no está su asiento de esa fecha: no se han tocado. " +
                "Corrígelos a mano en su ficha: {0}."), string.Join(", ", NoSePuede)));
        return sb.ToString();
    }
}

// El resultado de hacer —o no— el asiento de BAJA al dar de baja un activo,
// con dos caras: o el asiento se ha hecho, o se cuenta POR QUÉ no.
public sealed class ResultadoAsientoBaja
{
    public int? Numero { get; init; }              // el nº, si se ha generado
    public int Lineas { get; init; }

    // Lo que falta, si no.
    public IReadOnlyList<string> LoQueFalta { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Success is decided only by whether Numero is set; Si always sets it and No never does.
    /// </summary>
    public bool SeHaGenerado => Numero.HasValue;

    public static ResultadoAsientoBaja Si(int numero, int lineas) => new() { Numero = numero, Lineas = lineas };
    public static ResultadoAsientoBaja No(IReadOnlyList<string> falta) => new() { LoQueFalta = falta };

    public string Texto(string seccion, DateTime fecha)
    {
        if (SeHaGenerado)
            return $"Asiento de baja generado: nº {Numero} ({Lineas} apuntes, sección {seccion}, fecha {fecha:dd/MM/yyyy}). Cuadra.";

        var sb = new System.Text.StringBuilder();
        // This text says the asset was not disposed of either, so callers must skip the disposal
        // whenever SeHaGenerado is false.
        sb.AppendLine("NO se ha generado el asiento de baja, y por eso tampoco se ha dado de baja el activo: mover el inventario sin mover la contabilidad es un descuadre que se descubre al cerrar el año.");
        sb.AppendLine();
        sb.AppendLine("Falta:");
        foreach (var f in LoQueFalta)
            sb.AppendLine("   • " + f);
        return sb.ToString().TrimEnd();
    }
}
