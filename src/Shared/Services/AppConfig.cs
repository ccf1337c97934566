using SolvaDor.Shared.Config;

namespace SolvaDor.Shared.Services
{
    /// <summary>
    /// Configuración de arranque de la aplicación, cargada desde el fichero
    /// BBDD.txt que vive JUNTO al ejecutable (o, si no existe, desde el antiguo config.txt).
    /// El motor solo aplica a la base de datos de PERMISOS; el de cada empresa se decide aparte,
    /// en el ComboBox de Empresas.
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// Falls back to the file's engine until a company is chosen, and again after Clear.
        /// </summary>
        public static MotorBaseDatos MotorEmpresaActiva
            => _motorEmpresaActivaOverride ?? Motor;

        private static MotorBaseDatos? _motorEmpresaActivaOverride;

        /// <summary>
        /// Fija el motor de la empresa elegida en el ComboBox. Se guarda en sesión, no en el fichero:
        /// la elección es de esta sesión, no de siempre.
        /// </summary>
        public static void EstablecerMotorEmpresaActiva(MotorBaseDatos motor) => _motorEmpresaActivaOverride = motor;

        /// <summary>
        /// Reflects the permissions database engine from the file, not the engine of the active
        /// company.
        /// </summary>
        public static string TipoBaseDatos => Motor == MotorBaseDatos.Postgres ? "postgres" : "access";
        public static string RutaPermisos => _valores.Value.RutaPermisosAccess;

        /// <summary>
        /// Si BBDD.txt trae palabras que la aplicación no sabe. Ver RevisionBbdd: una mal escrita deja el
        /// valor por defecto sin avisar.
        /// </summary>
        public static RevisionBbdd? RevisionDelFichero { get; private set; }

        public static MotorBaseDatos Motor => _valores.Value.Motor;
        public static ConfiguracionPostgres Postgres => _valores.Value.Postgres;

        /// <summary>BBDD.txt, junto al EJECUTABLE: es un ajuste de instalación y el instalador lo mira ahí.</summary>
        private static string RutaArchivoBbdd => Path.Combine(AppContext.BaseDirectory, NombreArchivoBbdd);
        private const string NombreArchivoBbdd = "BBDD.txt";

        /// <summary>Dónde está de verdad el fichero de arriba, para los mensajes que miran en él.</summary>
        public static string RutaDelFicheroBbdd => RutaArchivoBbdd;
        private static string RutaArchivoConfigLegacy  => Path.Combine(AppContext.BaseDirectory, NombreArchivoConfigLegacy);

        private const string NombreArchivoConfigLegacy = "config.txt";
        /// <summary>
        /// Used whenever no file is found, the old file asks for Postgres, or loading throws.
        /// </summary>
        private const string RutaPermisosPorDefecto = @"C:\FuentesIxtanex\SolvaDor\permisos.accdb";

        private static ConfiguracionBbdd Cargar()
        {
            try
            {
                // BBDD.txt es el único fichero de configuración de la base de datos. El antiguo config.txt SOLO se
                // lee si BBDD.txt no existe; si existe, aunque esté vacío, manda él.
                var ruta = RutaArchivoBbdd;
                if (File.Exists(ruta))
                {
                    var lineas = File.ReadAllLines(ruta);

                    // Antes de Parsear: una palabra mal escrita deja el valor por defecto. Ver RevisionBbdd.
                    var revision = RevisionBbddConfig.Revisar(lineas);
                    // Set only when BBDD.txt exists; later reloads do not reset it when that file
                    // is gone, so an earlier value can remain.
                    RevisionDelFichero = revision.HayAlgoQueDecir ? revision : null;

                    var config = BbddConfigParser.Parsear(lineas, RutaPermisosPorDefecto);
                    TrazarCarga(ruta, config);
                    if (revision.HayAlgoQueDecir)
                    {
                        System.Diagnostics.Debug.WriteLine($"[APP CONFIG] {ruta}: " + revision.Aviso);
                    }
                    return config;
                }

                var rutaAntigua = RutaArchivoConfigLegacy;
                if (File.Exists(rutaAntigua))
                {
                    var config = BbddConfigParser.Parsear(File.ReadAllLines(rutaAntigua), RutaPermisosPorDefecto);

                    // Del fichero antiguo no se toma Postgres: se queda en Access con la ruta de permisos por defecto.
                    if (config.Motor == MotorBaseDatos.Postgres)
                        config = ConfiguracionBbdd.AccessPorDefecto(RutaPermisosPorDefecto);

                    TrazarCarga(rutaAntigua, config);
                    return config;
                }

                return ConfiguracionBbdd.AccessPorDefecto(RutaPermisosPorDefecto);
            }
            catch (Exception)
            {
                // Si el fichero falla, Access con la ruta por defecto es el camino que no depende de nada.
                return ConfiguracionBbdd.AccessPorDefecto(RutaPermisosPorDefecto);
            }
        }

        /// <summary>
        /// Deja en el diagnóstico QUÉ configuración se está usando y de qué fichero sale.
        /// </summary>
        private static void TrazarCarga(string ruta, ConfiguracionBbdd config)
        {
            if (config.Motor != MotorBaseDatos.Postgres)
                System.Diagnostics.Debug.WriteLine($"[APP CONFIG] Configuración cargada desde '{ruta}': motor=Access, permisos='{config.RutaPermisosAccess}'.");
            else
                System.Diagnostics.Debug.WriteLine($"[APP CONFIG] Configuración cargada desde '{ruta}': motor=Postgres, host='{config.Postgres.Host}', puerto={config.Postgres.Puerto}.");
        }

        /// <summary>
        /// Si BBDD.txt existe, aunque esté vacío, los datos de conexión de Postgres salen de él y no se mira
        /// config.txt.
        /// </summary>
        public static bool HayFicheroBbdd => File.Exists(RutaArchivoBbdd);

        /// <summary>
        /// Guarda en BBDD.txt la conexión a Postgres, con la contraseña protegida, y hace que la
        /// configuración se vuelva a cargar.
        /// </summary>
        public static void GuardarConexionPostgres(string servidor, int puerto, string usuario, string contrasenaEnClaro)
        {
            var ruta = RutaArchivoBbdd;
            var lineasAnteriores = File.Exists(ruta) ? File.ReadAllLines(ruta) : null;
            var protegida = SolvaDor.Shared.Seguridad.CredencialProtector.Proteger(contrasenaEnClaro);
            var lineasNuevas = ConexionPostgresEnFichero.LasLineasNuevas(lineasAnteriores, servidor, puerto,
                usuario, protegida);

            // Overwrites the whole file; the lines that were there before are passed in so
            // LasLineasNuevas can carry them over.
            File.WriteAllLines(ruta, lineasNuevas);

            // La configuración se relee en el siguiente acceso.
            _valores = new Lazy<ConfiguracionBbdd>(Cargar);
        }

        /// <summary>
        /// Declared after the other static fields it uses, but Lazy delays Cargar until first
        /// access, so that order does not matter.
        /// </summary>
        private static Lazy<ConfiguracionBbdd> _valores = new Lazy<ConfiguracionBbdd>(Cargar);
    }
}
