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

/// <summary>
/// Qué se hace con una fila que parece una ficha que ya existe. Los cuatro primeros valores son,
/// en orden, las opciones del desplegable de fichas del asistente («Saltarla», «Completar lo que
/// le falte», «Sobrescribirla con el Excel», «Crear otra igualmente»); los otros nombres son los
/// mismos valores con el nombre que les dan otras partes del importador.
/// </summary>
public enum PoliticaDuplicados
{
    Saltar = 0,
    CompletarVacios = 1,
    ActualizarAvisandoDeCambios = 2,
    CrearIgualmente = 3,
    Ignorar = Saltar,
    Completar = CompletarVacios,
    Sobrescribir = ActualizarAvisandoDeCambios,
}

/// <summary>Qué se hace con las mayúsculas de los textos.</summary>
public enum Mayusculas
{
    Ninguna,
    Respetar,
    TipoTitulo,
}
