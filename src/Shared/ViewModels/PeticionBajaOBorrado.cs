using SolvaDor.Shared.Datos;
using System;
using System.Collections.Generic;

namespace SolvaDor.Shared.ViewModels;

// LA PREGUNTA QUE LA FICHA LE MANDA A LA VENTANA PARA PREGUNTAR. NO SE PINTA: EL VIEWMODEL SABE DE
// Avalonia NI UNA SOLA COSA, Y LA MAQUINA DE LAS PRUEBAS TIENE QUE PODER PREGUNTARSE SIN ABRIRLA.
// LA VENTANA SOLO LA ENSEÑA, Y CUANDO LE DAN A UNA OPCION LLAMA A ALELEGIR CON ESA.
public sealed class PeticionBajaOBorrado
{
    /// <summary>
    /// Init-only, so the window receives a finished question it cannot alter.
    /// </summary>
    public string Titulo { get; init; } = "";
    public string Mensaje { get; init; } = "";   // LO QUE VA A PASAR Y LO QUE SE PIERDE, YA TRADUCIDO.
    /// <summary>
    /// Defaults to an empty list, so a request with no options shows no buttons instead of failing
    /// on null.
    /// </summary>
    public IReadOnlyList<QueSeHaceConLaFicha> Opciones { get; init; } = Array.Empty<QueSeHaceConLaFicha>();

    // LLAMADA CUANDO SE ELIGE UNA, PARA QUE EL VIEWMODEL HAGA LA CONSECUENCIA Y MIRE QUE HA PASADO.
    public Action<QueSeHaceConLaFicha> AlElegir { get; init; } = _ => { };
}
