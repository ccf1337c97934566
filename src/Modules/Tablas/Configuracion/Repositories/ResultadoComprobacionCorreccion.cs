using System;
using System.Collections.Generic;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Modules.Tablas.Configuracion.Repositories;

/// <summary>
/// Lo que da de sí comprobar un registro guardado, antes de armar el XML.
/// </summary>
public sealed class ResultadoComprobacionCorreccion
{
    /// <summary>
    /// Con qué ficha de la factura (si la hubo) se ha contrastado el registro guardado.
    /// </summary>
    public CotejoFacturaFicha? CotejoConLaFicha { get; init; }

    /// <summary>
    /// All three conditions must hold: no PorQueNo, no blocking problems, and a decision that
    /// allows it; a null Decision always means it cannot be done.
    /// </summary>
    public bool SePuede => PorQueNo.Length == 0
        && ProblemasDeLaFactura.Count == 0
        && Decision != null && Decision.SePuede;

    /// <summary>
    /// El por qué, si no se puede.
    /// </summary>
    public string PorQueNo { get; init; } = "";

    /// <summary>
    /// Qué le falta a la FACTURA para poder registrarse, leído de lo que se le guardó.
    /// </summary>
    public List<string> ProblemasDeLaFactura { get; } = new();

    /// <summary>
    /// Avisos de la factura que NO bloquean.
    /// </summary>
    public List<string> AvisosDeLaFactura { get; } = new();

    /// <summary>
    /// Texto para mostrarle al usuario cuando la factura no se puede registrar.
    /// </summary>
    public string TextoDeLoQueFalla()
    {
        // PorQueNo takes priority over the list of problems, so only one of the two is ever shown.
        if (PorQueNo.Length > 0)
        {
            return PorQueNo;
        }

        if (ProblemasDeLaFactura.Count == 0)
        {
            return "";
        }

        // Example: two problems "A" and "B" produce a header line followed by "• A" and "• B",
        // each on its own line.
        return "La factura, tal como está guardada, todavía no se puede registrar:" + Environment.NewLine
            + "• " + string.Join(Environment.NewLine + "• ", ProblemasDeLaFactura);
    }

    /// <summary>
    /// Los datos del destinatario tal y como están GUARDADOS en la factura.
    /// </summary>
    public List<string> DatosDelDestinatarioEnLaFactura()
    {
        List<string> lineas = new();

        // With no Factura loaded the list comes back empty rather than showing "(vacío)" lines.
        if (Factura == null)
        {
            return lineas;
        }

        lineas.Add("NIF: " + (Factura.NifDestinatario.Length > 0 ? Factura.NifDestinatario : "(vacío)"));
        lineas.Add("Nombre fiscal: " + (Factura.NombreDestinatario.Length > 0 ? Factura.NombreDestinatario : "(vacío)"));
        lineas.Add("País: " + (Factura.CodigoPaisDestinatario.Length > 0 ? Factura.CodigoPaisDestinatario : "(vacío)"));

        List<string> casillas = new();

        if (Factura.ClienteComunitario)
        {
            casillas.Add("Comunitario");
        }

        if (Factura.ClienteExtracomunitario)
        {
            casillas.Add("Extracomunitario");
        }

        // Both boxes may be marked and both are then listed; with neither marked the line says
        // "ninguna marcada".
        lineas.Add("Casillas fiscales: " + (casillas.Count > 0 ? string.Join(", ", casillas) : "ninguna marcada"));

        return lineas;
    }

    /// <summary>Resultado que no se puede, con su motivo.</summary>
    public static ResultadoComprobacionCorreccion No(string motivo)
    {
        // Only PorQueNo is set, so SePuede is false, and a non-empty motivo is needed for
        // TextoDeLoQueFalla to return text.
        return new ResultadoComprobacionCorreccion { PorQueNo = motivo };
    }

    // Lo que se volvió a cargar del registro guardado y de la factura.
    internal RegistroOriginal? Original { get; init; }

    internal DecisionOperativaAlta? Decision { get; init; }

    internal FacturaVerifactu? Factura { get; init; }

    internal string NifEmpresa { get; init; } = "";
    internal string NombreEmpresa { get; init; } = "";
    internal string NifProductor { get; init; } = "";
    internal string NombreProductor { get; init; } = "";
    internal string NumeroInstalacion { get; init; } = "";
    internal string DescripcionOperacion { get; init; } = "";

    /// <summary>A qué operativa corresponde — null si no hay decisión.</summary>
    public OperativaAlta? Operativa => Decision?.Operativa;

    public string NombreOperativa => Operativa.HasValue
        ? OperativaAltaVerifactu.Nombre(Operativa.Value)
        : "";

    public string Explicacion => Decision?.Explicacion ?? "";

    /// <summary>
    /// True only when the registro itself has no impedimento and the remaining obstacles are on the
    /// factura.
    /// </summary>
    public bool SoloFaltaCorregirLaFactura => PorQueNo.Length == 0 && ProblemasDeLaFactura.Count > 0;
}
