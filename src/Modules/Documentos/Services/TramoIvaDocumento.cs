namespace SolvaDor.Modules.Documentos.Services
{
    /// <summary>
    /// Un tramo del desglose de IVA del documento: IVA, RE, Neto, NoNeto, DtoCo, DtoPP, y los
    /// totales calculados (Base, PtasIVA, PtasRE).
    /// </summary>
    public sealed class TramoIvaDocumento
    {
        public decimal Iva     { get; set; }
        public decimal Re      { get; set; }
        public decimal Neto    { get; set; }
        public decimal NoNeto  { get; set; }
        public decimal DtoCo   { get; set; }
        public decimal DtoPP   { get; set; }

        // Totales calculados por CalcularBases()
        public decimal Base   { get; set; }
        public decimal PtasIva { get; set; }
        public decimal PtasRE  { get; set; }
    }
}
