/*
 * Plain settable company data with a MotorBaseDatos engine field; string fields start empty rather
 * than null.
 */
using SolvaDor.Shared.Config;

namespace SolvaDor.Shared.Models
{
    public class EmpresaInfo
    {
        public int Numero { get; set; }
        public string Codigo { get; set; } = "";
        public string NombreEmpresa { get; set; } = "";
        public string PathFicheros { get; set; } = "";
        public MotorBaseDatos Motor { get; set; }
        public string BaseDatosPostgres { get; set; } = "";
    }
}
