using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Documentos
{
    public sealed record IdsFirma(
        string Firma, string SignedProperties, string KeyInfo, string ReferenciaDocumento);

    // Lo que una comprobación de la firma electrónica puede responder.
    public sealed record ComprobacionFirmaFacturae(bool Valida, IReadOnlyList<string> Problemas, DatosFirmaFacturae Datos);

    public static class ReglasComisionYMargen
    {
        // El porcentaje con que se cobrara esta linea: el del articulo o la tarifa si trae, y si no el del
        // representante.
        public static decimal PorcentajeDeLaLinea(decimal delArticuloOTarifa, decimal delRepresentante) =>
            delArticuloOTarifa != 0m ? delArticuloOTarifa : delRepresentante;

        // Lo que se lleva el comercial por una linea, y si es por la base o por el total.
        public static decimal ImporteDeLaLinea(decimal baseImponible, decimal cuotaIva, decimal porcentaje, bool sobreTotal) =>
            ((sobreTotal ? baseImponible + cuotaIva : baseImponible) * porcentaje) / 100m;

        public static decimal? MargenSobreLaVenta(decimal baseImponible, decimal coste, decimal comision, bool descontarComision)
        {
            // Se descuenta la comision de la linea del importe, porque sin descontarla toda venta hecha por
            // un comercial saldria «con margen».
            var referencia = descontarComision ? baseImponible - comision : baseImponible;
            // Returns null instead of dividing by zero when the reference is zero, including when
            // the commission equals the base.
            if (referencia == 0m) return null;
            // Margin as a percentage of the reference, rounded to two places with halves away from
            // zero: base 200, commission 20, cost 120 gives (180-120)/180*100 = 33.33. A cost
            // above the reference gives a negative margin.
            return decimal.Round((referencia - coste) / referencia * 100m, 2, System.MidpointRounding.AwayFromZero);
        }
    }
    public static class ReglasDir3
    {
        public const string RolOficinaContable = "01";
        public const string RolOrganoGestor    = "02";
        public const string RolUnidadTramitadora = "03";

        // El largo máximo de un código DIR3.
        public const int LongitudMaxima = 10;

        // Los tres papeles, en orden: primero la oficina contable (01), después el órgano gestor (02),
        // después la unidad tramitadora (03).
        public static readonly IReadOnlyList<(string Nombre, string Rol)> Papeles = new[]
        {
            ("OficinaContable",   RolOficinaContable),
            ("OrganoGestor",      RolOrganoGestor),
            ("UnidadTramitadora", RolUnidadTramitadora),
        };

        // Quita los espacios del código y lo pasa a mayúsculas.
        public static string Normalizar(string codigo) => new string((codigo ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

        public static AnalisisDir3 Analizar(CodigosDir3 codigos)
        {
            // A null argument is treated as no codes at all, so the result is empty with nothing
            // missing.
            codigos ??= CodigosDir3.Ninguno;
            var valores = new[] { Normalizar(codigos.OficinaContable), Normalizar(codigos.OrganoGestor), Normalizar(codigos.UnidadTramitadora) };

            var centros = new List<CentroDir3>();
            var faltan = new List<string>();
            var demasiado = new List<string>();

            for (var i = 0; i < Papeles.Count; i++)
            {
                // An empty code, also one of only spaces after normalizing, is listed as missing
                // and gets no centre; the loop relies on the values array being in the same order
                // as Papeles.
                if (valores[i].Length == 0) { faltan.Add(Papeles[i].Nombre); continue; }
                // A code over ten characters is reported but still added as a centre, so Completos
                // can be true while DemasiadoLargos is not empty.
                if (valores[i].Length > LongitudMaxima) demasiado.Add(valores[i]);
                centros.Add(new CentroDir3(valores[i], Papeles[i].Rol, Papeles[i].Nombre));
            }

            // Si ningún papel de DIR3 está informado no se exige ninguno: el campo es opcional.
            if (centros.Count == 0) faltan.Clear();

            return new AnalisisDir3(centros, faltan, demasiado);
        }
    }
    public sealed record CodigosDir3(string OficinaContable, string OrganoGestor, string UnidadTramitadora)
    {
        public static readonly CodigosDir3 Ninguno = new("", "", "");
    }
    public sealed record CentroDir3(string Codigo, string Rol, string Papel);
    public sealed record AnalisisDir3(IReadOnlyList<CentroDir3> Centros, IReadOnlyList<string> Faltan, IReadOnlyList<string> DemasiadoLargos)
    {
        public bool HayAlguno => Centros.Count > 0;
        /// <summary>
        /// Only true when all three roles have a non-empty code.
        /// </summary>
        public bool Completos => Centros.Count == 3;
    }
    public sealed class ElNumeroQueSeQuiere
    {
        public bool EsElAutomatico { get; init; }
        public int  Numero         { get; init; }
        /// <summary>
        /// An automatic number with Numero 0 is not valid either; a number must be positive as well
        /// as having no reason against it.
        /// </summary>
        public bool Vale => PorQueNo.Length == 0 && Numero > 0;
        public string PorQueNo { get; init; } = "";
    }
    public sealed class LaFechaQueSeQuiere
    {
        public bool EstaEnBlanco { get; init; }

        public System.DateTime? Fecha { get; init; }

        public bool Vale => PorQueNo.Length == 0;
        public string PorQueNo { get; init; } = "";
    }
    public sealed class LoQueHayQueSaberAlDuplicar
    {
        public bool                CambiaElTercero      { get; init; }
        public List<string>        ArticulosQueYaNoValen { get; init; } = new();
        public int                 ArticulosSinMirar     { get; init; }
        public int                 EjercicioDelOriginal  { get; init; }
        public int                 EjercicioDeLaFechaNueva { get; init; }

        /// <summary>
        /// A year of 0 or less means it is unknown, and then no change of year is reported.
        /// </summary>
        public bool CambiaDeEjercicio =>
            EjercicioDelOriginal > 0
            && EjercicioDeLaFechaNueva > 0
            && EjercicioDelOriginal != EjercicioDeLaFechaNueva;

        public bool HayAlgoQueDecir =>
            CambiaElTercero || ArticulosQueYaNoValen.Count > 0 || ArticulosSinMirar > 0 || CambiaDeEjercicio;
    }
}
