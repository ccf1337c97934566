namespace SolvaDor.Shared.Services;

// Datos para abrir el buscador GENERICO desde un campo
// enlazado. Si el campo se tiene que FILTRAR por otro campo del mismo registro
// (p.ej. el Cod.Postal de un Alumno debe pertenecer a su mismo CodPais), los
// campos de filtro van informados y la ventana solo muestra filas que casen.
public readonly struct AperturaBuscador
{
    /// <summary>
    /// Values are stored as given; Filtra and SePuedeAbrir dereference CampoFiltro and Tabla, so
    /// they must not be null. Resolver always passes non-null strings.
    /// </summary>
    public AperturaBuscador(string tabla, string campoClave, string campoTexto,
                            string campoFiltro, string valorFiltro)
    {
        Tabla = tabla;
        CampoClave = campoClave;
        CampoTexto = campoTexto;
        CampoFiltro = campoFiltro;
        ValorFiltro = valorFiltro;
    }

    public string Tabla { get; }          // tabla a buscar ("" si el campo no se enlaza)
    public string CampoClave { get; }     // campo de clave del buscador
    public string CampoTexto { get; }     // campo de texto del buscador
    /// <summary>
    /// Derived from CampoFiltro alone; ValorFiltro is not checked.
    /// </summary>
    public bool Filtra => CampoFiltro.Length > 0;   // hay que filtrar por otro campo del registro
    public string CampoFiltro { get; }    // campo por el que se filtra ("" si no aplica)
    public string ValorFiltro { get; }    // valor del campo de filtro (p.ej. el CodPais del registro)

    // ¿Se puede abrir el buscador para este campo?
    public bool SePuedeAbrir => Tabla.Length > 0;
}
