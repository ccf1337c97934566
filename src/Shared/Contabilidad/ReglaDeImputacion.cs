namespace SolvaDor.Shared.Contabilidad
{
    /// <summary>La regla que se le enseña a la pantalla.</summary>
    public sealed class ReglaDeImputacion
    {
        /// <summary>0 si no se ha guardado todavia.</summary>
        public int IdRegla { get; init; }

        /// <summary>
        /// Sort key for the rules. Nothing here says which of two rules wins.
        /// </summary>
        public int Orden { get; init; }
        public QueMiraLaRegla Que { get; init; }
        public string CodEje { get; init; } = "";

        public string Nombre { get; init; } = "";

        /// <summary>
        /// Text the rule compares against; which field it looks at is given by Que.
        /// </summary>
        public string Valor { get; init; } = "";
        public string CodCentro { get; init; } = "";
        /// <summary>
        /// Greater than 0 sends the rule to a template; 0 or less means none, as VaAUnaPlantilla
        /// shows.
        /// </summary>
        public int IdPlantilla { get; init; }

        public bool Activo { get; init; } = true;

        /// <summary>Los destinos que no caben en CodCentro/IdPlantilla. Vacia si no hay ninguno.</summary>
        public System.Collections.Generic.List<DestinoDeLaRegla> OtrosDestinos { get; init; } = new();

        /// <summary>
        /// Reads only IdPlantilla; a rule can also have CodCentro set.
        /// </summary>
        public bool VaAUnaPlantilla => IdPlantilla > 0;
    }

    /// <summary>Un sitio al que manda una regla: un centro de un eje o una plantilla.</summary>
    public sealed class DestinoDeLaRegla
    {
        public string CodEje { get; init; } = "";
        public string CodCentro { get; init; } = "";
        /// <summary>
        /// A target counts only if it has a non-blank centre or a template id greater than 0.
        /// CodEje alone does not count.
        /// </summary>
        public int IdPlantilla { get; init; }

        /// <summary>Si dice algo: un centro o una plantilla.</summary>
        public bool DiceAlgo => (CodCentro ?? "").Trim().Length > 0 || IdPlantilla > 0;
    }

    /// <summary>Lo que se sabe de una linea para decidir que regla le toca.</summary>
    public sealed class LoQueSeSabeParaLasReglas
    {
        public string Cuenta { get; init; } = "";
        public string CodTercero { get; init; } = "";
        public string CodArticulo { get; init; } = "";

        public string Seccion { get; init; } = "";

        public string Descripcion { get; init; } = "";
    }
}
