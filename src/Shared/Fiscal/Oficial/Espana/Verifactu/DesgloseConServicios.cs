namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// El reparto de la base de servicios entre las líneas exentas, de modo que el
/// <c>Fiscal.BaseServicios</c> de la fila lleva su propia línea no sujeta.
/// </summary>
public static class DesgloseConServicios
{
    /// <summary>
    /// Descuenta <paramref name="baseServicios"/> de las líneas exentas y añade la
    /// línea no sujeta (N2) de los servicios, hasta el total de la base exenta.
    /// </summary>
    public static List<LineaDesgloseVerifactu> Aplicar(List<LineaDesgloseVerifactu> lineas,
        decimal baseServicios, string? claveOperacion = null)
    {
        // A null list is replaced by an empty list, so callers always get a non-null result.
        if (lineas == null || lineas.Count == 0) return lineas ?? new List<LineaDesgloseVerifactu>();
        if (baseServicios <= 0m) return lineas;

        // Only exempt lines can absorb the services base; S1, S2 and N lines are never reduced.
        var baseExenta = lineas.Where(EsExenta).Sum(l => l.Base);
        if (baseExenta <= 0m) return lineas;                 // sin base exenta no se reparte nada

        // The amount is capped at the exempt total. E.g. services 150 against exempt lines 100 and
        // 80: 100 is taken from the first line (it is dropped), 50 from the second (80 becomes
        // 30), and N2 is 150.
        var reservado = Math.Min(baseServicios, baseExenta);
        var resultado = new List<LineaDesgloseVerifactu>();
        foreach (var linea in lineas)
        {
            if (!EsExenta(linea) || reservado <= 0m) { resultado.Add(linea); continue; }
            var aQuitar = Math.Min(linea.Base, reservado);
            reservado -= aQuitar;
            var restante = linea.Base - aQuitar;
            // A line fully absorbed is dropped, even if it carried a nonzero amount or surcharge
            // amount.
            if (restante <= 0m) continue;                    // la línea era solo el servicio
            // The copy keeps the original amounts; only the base is reduced.
            resultado.Add(new LineaDesgloseVerifactu
            {
                Calificacion  = linea.Calificacion,
                CausaExencion = linea.CausaExencion,
                ClaveRegimen  = linea.ClaveRegimen,
                Base          = restante,
                TipoIva       = linea.TipoIva,
                Cuota         = linea.Cuota,
                TipoRecargo   = linea.TipoRecargo,
                CuotaRecargo  = linea.CuotaRecargo,
            });
        }

        // Equals the amount subtracted in the loop, so the total base of the breakdown is
        // unchanged.
        var repartido = Math.Min(baseServicios, baseExenta);
        // The N2 line always goes last, after all taxed and exempt lines.
        resultado.Add(new LineaDesgloseVerifactu
        {
            Calificacion  = CalificacionIva.N2,              // no sujeta al IVA
            CausaExencion = "",                              // sin exención
            ClaveRegimen  = ClaveOperacionVerifactu.ParaLaLinea(claveOperacion, "N2", "", 0m),
            Base          = repartido,
            TipoIva       = 0m,
            Cuota         = 0m,
            TipoRecargo   = 0m,
            CuotaRecargo  = 0m,
        });
        return resultado;
    }

    private static bool EsExenta(LineaDesgloseVerifactu l) => l.Calificacion == CalificacionIva.Exenta;
}
