namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu
{
    /// <summary>
    /// Recorre los registros de la cadena en orden y cuenta cuántos quedaron registrados en la
    /// AEAT por delante del primero que se quedó atascado (pendiente, con error de envío o
    /// rechazado). Los apartados no cuentan.
    /// </summary>
    public sealed class DetectorHuecoCadena
    {
        private bool _hayAtascado;

        /// <summary>El número de la primera factura atascada.</summary>
        public string Desde { get; private set; } = "";

        public bool DesdeEsAnulacion { get; private set; }

        /// <summary>Registros ya aceptados por la AEAT que van detrás del atascado.</summary>
        public int Adelantadas { get; private set; }

        public bool Hay => Adelantadas > 0;

        public string Nombre()
        {
            // With an empty number the text falls back to a generic description.
            if (Desde.Length != 0)
                return DesdeEsAnulacion ? "la ANULACIÓN de la " + Desde : "la " + Desde;
            return DesdeEsAnulacion ? "una anulación" : "la primera factura atascada";
        }

        public void Ver(string numSerieFactura, string estado)
        {
            Ver(numSerieFactura, "", estado);
        }

        /// <summary>
        /// Records must be fed in chain order: only the first stuck record is kept as Desde, and
        /// only registered records seen after it are counted.
        /// </summary>
        public void Ver(string numSerieFactura, string tipoRegistro, string estado)
        {
            string e = (estado ?? "").Trim();
            // Set-aside records are skipped entirely: they neither open the gap nor count as ahead
            // of it.
            if (ResultadoEnvioVerifactu.EstaApartado(e))
                return;

            if (ResultadoEnvioVerifactu.SePuedeEnviar(e)
                || string.Equals(e, ResultadoEnvioVerifactu.EstadoRechazado, StringComparison.OrdinalIgnoreCase))
            {
                // Later stuck records do not move Desde; they only keep the gap open.
                if (!_hayAtascado)
                {
                    _hayAtascado = true;
                    Desde = (numSerieFactura ?? "").Trim();
                    DesdeEsAnulacion = ResultadoEnvioVerifactu.EsAnulacion(tipoRegistro);
                }
                return;
            }

            // A state that is neither stuck nor registered, for example unknown text, is ignored.
            if (_hayAtascado && ResultadoEnvioVerifactu.EstaRegistrado(e))
                Adelantadas++;
        }
    }
}
