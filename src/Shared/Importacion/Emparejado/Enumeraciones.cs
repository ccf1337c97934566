namespace SolvaDor.Shared.Importacion.Emparejado;

/// <summary>Lo seguro que está el emparejado de una columna con un campo.</summary>
public enum Confianza
{
    Ninguna,
    Probable,
    Segura,
}

/// <summary>Cómo se llena un campo a partir de las columnas del fichero.</summary>
public enum ModoAsignacion
{
    SinAsignar,
    /// <summary>Una columna tal cual.</summary>
    Columna,
    /// <summary>Una columna directa a un campo: lo mismo que <see cref="Columna"/>.</summary>
    DirectoCampo = Columna,
    /// <summary>En las plantillas guardadas: las columnas por su título.</summary>
    ColumnaExcel,
    /// <summary>Varias columnas juntas, con un separador.</summary>
    Juntar,
    /// <summary>En las plantillas guardadas: varias columnas juntas.</summary>
    Concatenar,
    ValorFijo,
    ExtraerCodigoPostal,
    ExtraerPoblacion,
    ExtraerDireccion,
}
