namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>
/// Lo que el importador hace en la base de datos, fila a fila, dentro de la transacción que abre
/// <see cref="IEscritorImportacion.EnTransaccion"/>. Las claves y los valores van por nombre de columna.
/// </summary>
public interface IOperacionesImportacion
{
    void Insertar(string tabla, IReadOnlyDictionary<string, object?> valores);
    void Actualizar(string tabla, IReadOnlyDictionary<string, object?> claves, IReadOnlyDictionary<string, object?> valores);
    void Borrar(string tabla, IReadOnlyDictionary<string, object?> claves);
    IReadOnlyDictionary<string, object?>? Leer(string tabla, IReadOnlyDictionary<string, object?> claves);
    int Contar(string tabla, IReadOnlyDictionary<string, object?> claves);
    void AnotarBitacora(string? usuario, string? texto);
}

/// <summary>Abre una transacción, hace el trabajo y la confirma; si el trabajo lanza, no queda nada.</summary>
public interface IEscritorImportacion
{
    void EnTransaccion(Action<IOperacionesImportacion> trabajo);
}

/// <summary>Dónde se guardan los lotes importados, para poder deshacerlos.</summary>
public interface IRegistroLotes
{
    IReadOnlyList<LoteImportacion> Listar();
    void Guardar(LoteImportacion lote);
}

/// <summary>Dónde se guardan las plantillas de emparejado de columnas, por destino.</summary>
public interface IAlmacenPlantillas
{
    IReadOnlyList<Plantillas.PlantillaEmparejado> Listar(string destino);
    void Guardar(Plantillas.PlantillaEmparejado plantilla);
    void Borrar(string destino, string nombre);
}
