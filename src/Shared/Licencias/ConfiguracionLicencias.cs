using System;
using System.Collections.Generic;

namespace SolvaDor.Shared.Licencias
{
    /// <summary>
    /// Lo que el cliente de escritorio sabe por anticipado: a donde escribir y
    /// con que llaves comprobar que no le han escrito otro.
    /// </summary>
    public static class ConfiguracionLicencias
    {
        /// <summary>Direccion base del portal de socios.</summary>
        public const string UrlPortal = "https://socios.portal-licencias.example";

        /// <summary>
        /// Clave publica de cada firma, indizada por su identificacion.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ClavesPublicas =
            new Dictionary<string, string>
            {
                ["2026-2"] =
                    "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFOuqwBIux2+u7QLBqxdIjsP7aQ3r"
                    + "edN42/cuK4+YjMUWRiP0ARpYvCjRkbepZnlLJJoTHG33DL8+Iqs5+hGO2Q==",
            };

        /// <summary>
        /// Cuantos dias antes de caducar se avisa.
        /// </summary>
        public const int DiasParaRenovar = 30;

        /// <summary>
        /// Cuanto se espera a la red en cada llamada.
        /// </summary>
        public static readonly TimeSpan TiempoMaximoLlamada = TimeSpan.FromSeconds(
            15
        );
    }
}
