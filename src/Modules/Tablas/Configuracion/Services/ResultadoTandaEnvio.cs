namespace SolvaDor.Modules.Tablas.Configuracion.Services
{
    /// <summary>Lo que ha pasado en una tanda de envío a la AEAT (uno o varios lotes).</summary>
    public sealed class ResultadoTandaEnvio
    {
        public int Enviados { get; set; }
        public int Aceptados { get; set; }
        public int AceptadosConErrores { get; set; }
        public int Rechazados { get; set; }
        /// <summary>Enviados de los que la AEAT no dijo nada: siguen pendientes.</summary>
        public int SinRespuesta { get; set; }
        /// <summary>No llegaron (corte de red, HTTP…): siguen pendientes con el motivo apuntado.</summary>
        public int NoHanLlegado { get; set; }
        /// <summary>La tanda se cortó: lo que queda sale en el envío siguiente.</summary>
        public bool HuboCorte { get; set; }
        /// <summary>Hasta cuándo pidió esperar la AEAT, si lo pidió y queda algo por salir.</summary>
        public DateTime? EsperarHasta { get; set; }
        /// <summary>Explicación general (por qué no ha salido nada, o por qué se cortó).</summary>
        public string Mensaje { get; set; } = "";
        /// <summary>Una línea por cada registro que no quedó aceptado sin más.</summary>
        public List<string> Detalle { get; } = new();

        public string Resumen()
        {
            var partes = new List<string>();
            if (Enviados > 0)
            {
                partes.Add($"Enviados {Enviados} registro(s): {Aceptados} aceptado(s)"
                    + (AceptadosConErrores > 0 ? $", {AceptadosConErrores} aceptado(s) con errores" : "")
                    + (Rechazados > 0 ? $", {Rechazados} RECHAZADO(S)" : "") + ".");
            }
            else if (Rechazados > 0)
            {
                partes.Add($"{Rechazados} registro(s) RECHAZADO(S).");
            }
            if (SinRespuesta > 0) partes.Add($"{SinRespuesta} sin respuesta de la AEAT: se vuelven a enviar.");
            if (NoHanLlegado > 0) partes.Add($"{NoHanLlegado} no han llegado: siguen pendientes.");
            if (Mensaje.Length > 0) partes.Add(Mensaje);
            if (EsperarHasta is { } hasta) partes.Add($"Lo que queda sale a las {hasta:HH:mm:ss}.");
            return partes.Count == 0 ? "No había nada que enviar." : string.Join(" ", partes);
        }
    }
}
