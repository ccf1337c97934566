using System;

namespace SolvaDor.Shared.Clientes;

/// <summary>
/// Decides what each ficha tab allows, based on the marker string stored on the tab.
/// </summary>
public static class ReglasPestanasDeFicha
{
    public const string MarcaSeleccion = "PestanaDeSeleccion";
    public const string MarcaDatos     = "PestanaDeDatos";
    public const string MarcaSoloConsulta = "PestanaSoloConsulta";

    /// Qué es la pestaña según su marca.
    public static QueEsLaPestana LoQueEs(string? marca)
    {
        var m = (marca ?? "").Trim();
        if (string.Equals(m, MarcaSeleccion, StringComparison.OrdinalIgnoreCase))      return QueEsLaPestana.Seleccion;
        if (string.Equals(m, MarcaDatos, StringComparison.OrdinalIgnoreCase))          return QueEsLaPestana.Datos;
        if (string.Equals(m, MarcaSoloConsulta, StringComparison.OrdinalIgnoreCase))   return QueEsLaPestana.SoloConsulta;
        // A null, blank or unknown marker gives Otra, which allows creating, modifying and
        // deleting.
        return QueEsLaPestana.Otra;
    }

    public static bool SePuedeCrear(QueEsLaPestana que)     => que != QueEsLaPestana.SoloConsulta;
    /// <summary>
    /// Only SoloConsulta blocks creating and modifying, while deleting is limited further to Datos
    /// and Otra.
    /// </summary>
    public static bool SePuedeModificar(QueEsLaPestana que) => que != QueEsLaPestana.SoloConsulta;

    /// Solo se borra en la de datos o en una sin marca.
    public static bool SePuedeBorrar(QueEsLaPestana que)
        => que == QueEsLaPestana.Otra || que == QueEsLaPestana.Datos;

    /// Si tocó en la de la cuadrícula, que vaya él solo a la de los datos en vez de
    /// avisar de que tiene que cambiarse.
    public static bool HayQueSaltarALosDatos(QueEsLaPestana desde) => desde == QueEsLaPestana.Seleccion;

    public enum PorQueNo
    {
        SePuede,
        AquiSoloSeConsulta,
        BorrarSoloEnLasDosPrimeras,
    }

    public static PorQueNo PorQueNoSePuedeCrear(QueEsLaPestana que)
        => !SePuedeCrear(que) ? PorQueNo.AquiSoloSeConsulta : PorQueNo.SePuede;

    public static PorQueNo PorQueNoSePuedeModificar(QueEsLaPestana que)
        => !SePuedeModificar(que) ? PorQueNo.AquiSoloSeConsulta : PorQueNo.SePuede;

    public static PorQueNo PorQueNoSePuedeBorrar(QueEsLaPestana que)
    {
        if (SePuedeBorrar(que)) return PorQueNo.SePuede;
        // A Seleccion tab is the one case that gets BorrarSoloEnLasDosPrimeras instead of
        // AquiSoloSeConsulta.
        return que == QueEsLaPestana.SoloConsulta
            ? PorQueNo.AquiSoloSeConsulta
            : PorQueNo.BorrarSoloEnLasDosPrimeras;
    }

    /// La clave del aviso de cada motivo; vacía si se puede.
    public static string LaClaveDelAviso(PorQueNo porQue) => porQue switch
    {
        PorQueNo.AquiSoloSeConsulta           => "Ficha.Pestanas.SoloSeConsulta",
        PorQueNo.BorrarSoloEnLasDosPrimeras   => "Ficha.Pestanas.BorrarSoloEnLasDosPrimeras",
        _                                     => "",
    };
}
