namespace SolvaDor.Modules.Tablas.Configuracion.Services
{
    /// <summary>De dónde sale el código ISO propuesto para un país.</summary>
    public enum OrigenCodigoPais
    {
        /// <summary>No se ha podido saber: el país se queda como está.</summary>
        SinResolver,
        /// <summary>El CodHacienda de la ficha del país.</summary>
        Ficha,
        /// <summary>Deducido del nombre del país.</summary>
        DeducidoDelNombre,
    }
}
