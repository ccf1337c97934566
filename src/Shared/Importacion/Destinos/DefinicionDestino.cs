namespace SolvaDor.Shared.Importacion.Destinos;

public sealed record CampoDestino
{
    public required string Clave { get; init; }

    /// <summary>
    /// Etiqueta corta, sin el nombre de la tabla. Dentro de cada aviso ya se sabe
    /// a dónde va el campo; la tabla solo se nombra (ToString, EtiquetaConTabla)
    /// donde ese contexto falta, como en la elección de destino.
    /// </summary>
    public required string Etiqueta { get; init; }
    public required TablaCampo Tabla { get; init; }
    /// <summary>
    /// Empty when the field is not stored in a column of its own.
    /// </summary>
    public string Columna { get; init; } = string.Empty;
    /// <summary>
    /// Maximum length of the column; null means no limit is applied.
    /// </summary>
    public int? Longitud { get; init; }
    public TipoCampo Tipo { get; init; }

    /// <summary>
    /// Si el valor de este campo se copia tal cual a otra tabla al guardar
    /// (p.ej. el CIF al DniCif de Direcciones: la fiscal tiene dos columnas que
    /// siempre llevan el mismo valor). null = no hay copia.
    /// </summary>
    public (TablaCampo Tabla, string Columna, int? Longitud)? CopiaEn { get; init; }

    /// <summary>
    /// Alternative column headers by which this field is recognised in the import file.
    /// </summary>
    public IReadOnlyList<string> Sinonimos { get; init; } = Array.Empty<string>();

    /// <summary>
    /// El nombre de la tabla de este campo para la ficha del destino, o
    /// "No se guarda" si el campo no va a ninguna tabla.
    /// </summary>
    public string NombreTabla(DefinicionDestino destino) => Tabla switch
    {
        TablaCampo.Ficha => destino.TablaFicha,
        TablaCampo.Direccion => "Direcciones",
        TablaCampo.CuentaBancaria => "CuentasBanc",
        TablaCampo.Stock => "Stocks",
        _ => "No se guarda"
    };

    /// Tabla y campo juntos, cuando el destino no está claro por el contexto. Ej: "Comercial › Zona".
    public string EtiquetaConTabla(DefinicionDestino destino) => NombreTabla(destino) + " › " + Etiqueta;

    public override string ToString() => Etiqueta;
}

public sealed class DefinicionDestino
{
    public DefinicionDestino(string nombre, string tablaFicha, string columnaCodigo,
        IReadOnlyList<CampoDestino> campos, bool codigoObligatorio = false, bool duplicadosPorNombre = true,
        ModoDestino modo = ModoDestino.Fichas)
    {
        Modo = modo;
        Nombre = nombre;
        TablaFicha = tablaFicha;
        ColumnaCodigo = columnaCodigo;
        Campos = campos;
        CodigoObligatorio = codigoObligatorio;
        DuplicadosPorNombre = duplicadosPorNombre;
    }

    /// <summary>
    /// Journal entries and opening balances are imported by groups (one entry per group).
    /// </summary>
    public bool PorGrupos => Modo is ModoDestino.Asientos or ModoDestino.Apertura;

    public ModoDestino Modo { get; }

    /// <summary>
    /// Every mode except Fichas works without cards.
    /// </summary>
    public bool SinFichas => Modo != ModoDestino.Fichas;

    /// <summary>
    /// Fichas without a required code get their codes numbered automatically.
    /// </summary>
    public bool Numerado => Modo == ModoDestino.Fichas && !CodigoObligatorio;

    public bool CodigoObligatorio { get; }
    public bool DuplicadosPorNombre { get; }

    /// <summary>
    /// Falls back to "Nombre" when no field has the key "Nombre".
    /// </summary>
    public string ColumnaNombre => Campo("Nombre")?.Columna ?? "Nombre";

    public string Nombre { get; }
    public string TablaFicha { get; }
    public string ColumnaCodigo { get; }
    public IReadOnlyList<CampoDestino> Campos { get; }

    /// <summary>
    /// The key comparison is case-sensitive; the first match wins when keys repeat, and null is
    /// returned when none matches.
    /// </summary>
    public CampoDestino? Campo(string clave) => Campos.FirstOrDefault(c => c.Clave == clave);

    /// <summary>
    /// Synonyms from all fields together; the same synonym may appear more than once.
    /// </summary>
    public IEnumerable<string> TodosLosSinonimos => Campos.SelectMany(c => c.Sinonimos);
}
