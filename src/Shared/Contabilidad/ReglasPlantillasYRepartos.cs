using System.Collections.Generic;
using System.Text.Json;

namespace SolvaDor.Shared.Contabilidad;

public sealed class QueSeQuiereCopiar
{
    /// <summary>
    /// Every part is copied unless it is switched off.
    /// </summary>
    public bool Centros { get; init; } = true;
    public bool Plantillas { get; init; } = true;
    public bool Reglas { get; init; } = true;
    public bool Repartos { get; init; } = true;
    public bool Tramos { get; init; } = true;
}

// Todo lo que hay en una empresa SIN LOS COSTES.
public sealed class ConfiguracionDeAnalitica
{
    public List<EjeAnalitico> Ejes { get; init; } = new();
    public List<GrupoDeCentros> Grupos { get; init; } = new();
    public List<CentroDeCoste> Centros { get; init; } = new();
    public List<PlantillaDeReparto> Plantillas { get; init; } = new();
    /// <summary>
    /// Versions are keyed by template id, and lines by the template id and version pair, so ids
    /// must be remapped together when copied into another company.
    /// </summary>
    public Dictionary<int, List<VersionDePlantilla>> Versiones { get; init; } = new();
    public Dictionary<(int plantilla, int version), List<LineaDePlantilla>> Lineas { get; init; } = new();
    public List<ReglaDeImputacion> Reglas { get; init; } = new();
    public List<RepartoPeriodico> Repartos { get; init; } = new();
    public List<RangoDeCuentasAnaliticas> Tramos { get; init; } = new();
}

// Lo que se va a copiar, lo que se le pega en el destino y por qué no.
public sealed class LoQueSeCopia
{
    public QueSeCopia Que { get; init; }
    public string Codigo { get; init; } = "";
    public string Descripcion { get; init; } = "";
    /// <summary>
    /// Pasa and PorQueNo can be set after creation, so the result of checking the copy against the
    /// target is filled in later.
    /// </summary>
    public QuePasaAlCopiar Pasa { get; set; }
    public string PorQueNo { get; set; } = "";
    public object Origen { get; init; }
}
