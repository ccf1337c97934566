using System;

namespace SolvaDor.Shared.Contabilidad
{
    /// <summary>Un apunte de la contabilidad con lo que lleva imputado en la analítica.</summary>
    public sealed class ApunteConAnalitica
    {
        public DateTime FechaAsiento { get; init; }
        public DateTime? FechaAnalitica { get; init; }
        public int Asiento { get; init; }
        public int Apunte { get; init; }
        public int Seccion { get; init; }
        public decimal Importe { get; init; }
        public decimal Imputado { get; init; }

        /// <summary>Lo que queda por imputar en la contabilidad.</summary>
        public decimal Pendiente => Importe - Imputado;

        public decimal EnElCentroPendiente { get; init; }

        /// <summary>Lo pendiente más lo que queda en el centro.</summary>
        public decimal PorAsignar => Pendiente + EnElCentroPendiente;

        /// <summary>
        /// Defaults to 1 when not set.
        /// </summary>
        public int MesesAnalitica { get; init; } = 1;
        public string SeccionTexto { get; init; } = "";
        public string CodCuenta { get; init; } = "";
        public string TipoDeAsiento { get; init; } = "";
        public string Descripcion { get; init; } = "";
    }

    /// <summary>El apunte al que va ligada una imputación.</summary>
    public sealed class ApunteDeUnaImputacion
    {
        public int IdImputacion { get; init; }
        public DateTime FechaAsiento { get; init; }
        public int Asiento { get; init; }
        public int Apunte { get; init; }
        public int Seccion { get; init; }
        public decimal Importe { get; init; }
    }

    /// <summary>El resumen del cuadre de un periodo.</summary>
    public sealed class ResumenDelCuadre
    {
        public int Apuntes { get; init; }
        public decimal EnLaContabilidad { get; init; }
        public decimal EnLaAnalitica { get; init; }

        /// <summary>Lo que la contabilidad tiene y la analítica aún no.</summary>
        public decimal Pendiente => EnLaContabilidad - EnLaAnalitica;

        public decimal EnElCentroPendiente { get; init; }
        public int ApuntesEnElCentroPendiente { get; init; }
        public int AMedias { get; init; }
        public int SinNada { get; init; }
        public int Descuadrados { get; init; }

        /// <summary>Cuadra si no hay ningún apunte descuadrado.</summary>
        public bool Cuadra => Descuadrados == 0;
    }
}
