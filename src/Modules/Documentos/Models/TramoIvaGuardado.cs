namespace SolvaDor.Modules.Documentos.Models;

/// <param name="Iva">Porcentaje de IVA del tramo.</param>
/// <param name="Re">Porcentaje de recargo de equivalencia del tramo.</param>
/// <param name="Base">Base imponible del tramo.</param>
/// <param name="CuotaIva">Cuota de IVA del tramo.</param>
/// <param name="CuotaRe">Cuota de recargo de equivalencia del tramo.</param>
public sealed record TramoIvaGuardado(decimal Iva, decimal Re, decimal Base, decimal CuotaIva, decimal CuotaRe);
