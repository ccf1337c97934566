#nullable enable
using System;

namespace SolvaDor.Shared.Controls;

// Las reglas de la barra plegable: cuándo se pliega, cuándo se despliega,
// adónde va la tira y cuándo se esconde el título. Son funciones que no saben
// nada de los controles que las usan.
public static class ReglasBarraPlegable
{
    // Lo que tarda la barra en plegarse, una vez que ya no hay nada dentro que
    // la mantenga abierta.
    public const int MilisegundosDeGracia = 400;

    // Lo que tarda el pliegue en llegar abajo del todo.
    public const int MilisegundosDeAnimacion = 180;

    // Cada cuántos milisegundos se vuelve a mirar dónde tiene que estar la tira.
    public const int MilisegundosPorPaso = 16;

    // Lo menos alta que puede quedarse una barra plegada.
    public const double AltoMinimoPlegada = 24d;

    // La barra está desplegada si la opción de plegarse está apagada, si el
    // puntero está dentro o si hay un menú desplegable abierto encima de ella.
    public static bool DebeEstarDesplegada(bool opcionActivada, bool punteroDentro, bool menuAbierto)
    {
        return !opcionActivada || punteroDentro || menuAbierto;
    }

    // Lo alta que queda la barra al plegarse: lo desplegada menos lo que se
    // oculta, con AltoMinimoPlegada como mínimo y sin pasarse nunca de lo que
    // estaba desplegada. Sin un alto desplegado válido queda en el mínimo; sin
    // un alto válido de lo que se oculta no se pliega.
    public static double AltoPlegada(double altoDesplegada, double altoDeLoQueSeOculta)
    {
        // A zero, negative, NaN or infinite unfolded height gives no usable base, so the bar falls
        // back to the minimum height.
        if (altoDesplegada <= 0 || double.IsNaN(altoDesplegada) || double.IsInfinity(altoDesplegada))
        {
            return AltoMinimoPlegada;
        }
        if (altoDeLoQueSeOculta <= 0 || double.IsNaN(altoDeLoQueSeOculta) || double.IsInfinity(altoDeLoQueSeOculta))
        {
            // If the hidden height is not usable, the folded height equals the unfolded one, so
            // the bar does not fold.
            return altoDesplegada;
        }
        // For example, 60 unfolded minus 30 hidden gives 30, which is above the 24 minimum and
        // stays as is.
        var sinLoDeAbajo = altoDesplegada - altoDeLoQueSeOculta;
        if (sinLoDeAbajo < AltoMinimoPlegada)
        {
            sinLoDeAbajo = AltoMinimoPlegada;
        }
        // This can only apply when the unfolded height is below the minimum. For example, 20
        // unfolded with 30 hidden is first raised to 24, then brought back down to 20.
        if (sinLoDeAbajo > altoDesplegada)
        {
            sinLoDeAbajo = altoDesplegada;
        }
        return sinLoDeAbajo;
    }

    // Lo que se esconde de la tira: la altura del contenido que tiene por debajo
    // del borde de arriba de la tira. Cero si no hay contenido o la tira no está
    // debajo.
    public static double LoQueSeOculta(double altoDelContenido, double arribaDeLaTira)
    {
        if (altoDelContenido <= 0 || double.IsNaN(altoDelContenido) || double.IsInfinity(altoDelContenido))
        {
            return 0d;
        }
        if (arribaDeLaTira < 0 || double.IsNaN(arribaDeLaTira) || double.IsInfinity(arribaDeLaTira))
        {
            return 0d;
        }
        // A strip whose top is at or below the bottom of the content hides nothing.
        return arribaDeLaTira >= altoDelContenido ? 0d : altoDelContenido - arribaDeLaTira;
    }

    // El título se esconde si la opción lo pide, si la barra es plegable y si
    // no está desplegada.
    public static bool DebeOcultarseElTitulo(bool opcionOcultarTitulo, bool opcionPlegable, bool estaDesplegada)
    {
        return opcionOcultarTitulo && opcionPlegable && !estaDesplegada;
    }

    // Si vale la pena moverse: entre la altura de dónde estaba y la de adónde va
    // hay al menos un píxel de distancia.
    public static bool MerecePenaMoverse(double desde, double hasta)
    {
        // Changes under one pixel are not worth animating, which also keeps rounding noise from
        // restarting the fold.
        return Math.Abs(hasta - desde) >= 1d;
    }

    // El ritmo del pliegue: empieza corriendo y se frena al llegar, con t entre 0
    // (recién empezó) y 1 (ya termina). Fuera de ahí se queda pegado a uno de los
    // dos extremos.
    public static double Suavizado(double t)
    {
        if (double.IsNaN(t) || t <= 0d)
        {
            return 0d;
        }
        if (t >= 1d)
        {
            return 1d;
        }
        var resto = 1d - t;
        // Cubic ease-out. For example, t = 0.5 gives 1 - 0.5³ = 0.875, so most of the movement
        // happens early.
        return 1d - resto * resto * resto;
    }

    // La altura que tiene que mostrar el pliegue en ese instante. Sin t en su
    // sitio (no empezó, o ya terminó) se queda en dónde estaba o en dónde tiene
    // que acabar.
    public static double AltoEnElInstante(double desde, double hasta, double t)
    {
        if (double.IsNaN(t) || t <= 0d)
        {
            return desde;
        }
        if (t >= 1d)
        {
            return hasta;
        }
        return desde + (hasta - desde) * Suavizado(t);
    }

    // De los milisegundos que pasaron desde que empezó al avance del pliegue,
    // entre 0 y 1. Si el reloj anda atrás o no avanzó, es como si no hubiera pasado
    // nada.
    public static double InstanteSegunElTiempo(double milisegundosTranscurridos)
    {
        if (double.IsNaN(milisegundosTranscurridos) || milisegundosTranscurridos <= 0d)
        {
            return 0d;
        }
        // For example, 90 ms elapsed / 180 ms gives t = 0.5. Anything past 180 ms is capped at 1.
        var t = milisegundosTranscurridos / MilisegundosDeAnimacion;
        return t >= 1d ? 1d : t;
    }
}
