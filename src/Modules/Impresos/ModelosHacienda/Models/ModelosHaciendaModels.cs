using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Modules.Impresos.ModelosHacienda.Models;

// ═══════════════════════════════════════════════════════════════════════
//  GENERADOR DE MODELOS DE HACIENDA — MODELOS DE DOMINIO
//  Estructuras de datos que viajan entre el escaner, el calculador
//  fiscal y los generadores de ficheros AEAT. No contienen logica de
//  calculo: solo datos fiscales agregados (fase comun + 303/390…).
// ═══════════════════════════════════════════════════════════════════════

/// <summary>
/// Un tipo de IVA (con o sin recargo de equivalencia) que no encaja en
/// ninguna casilla del 303, con su base, su cuota y las facturas en las
/// que aparece.
/// </summary>
public sealed class TipoSinCasilla
{
    public decimal Tipo { get; set; }
    public bool EsRecargo { get; set; }
    public decimal Base { get; set; }
    public decimal Cuota { get; set; }
    public int NumeroDeFacturas { get; set; }
    public List<string> Facturas { get; } = new();
}

/// <summary>
/// Una factura de compra de un Bien de Inversion, identificada por
/// proveedor y numero de factura, con su importe y numero de activos.
/// </summary>
public sealed class BienDeInversion
{
    public string CodProveedor { get; set; } = string.Empty;
    public string NumFactura { get; set; } = string.Empty;
    public decimal ImporteCompra { get; set; }
    public int NumeroDeActivos { get; set; }
    // Fecha de compra del Bien de Inversion.
    public DateTime? FechaCompra { get; set; }

    /// <summary>
    /// The key trims and upper-cases both parts, so " a1 " and "A1" give the same key; null counts
    /// as empty. Example: ("p01 ", "f-7") gives "P01|F-7".
    /// </summary>
    public static string Clave(string codProveedor, string numFactura) =>
        (codProveedor ?? "").Trim().ToUpperInvariant() + "|" +
        (numFactura ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Builds the key from the current values, so it changes if CodProveedor or NumFactura is
    /// edited after the object is stored under its key.
    /// </summary>
    public string Clave() => Clave(CodProveedor, NumFactura);
}

/// <summary>Resultado del calculo fiscal del Modelo 303.</summary>
public sealed class ResultadoCalculoModelo303
{
    public string Ejercicio { get; set; } = string.Empty;
    public string Periodo { get; set; } = string.Empty;

    public int FacturasEmitidas { get; set; }
    public int FacturasRecibidas { get; set; }
    public int FacturasRectificativas { get; set; }

    public decimal CuotaDevengada { get; set; }
    public decimal TotalADeducir { get; set; }
    public decimal Resultado { get; set; }

    // Casillas del 303 agrupadas en devengado, deducible y totales.
    public List<Casilla303> Devengado { get; } = new();
    public List<Casilla303> Deducible { get; } = new();
    public List<Casilla303> Totales   { get; } = new();

    // Tipos que cayeron fuera de la tabla de casillas.
    public List<TipoSinCasilla> SinCasilla { get; } = new();

    // Advertencias no bloqueantes del calculo.
    public List<Incidencia> Incidencias { get; } = new();

    /// <summary>
    /// Order is Devengado, then Deducible, then Totales; the lookup by number returns the first
    /// match in that order.
    /// </summary>
    public IEnumerable<Casilla303> TodasLasCasillas =>
        Devengado.Concat(Deducible).Concat(Totales);

    /// <summary>
    /// Compares the number exactly, with no trimming or case folding; returns null when no casilla
    /// has that number.
    /// </summary>
    public Casilla303? Casilla(string numero) =>
        TodasLasCasillas.FirstOrDefault(c => c.Numero == numero);

    /// <summary>
    /// A missing casilla counts as 0, so a lookup cannot tell an absent casilla from one whose
    /// amount is zero.
    /// </summary>
    public decimal Importe(string numero) => Casilla(numero)?.Importe ?? 0m;

    public bool HayTiposSinCasilla => SinCasilla.Count > 0;
}

/// <summary>
/// Una linea del recapitulativo anual del Modelo 390: una casilla del 303
/// con su importe en cada uno de los cuatro trimestres y el importe anual.
/// </summary>
public sealed class LineaAnual390
{
    public string Numero303 { get; set; } = string.Empty;
    public string Concepto { get; set; } = string.Empty;
    public bool EsTipo { get; set; }
    public bool EsTotal { get; set; }
    /// <summary>
    /// Fixed at four slots, index 0 to 3 for quarters 1 to 4; the array itself cannot be replaced,
    /// only its items.
    /// </summary>
    public decimal[] Trimestres { get; } = new decimal[4];
    public decimal Anual { get; set; }

    /// <summary>Suma de los cuatro trimestres.</summary>
    public decimal SumaTrimestres =>
        Trimestres[0] + Trimestres[1] + Trimestres[2] + Trimestres[3];

    /// <summary>Una linea de "tipo" siempre cuadra; el resto cuadra si la
    /// suma de los cuatro trimestres es exactamente la anual.</summary>
    public bool Cuadra => EsTipo || SumaTrimestres == Anual;
}

/// <summary>Resultado del calculo del Modelo 390 (recapitulativo anual):
/// los cuatro calculos trimestrales del 303, el calculo anual y las
/// lineas anuales con su desglose por trimestre.</summary>
public sealed class ResultadoCalculoModelo390
{
    public string Ejercicio { get; set; } = string.Empty;
    /// <summary>Los cuatro calculos trimestrales.</summary>
    public ResultadoCalculoModelo303[] Trimestres { get; set; } = Array.Empty<ResultadoCalculoModelo303>();

    public List<LineaAnual390> Lineas { get; } = new();
    /// <summary>
    /// With no annual calculation (Anual null), the three annual totals read as 0 rather than
    /// failing.
    /// </summary>
    public decimal CuotaDevengadaAnual => Anual?.CuotaDevengada ?? 0m;
    public decimal TotalADeducirAnual => Anual?.TotalADeducir ?? 0m;
    public decimal ResultadoAnual => Anual?.Resultado ?? 0m;
    public ResultadoCalculoModelo303? Anual { get; set; }
    public List<Incidencia> Incidencias { get; } = new();

    /// <summary>Lineas cuya anual no coincide con la suma de los
    /// cuatro trimestres.</summary>
    public IEnumerable<LineaAnual390> LineasQueNoCuadran =>
        Lineas.Where(l => !l.Cuadra);

    /// <summary>
    /// True when there are no lines at all, since an empty list has no mismatches.
    /// </summary>
    public bool Cuadra => !LineasQueNoCuadran.Any();
}

/// <summary>Opciones configurables de la fase comun del generador.</summary>
public sealed class ModelosHaciendaConfiguracion
{
    public bool EmpresaSinActividad { get; set; }
    public string PersonaContacto { get; set; } = string.Empty;
    public string TelefonoContacto { get; set; } = string.Empty;
    public string NifRepresentante { get; set; } = string.Empty;
    public string SeccionDesde { get; set; } = string.Empty;
    public string SeccionHasta { get; set; } = string.Empty;
    public string CodigoClienteTiques { get; set; } = string.Empty;    // 347
    public string CodigoProveedorTiques { get; set; } = string.Empty;  // 347
    public string RutaExportacion { get; set; } = string.Empty;
}
