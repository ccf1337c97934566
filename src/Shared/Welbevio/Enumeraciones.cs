namespace SolvaDor.Shared.Welbevio
{
    /// <summary>Por qué el intérprete local deja la pregunta a WELBEVIO: no la entendió, o la entendió y no encontró nada.</summary>
    public enum WelbevioPuedeIntentarlo
    {
        NoEntendida,
        NoEncontrada,
    }

    /// <summary>Qué hace el asistente con WELBEVIO tras la respuesta local (<see cref="ReglasWelbevio.QueHacer"/>).</summary>
    public enum QueHacerConWelbevio
    {
        Nada,
        OfrecerElBoton,
        PreguntarYa,
        DecirQueSoloPostgres,
    }

    /// <summary>Cómo está el servicio para la empresa abierta (<see cref="ReglasWelbevio.ComoEsta"/>).</summary>
    public enum ComoEstaWelbevio
    {
        NoResponde,
        EmpresaEnAccess,
        SinEstaEmpresa,
        ConEstaEmpresa,
    }

    /// <summary>La confianza que WELBEVIO declara en su respuesta («alta», «media», «no_lo_se», «fallo»).</summary>
    public enum ConfianzaWelbevio
    {
        Desconocida,
        Alta,
        Media,
        NoLoSe,
        Fallo,
    }

    /// <summary>Qué pasó con una pregunta a WELBEVIO.</summary>
    public enum QuePasoConWelbevio
    {
        Contesto,
        NoResponde,
        Cancelada,
        PeticionMala,
        ClaveMala,
        EmpresaNoConfigurada,
        ErrorInterno,
        RespuestaIlegible,
    }
}
