using System;
using System.Collections.Generic;
using SolvaDor.Shared.Contabilidad;

namespace SolvaDor.Modules.Contabilidad.Models;

/// <summary>
/// Account statement line; CentroTexto and CentroQue describe the same field, raw and interpreted.
/// </summary>
public sealed class ExtractoLinea
{
    public DateTime FechaAsiento { get; set; }
    public string Seccion { get; set; } = "0";
    public int Asiento { get; set; }
    public int Apunte { get; set; }
    public string Descripcion { get; set; } = "";
    public string Divisa { get; set; } = "EUR";
    public decimal Cambio { get; set; } = 1m;
    public decimal CantidadD { get; set; }
    public decimal CantidadH { get; set; }
    /// <summary>Texto crudo del centro en la BD (puede traer varios centros separados por ","). Sirve para
    /// mostrar líneas que aún no se han saneado o conservar el texto original de un traspaso.</summary>
    public string CentroTexto { get; set; } = "";
    /// <summary>Lo que el campo del centro YA DICE por sí mismo: centro único, participación en otros centros
    /// o centros sin reparto. Igual que en VB, el texto del campo es la fuente de verdad (véase
    /// <see cref="QueDiceElCentroDelApunte.LeerDelApunte"/>).</summary>
    public QueDiceElCentroDelApunte CentroQue { get; set; }
    /// <summary>Solo se rellena para un "espejo" que lista una línea de VARIOS centros no saneada, en la consulta
    /// unificada (todas las secciones): cada imputación es (sección, importe) de una parte de la línea en
    /// VariosCentros. <see cref="CantidadD"/>/<see cref="CantidadH"/> quedan a cero (es copia de consulta, igual
    /// que en VB), así el saldo de la empresa no se altera; y <see cref="Seccion"/> se queda con la sección propia
    /// del apunte — eje que solo mide la sección en la que realmente se registró. En líneas normales no se usa.</summary>
    public List<(string Seccion, decimal Importe)> Imputaciones { get; set; } = new();
    /// <summary>Saldo acumulado al recorrer el extracto cronológicamente (lo rellena el comando).</summary>
    public decimal Saldo { get; set; }
}
