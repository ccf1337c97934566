/*
 * Journal line of an entry, holding account, currency and rate, debit and credit amounts and
 * cost-center data; it defaults to today, section "0", EUR at rate 1.
 */
using System;
using System.Collections.Generic;

namespace SolvaDor.Modules.Contabilidad.Models;

public sealed class ApunteLinea
{
    public DateTime FechaAsiento { get; set; } = DateTime.Today;
    public string Seccion { get; set; } = "0";
    public int MesesAnalitica { get; set; } = 1;
    public string CodCuenta { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Divisa { get; set; } = "EUR";
    public decimal Cambio { get; set; } = 1m;
    public int Asiento { get; set; }
    public int Apunte { get; set; }
    public string CentroCoste { get; set; } = "";
    public DateTime? FechaAnalitica { get; set; }
    public decimal CantidadD { get; set; }
    public decimal CantidadH { get; set; }
    public Dictionary<string, string> CentrosDeOtrosEjes { get; set; } = null!;
    public ApunteLinea Clone()
    {
        var clone = (ApunteLinea)MemberwiseClone();
        // MemberwiseClone alone would share the dictionary, so a new one is built, and the copy
        // stays null when the source is null. The copy matches keys ignoring case, so source keys
        // differing only by case would collide.
        if (CentrosDeOtrosEjes != null)
            clone.CentrosDeOtrosEjes = new Dictionary<string, string>(CentrosDeOtrosEjes, StringComparer.OrdinalIgnoreCase);
        return clone;
    }
}
