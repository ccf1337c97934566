using SolvaDor.Shared.Importacion.Destinos;

namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>
/// Lo que la importación necesita saber de la empresa de destino: columnas de sus tablas, fichas
/// y recibos que ya existen, tablas maestras, países, códigos postales, almacenes, secciones y
/// asientos. El programa lo implementa sobre su base de datos (AccessContextoImportacion).
/// </summary>
public interface IContextoImportacion
{
    /// <summary>Las columnas de una tabla; null si la tabla no existe.</summary>
    IReadOnlySet<string>? ColumnasDe(string tabla);
    IReadOnlyList<TerceroExistente> Existentes(DefinicionDestino destino);
    IReadOnlyDictionary<string, IReadOnlyList<string>> CiudadesPorCodigoPostal { get; }
    string CodigoPaisEspana { get; }
    string? BuscarPais(string texto);
    int LongitudCodigos { get; }
    string PrefijoCodigo(TipoTercero tipo);
    string CodigoPrimeraDireccion { get; }
    string CodigoPrimeraCuentaBancaria { get; }
    TablaMaestra? Maestra(string columnaFicha);
    TablaCodigosPropios? TablaCodigoPropio(string columna);
    IReadOnlyList<string> Almacenes { get; }
    string AlmacenPorDefecto { get; }
    IReadOnlyList<string> Secciones { get; }
    string SeccionPorDefecto { get; }
    long SiguienteAsiento(string seccion);
    IReadOnlyDictionary<string, long> AsientosExistentes(string seccion);
    int ContarApuntes(string seccion, DateTime fecha, long asiento);
    IReadOnlyList<ReciboExistente> RecibosExistentes(TipoTercero tipo);
    IReadOnlyDictionary<string, object?> ValoresPorDefectoFicha(TipoTercero tipo);
}
