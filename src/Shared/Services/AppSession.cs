using System.Data.Common;
using SolvaDor.Shared.Models;

namespace SolvaDor.Shared.Services
{
    public static class AppSession
    {
        public static AppUser? CurrentUser { get; private set; }
        public static EmpresaInfo? CurrentCompany { get; private set; }

        // Fecha de trabajo global de la aplicación.
        // Se inicializa a la fecha del equipo al abrir y puede modificarse
        // durante la sesión.
        public static DateTime FechaTrabajo { get; set; } = DateTime.Today;

        /// <summary>
        /// Bandera de sesión para que al facturar se revisen los vencimientos.
        /// </summary>
        public static bool RevisarVencimientosAlFacturar { get; set; }

        public static bool IsLoggedIn => CurrentUser is not null;
        public static bool HasCompany  => CurrentCompany is not null;

        /// <summary>
        /// Fichero de la base de datos de la empresa seleccionada.
        /// </summary>
        public static string RutaBaseDatosEmpresa
        {
            get
            {
                if (CurrentCompany is null || string.IsNullOrWhiteSpace(CurrentCompany.PathFicheros))
                {
                    throw new InvalidOperationException(
                        "No hay ninguna empresa seleccionada (o la empresa no tiene ruta configurada en Permisos > Empresas > Path). No se puede determinar la base de datos a usar.");
                }

                var ruta = ResolverNombreArchivoEmpresa(CurrentCompany.PathFicheros);

                // Only stores the last path seen, ignoring case; nothing else is done with it
                // here.
                if (!string.Equals(_ultimaRutaTrazada, ruta, StringComparison.OrdinalIgnoreCase))
                {
                    _ultimaRutaTrazada = ruta;
                }

                return ruta;
            }
        }

        private static string? _ultimaRutaTrazada;

        /// <summary>
        /// Nombre del fichero Access de la empresa.
        /// </summary>
        public const string NombreBaseDatosEmpresa = "DorneMex.accdb";

        /// <summary>
        /// Nombre anterior del fichero de la empresa.
        /// </summary>
        public const string NombreBaseDatosEmpresaAntiguo = "ixtanex.accdb";

        internal static string ResolverNombreArchivoEmpresa(string carpetaEmpresa)
        {
            // Only the current name is built; the old name is never tried here.
            return Path.Combine(carpetaEmpresa, NombreBaseDatosEmpresa);
        }

        /// <summary>
        /// Ruta de la carpeta LISTADOS de la empresa.
        /// Ej: "C:\Carpeta_de_empresa\listados"
        /// </summary>
        public static string RutaListadosEmpresa
        {
            get
            {
                if (CurrentCompany is null || string.IsNullOrWhiteSpace(CurrentCompany.PathFicheros))
                    throw new InvalidOperationException(
                        "No hay ninguna empresa seleccionada. No se puede determinar la carpeta de listados.");

                return Path.Combine(CurrentCompany.PathFicheros, "listados");
            }
        }

        /// <summary>
        /// Ruta de la carpeta "WELBEVIO_Listados" de la empresa.
        /// Ej: "C:\Carpeta_de_empresa\WELBEVIO_Listados".
        /// </summary>
        public static string RutaListadosPreferenteEmpresa
        {
            get
            {
                if (CurrentCompany is null || string.IsNullOrWhiteSpace(CurrentCompany.PathFicheros))
                    throw new InvalidOperationException(
                        "No hay ninguna empresa seleccionada. No se puede determinar la carpeta de listados.");

                return Path.Combine(CurrentCompany.PathFicheros, "WELBEVIO_Listados");
            }
        }

        /// <summary>
        /// Ruta de la carpeta Remesas de la empresa, o null si no hay empresa con ruta.
        /// Ej: "C:\Carpeta_de_empresa\Remesas".
        /// </summary>
        public static string? RutaRemesasEmpresaOrNull =>
            CurrentCompany is not null && !string.IsNullOrWhiteSpace(CurrentCompany.PathFicheros)
                ? Path.Combine(CurrentCompany.PathFicheros, "Remesas")
                : null;

        /// <summary>
        /// Usuario que ha entrado en la aplicación. Es el que debe escribirse en los campos de
        /// auditoría del tipo «usuario que ha cambiado el registro», para saber quién ha sido.
        /// Si no se ha logado (no debería ocurrir) se cae al usuario del sistema operativo y, en
        /// última instancia, a una cadena vacía: lo importante es no romper la grabación.
        /// </summary>
        public static string UsuarioActualOElDeWindows()
        {
            var aplicacion = CurrentUser?.Usuario ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(aplicacion)) return aplicacion;

            // Reading the system user name can throw; an empty name is returned so the save still
            // goes through.
            try { return Environment.UserName; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Crea una conexión a los datos de la empresa seleccionada,
        /// venga de Access o de Postgres.
        ///
        /// El interruptor es el motor de la EMPRESA.
        /// </summary>
        public static DbConnection CrearConexionEmpresa()
        {
            if (CurrentCompany is null)
                throw new InvalidOperationException(
                    "No hay ninguna empresa seleccionada. No se puede abrir su base de datos.");

            // Decided by the company's engine, not the file's; SetCompany has to run first or the
            // file's engine applies.
            if (AppConfig.MotorEmpresaActiva == SolvaDor.Shared.Config.MotorBaseDatos.Postgres)
                return Data.DbEngineHelper.CrearConexionEmpresa(
                    rutaArchivoAccess: "", nombreBaseDatosPostgres: CurrentCompany.BaseDatosPostgres);

            // RutaBaseDatosEmpresa throws if the company has no path set.
            return Data.DbEngineHelper.CrearConexionEmpresa(RutaBaseDatosEmpresa, nombreBaseDatosPostgres: null);
        }

        public static void SetUser(AppUser user)      => CurrentUser = user;
        public static void SetCompany(EmpresaInfo company)
        {
            CurrentCompany = company;

            // El motor de la empresa elegida manda por encima del del fichero.
            AppConfig.EstablecerMotorEmpresaActiva(company.Motor);
        }

        public static void Clear()
        {
            CurrentUser = null;
            CurrentCompany = null;

            // Sets the override to the file's engine instead of clearing it; it has the same
            // effect until the file is reloaded with another engine.
            AppConfig.EstablecerMotorEmpresaActiva(AppConfig.Motor);
        }
    }
}
