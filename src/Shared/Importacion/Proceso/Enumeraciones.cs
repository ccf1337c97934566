namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>El semáforo de una fila de la vista previa.</summary>
public enum EstadoFila
{
    Verde,
    Amarillo,
    Rojo,
}

/// <summary>Lo grave que es un aviso de una fila.</summary>
public enum NivelAviso
{
    Info,
    Aviso,
    Error,
}

/// <summary>Qué se hace con una fila que parece una ficha que ya existe.</summary>
public enum PoliticaDuplicados
{
    Ignorar,
    Saltar,
    CrearIgualmente,
    Completar,
    CompletarVacios,
    ActualizarAvisandoDeCambios,
    Sobrescribir,
}

/// <summary>Qué se hace con las mayúsculas de los textos.</summary>
public enum Mayusculas
{
    Ninguna,
    Respetar,
    TipoTitulo,
}
