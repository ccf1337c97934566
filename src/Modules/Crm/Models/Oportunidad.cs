/*
 * Holds the fields of one opportunity record as settable properties with no logic of its own, so
 * nothing here checks the values that callers assign.
 */
using System;

namespace SolvaDor.Modules.Crm.Models;

public sealed class Oportunidad
{

public int IdOportunidad { get; set; }
/// <summary>
/// Every string property starts as an empty string rather than null, so a new instance reads as
/// blank text until it is assigned.
/// </summary>
public string CodCliente { get; set; } = "";
public string CodContacto { get; set; } = "";
public string Titulo { get; set; } = "";
public string Descripcion { get; set; } = "";
public string IdEstado { get; set; } = "";
public string UsuarioCreador { get; set; } = "";
public string UsuarioResponsable { get; set; } = "";
public string CodRepresentante { get; set; } = "";
public decimal ImporteEstimado { get; set; }
public decimal Probabilidad { get; set; }
public string IdOrigen { get; set; } = "";
public string IdMotivoPerdida { get; set; } = "";
public string Competidor { get; set; } = "";
/// <summary>
/// The date properties are nullable, so an unset date stays null rather than taking the default
/// DateTime value.
/// </summary>
public DateTime? FechaAlta { get; set; }
public DateTime? FechaCierrePrevista { get; set; }
public DateTime? FechaCierreReal { get; set; }
public int Prioridad { get; set; }
public string Observaciones { get; set; } = "";
public bool Archivada { get; set; }
public DateTime? FechaModificacion { get; set; }
public string UsuarioModificacion { get; set; } = "";
public int IdProyecto { get; set; }
}
