using System;
using System.Collections.Generic;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Modules.Tablas.Configuracion.Repositories;

/// <summary>
/// Resultado de corregir un registro que ya se envió a la AEAT.
/// </summary>
public sealed class ResultadoSubsanacion
{
    public int Orden { get; init; }
    public string NumSerieFactura { get; init; } = "";
    public string Huella { get; init; } = "";

    /// <summary>
    /// An unset result defaults to AltaDeSubsanacion, so a result built without Operativa still
    /// names a subsanación.
    /// </summary>
    public SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.OperativaAlta Operativa { get; init; }
        = SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.OperativaAlta.AltaDeSubsanacion;

    public string NombreOperativa => OperativaAltaVerifactu.Nombre(Operativa);

    public List<string> Cambios { get; init; } = new();
    /// <summary>
    /// HayCambios is derived from Cambios every time it is read, so it only depends on whether the
    /// list has entries.
    /// </summary>
    public bool HayCambios => Cambios.Count > 0;

    /// <summary>Si el registro se intentó enviar y la AEAT lo rechazó, aquí queda el motivo.</summary>
    public string RechazoPrevio { get; init; } = "";
}

public static class ReglasSubsanacionVerifactu
{
    public const string TipoRegistroSubsanacion = "Subsanacion";

    /// <summary>
    /// ¿Por qué el registro NO se puede subsanar desde aquí?
    /// Devuelve vacío si no hay impedimento.
    /// </summary>
    public static string PorQueNoSePuedePorIdentidad(string tipoRegistro, string nifDelRegistro, string nifDeLaEmpresa)
    {
        // Null inputs become empty strings, so the checks below never see null and an empty
        // registro NIF is shown as "(vacío)".
        string tipo = (tipoRegistro ?? "").Trim();
        string nifRegistro = (nifDelRegistro ?? "").Trim();
        string nifEmpresa = (nifDeLaEmpresa ?? "").Trim();

        // Una anulación no se subsana: o está anulada o no lo está.
        if (tipo.StartsWith("Anula", StringComparison.OrdinalIgnoreCase))
        {
            return "Esto es un registro de anulación, y una anulación no se subsana: "
                + "o está anulada o no lo está. Lo que se subsana es el alta de una factura.";
        }

        // Sin NIF de empresa no hay nada que comparar ni que mandar.
        if (nifEmpresa.Length == 0)
        {
            return "La empresa no tiene NIF guardado: sin NIF no se puede presentar nada a la AEAT.";
        }

        // El NIF del registro NO es el de la empresa: la corrección se firma con el
        // certificado del NIF del registro, que aquí no está.
        if (!string.Equals(nifRegistro, nifEmpresa, StringComparison.OrdinalIgnoreCase))
        {
            return "Este registro NO se puede corregir desde aquí."
                + Environment.NewLine + Environment.NewLine
                + $"Se emitió con el NIF {(nifRegistro.Length == 0 ? "(vacío)" : nifRegistro)} "
                + $"y la empresa tiene ahora el {nifEmpresa}. La corrección "
                + "se presenta con el NIF del registro que corrige y se firma con el certificado de "
                + "ese NIF, que ya no tienes.";
        }

        // An empty string means there is no impedimento; Decidir relies on Length == 0 for this.
        return "";
    }

    /// <summary>
    /// Decide la operativa de alta: si el registro no se puede corregir desde aquí,
    /// devuelve el motivo; si se puede, decide según la situación en la AEAT.
    /// </summary>
    public static DecisionOperativaAlta Decidir(string tipoRegistro, string nifDelRegistro, string nifDeLaEmpresa, SituacionFacturaEnAeat situacion)
    {
        // The identity check runs first, so a blocked registro returns a decision with only
        // PorQueNo set and the AEAT situation is never consulted.
        string porQueNo = PorQueNoSePuedePorIdentidad(tipoRegistro, nifDelRegistro, nifDeLaEmpresa);

        if (porQueNo.Length > 0)
        {
            return new DecisionOperativaAlta { PorQueNo = porQueNo };
        }

        return OperativaAltaVerifactu.Decidir(situacion);
    }

    /// <summary>
    /// Situación de un registro en la AEAT a partir de su estado de envío, de si ya
    /// está anulada y de si hay un envío pendiente de respuesta.
    /// </summary>
    public static SituacionFacturaEnAeat SituacionDeUnRegistro(string estado, bool yaEstaAnulada, bool hayEnvioPendiente)
    {
        string estadoLimpio = (estado ?? "").Trim();

        // "Rechazado" is matched ignoring case; a rejected or already registered estado is never
        // counted as uncertain unless an envío is still pending.
        bool comprobadoEnElQue = ResultadoEnvioVerifactu.EstaRegistrado(estadoLimpio);
        bool comprobadoConRechazo = string.Equals(estadoLimpio, "Rechazado", StringComparison.OrdinalIgnoreCase);
        // A pending envío always makes the situation uncertain, whatever the estado says.
        bool envioIncierto = hayEnvioPendiente
            || (!comprobadoEnElQue
                && !comprobadoConRechazo
                && ResultadoEnvioVerifactu.SePuedeEnviar(estadoLimpio));

        return new SituacionFacturaEnAeat
        {
            AltaEnAeat = comprobadoEnElQue,
            AnulacionEnAeat = yaEstaAnulada,
            UltimoIntentoRechazado = comprobadoConRechazo,
            HayAlgoEsperandoRespuesta = envioIncierto,
            HayAlgoApartado = ResultadoEnvioVerifactu.EstaApartado(estadoLimpio)
        };
    }
}
