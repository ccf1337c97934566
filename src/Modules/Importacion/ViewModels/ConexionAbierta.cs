using System;
using SolvaDor.Shared.Importacion.Proceso;

namespace SolvaDor.Modules.Importacion.ViewModels;

/// <summary>Una conexión ya abierta con qué importar y adónde escribirlo, más unos rótulos de lo que representa y, opcionalmente, una nota propia para después de importar.</summary>
/// <param name="Lotes">Registro de lotes opcional; null cuando no se usa.</param>
public sealed record ConexionAbierta(IContextoImportacion Contexto, IEscritorImportacion Escritor, string Nombre, string Resumen, Func<string>? NotaTrasImportar = null, IRegistroLotes? Lotes = null);
