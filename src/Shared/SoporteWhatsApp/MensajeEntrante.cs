using System;

namespace SolvaDor.Shared.SoporteWhatsApp;

// Un mensaje que ha llegado a la línea de WhatsApp de la tienda.
//
// Lleva el ID, quién lo manda, cuándo, el número al que se ha escrito (para
// saber de qué línea venía), el tipo y lo que ha dicho.
public sealed record MensajeEntrante(
    string Id,
    string De,
    DateTimeOffset? Fecha,
    string NumeroDestino,   // el número de la tienda al que escribió
    string Tipo,
    string? Texto);         // solo los de tipo text traen texto
