using System.Diagnostics;
using System.Text;
using Npgsql;

namespace SolvaDor.Modules.BaseDatos.Services;

/// <summary>
/// Copias de seguridad de una base de PostgreSQL con las herramientas del propio PostgreSQL:
/// <c>pg_dump</c> saca el volcado (formato propio, comprimido) y <c>pg_restore</c> lo vuelve a meter.
/// Las herramientas se buscan en el PATH y, si no están, en las carpetas de instalación de siempre.
/// </summary>
public sealed class PostgreSqlBackupService
{
    /// <summary>Dónde están pg_dump y pg_restore y qué versión dicen ser. Lanza si falta alguna.</summary>
    public async Task<PostgreSqlToolInfo> GetToolInfoAsync()
    {
        string pgDump = BuscarHerramienta("pg_dump");
        string pgRestore = BuscarHerramienta("pg_restore");
        var dump = await EjecutarAsync(pgDump, new[] { "--version" }, null, null);
        var restore = await EjecutarAsync(pgRestore, new[] { "--version" }, null, null);
        return new PostgreSqlToolInfo(pgDump, dump.Salida.Trim(), pgRestore, restore.Salida.Trim());
    }

    /// <summary>Vuelca la base de <paramref name="o"/> al fichero <paramref name="rutaSalida"/>.</summary>
    public async Task CreateBackupAsync(PostgreSqlBackupOptions o, string rutaSalida, Action<string>? log = null)
    {
        o.Validate();
        if (string.IsNullOrWhiteSpace(rutaSalida)) throw new InvalidOperationException("Indica el fichero de la copia.");
        string? carpeta = Path.GetDirectoryName(Path.GetFullPath(rutaSalida));
        if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);

        var argumentos = new List<string>(ArgumentosDeConexion(o))
        {
            "--format=custom", "--file=" + rutaSalida, o.Database
        };
        log?.Invoke($"pg_dump de «{o.Database}» a {rutaSalida}");
        var r = await EjecutarAsync(BuscarHerramienta("pg_dump"), argumentos, o.Password, log);
        if (r.Codigo != 0)
            throw new InvalidOperationException($"pg_dump ha terminado con el código {r.Codigo}: {r.Errores.Trim()}");
        log?.Invoke("Copia terminada.");
    }

    /// <summary>
    /// Restaura el volcado <paramref name="rutaVolcado"/> en la base de <paramref name="o"/>. Con
    /// <paramref name="crearBase"/> crea la base si no existe; con <paramref name="limpiar"/> borra
    /// antes los objetos que el volcado trae.
    /// </summary>
    public async Task RestoreBackupAsync(PostgreSqlBackupOptions o, string rutaVolcado, bool crearBase, bool limpiar, Action<string>? log = null)
    {
        o.Validate();
        if (!File.Exists(rutaVolcado)) throw new FileNotFoundException("No existe el fichero de la copia.", rutaVolcado);

        if (crearBase && !await ExisteBaseAsync(o))
        {
            log?.Invoke($"Creando la base «{o.Database}»");
            await using var cn = new NpgsqlConnection(o.ConnectionString("postgres"));
            await cn.OpenAsync();
            await using var cmd = new NpgsqlCommand("CREATE DATABASE \"" + o.Database.Replace("\"", "\"\"") + "\"", cn);
            await cmd.ExecuteNonQueryAsync();
        }

        var argumentos = new List<string>(ArgumentosDeConexion(o)) { "--dbname=" + o.Database };
        if (limpiar) { argumentos.Add("--clean"); argumentos.Add("--if-exists"); }
        argumentos.Add(rutaVolcado);
        log?.Invoke($"pg_restore de {rutaVolcado} en «{o.Database}»");
        var r = await EjecutarAsync(BuscarHerramienta("pg_restore"), argumentos, o.Password, log);
        if (r.Codigo != 0)
            throw new InvalidOperationException($"pg_restore ha terminado con el código {r.Codigo}: {r.Errores.Trim()}");
        NpgsqlConnection.ClearAllPools();
        log?.Invoke("Restauración terminada.");
    }

    private static async Task<bool> ExisteBaseAsync(PostgreSqlBackupOptions o)
    {
        await using var cn = new NpgsqlConnection(o.ConnectionString("postgres"));
        await cn.OpenAsync();
        await using var cmd = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @n", cn);
        cmd.Parameters.AddWithValue("n", o.Database);
        return await cmd.ExecuteScalarAsync() is not null;
    }

    private static IEnumerable<string> ArgumentosDeConexion(PostgreSqlBackupOptions o) => new[]
    {
        "--host=" + o.Host, "--port=" + o.Port, "--username=" + o.Username, "--no-password"
    };

    /// <summary>La ruta de la herramienta: en el PATH o, si no, la de la versión más nueva instalada.</summary>
    private static string BuscarHerramienta(string nombre)
    {
        string fichero = OperatingSystem.IsWindows() ? nombre + ".exe" : nombre;
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string ruta = Path.Combine(dir.Trim(), fichero);
            if (File.Exists(ruta)) return ruta;
        }
        var raices = OperatingSystem.IsWindows()
            ? new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PostgreSQL") }
            : new[] { "/usr/lib/postgresql", "/usr/local/pgsql" };
        foreach (string raiz in raices.Where(Directory.Exists))
        {
            var candidata = Directory.GetDirectories(raiz)
                .Select(d => Path.Combine(d, "bin", fichero))
                .Where(File.Exists)
                .OrderByDescending(r => int.TryParse(Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(r))), out int v) ? v : 0)
                .FirstOrDefault();
            if (candidata != null) return candidata;
        }
        throw new FileNotFoundException($"No se encuentra {nombre}. Instala el cliente de PostgreSQL (en Debian, el paquete postgresql-client).");
    }

    private sealed record Resultado(int Codigo, string Salida, string Errores);

    private static async Task<Resultado> EjecutarAsync(string programa, IEnumerable<string> argumentos, string? contrasena, Action<string>? log)
    {
        var psi = new ProcessStartInfo(programa)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (string a in argumentos) psi.ArgumentList.Add(a);
        // La contraseña va por el entorno del proceso, nunca en la línea de órdenes.
        if (!string.IsNullOrEmpty(contrasena)) psi.Environment["PGPASSWORD"] = contrasena;

        using var p = Process.Start(psi) ?? throw new InvalidOperationException("No se ha podido arrancar " + programa);
        var errores = new StringBuilder();
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (errores) errores.AppendLine(e.Data);
            log?.Invoke(e.Data);
        };
        p.BeginErrorReadLine();
        string salida = await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        lock (errores) return new Resultado(p.ExitCode, salida, errores.ToString());
    }
}
