using System;
using System.Collections.Generic;
using System.Linq;
using SolvaDor.Shared.Importacion.Destinos;
using SolvaDor.Shared.Importacion.Emparejado;

namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>Una fila del Excel evaluada contra el destino.</summary>
public sealed class FilaVistaPrevia
{
    /// <summary>Número de fila en el Excel.</summary>
    public int FilaExcel { get; init; }

    /// <summary>Los valores ya convertidos al tipo nativo, por campo de la BD.</summary>
    public Dictionary<string, string> Valores { get; } = new();

    /// <summary>Los avisos que ha provocado.</summary>
    public List<AvisoFila> Avisos { get; } = new();

    /// <summary>
    /// Si la fila parece un duplicado de un registro que ya existe en la
    /// base de datos. Al importar, se decide con
    /// <see cref="OpcionesImportacion.Duplicados"/>.
    /// </summary>
    public PosibleDuplicado? Duplicado { get; set; }

    /// <summary>
    /// Si la fila parece repetir la de un Excel anterior. No depende de la
    /// política: aquí lo que procede es deduplicar, nunca reimportar.
    /// </summary>
    public int? RepiteFila { get; set; }

    /// <summary>
    /// Un código postal nuevo de la numeración en serie, con su relación
    /// verificada contra el código postal de la base de datos, o
    /// <c>null</c> si no aplica.
    /// </summary>
    public (string CodigoPostal, string CodigoPoblacion)? CodigoPostalNuevo { get; set; }

    /// <summary>
    /// Identificador de grupo cuando la fila forma parte de una
    /// numeración en serie. Las filas del mismo grupo no son duplicados
    /// entre sí. Cero, si no forma parte de ninguna.
    /// </summary>
    public int Grupo { get; set; }

    /// <summary>
    /// El girador no ha llegado a indicar el importe: la fila no se
    /// importa, pero se aclara en la vista previa para no asustar con unas
    /// filas sin número.
    /// </summary>
    public bool SinImporte { get; set; }

    /// <summary>
    /// Los valores de esta fila por código propio de especial (PLZ, EIN y
    /// análogos), a registrar bajo su tipo en ESPECIAL.DBF una vez exista
    /// el maestro de destino.
    /// </summary>
    public Dictionary<string, string> CodigosPropiosNuevos { get; } = new();

    /// <summary>Values of the original row in the Excel, by column.</summary>
    public string[] Original { get; init; } = System.Array.Empty<string>();

    /// <summary>Estado de la fila: el peor de sus avisos.</summary>
    public EstadoFila Estado =>
        Avisos.Any(a => a.Nivel == NivelAviso.Error) ? EstadoFila.Rojo :
        Avisos.Any(a => a.Nivel == NivelAviso.Aviso) ? EstadoFila.Amarillo :
        EstadoFila.Verde;

    /// <summary>Valor de un campo, o cadena vacía si no tiene.</summary>
    public string Valor(string campo) =>
        Valores.TryGetValue(campo, out var v) ? v : "";

    /// <summary>Añade un aviso.</summary>
    public void Avisar(string? campo, NivelAviso nivel, string mensaje) =>
        Avisos.Add(new AvisoFila(campo, nivel, mensaje));

    /// <summary>Los avisos de un nivel, como texto para mostrar.</summary>
    public string ResumenAvisos(NivelAviso minimo = NivelAviso.Info) =>
        string.Join(" · ", Avisos.Where(a => a.Nivel >= minimo).Select(a => a.Mensaje));
}
