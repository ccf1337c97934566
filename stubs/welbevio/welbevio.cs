// Sustituto del servicio de análisis WELBEVIO (el servidor de verdad no se puede tener aquí).
// Escucha en local (la dirección que la empresa tenga en Defecto.WelbevioUrl, p. ej.
// http://127.0.0.1:11500) y contesta como espera WelbevioCliente:
//   GET  /salud      → {"vivo":true,"version","modelo","empresas":[...]}
//   POST /preguntar  → {"respuesta","confianza","modelo","ms","consultas":[{"sql","ms","cabecera","datos"}]}
// Las respuestas salen de la base de datos PostgreSQL de la empresa que llega en "empresa":
// ventas por familia, cliente, artículo o mes de un año (de los albaranes de venta). Lo que no
// entiende lo contesta con la confianza "no_lo_se". Si se arranca con una clave, exige la cabecera
// X-Welbevio-Clave (401 si no coincide).
//
// Uso: dotnet run welbevio.cs -- <url> <servidor> <puerto> <usuario> [contraseña] [clave]
#:package Npgsql@10.0.3
#:property PublishAot=false
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Npgsql;

var url = args.Length > 0 ? args[0] : "http://127.0.0.1:11500/";
var servidor = args.Length > 1 ? args[1] : "127.0.0.1";
var puerto = args.Length > 2 ? args[2] : "5432";
var usuario = args.Length > 3 ? args[3] : "postgres";
var contrasena = args.Length > 4 ? args[4] : "";
var claveExigida = args.Length > 5 ? args[5] : "";

var escucha = new HttpListener();
escucha.Prefixes.Add(url.EndsWith('/') ? url : url + "/");
escucha.Start();
Console.WriteLine("listo " + url);
Console.Out.Flush();

while (true)
{
    var ctx = await escucha.GetContextAsync();
    _ = Task.Run(() => Atender(ctx));
}

async Task Atender(HttpListenerContext ctx)
{
    try
    {
        if (claveExigida.Length > 0 && ctx.Request.Headers["X-Welbevio-Clave"] != claveExigida)
        {
            await Responder(ctx, 401, new { error = "clave incorrecta" });
            return;
        }
        var ruta = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
        if (ctx.Request.HttpMethod == "GET" && ruta.EndsWith("/salud"))
        {
            await Responder(ctx, 200, new { vivo = true, version = "sustituto-1", modelo = "sustituto-local", empresas = Empresas() });
            return;
        }
        if (ctx.Request.HttpMethod == "POST" && ruta.EndsWith("/preguntar"))
        {
            using var lector = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            using var peticion = JsonDocument.Parse(await lector.ReadToEndAsync());
            var empresa = peticion.RootElement.GetProperty("empresa").GetString() ?? "";
            var pregunta = peticion.RootElement.GetProperty("pregunta").GetString() ?? "";
            if (empresa.Length == 0 || pregunta.Length == 0)
            {
                await Responder(ctx, 400, new { error = "faltan la empresa o la pregunta" });
                return;
            }
            if (!Empresas().Contains(empresa))
            {
                await Responder(ctx, 404, new { error = "no conozco la empresa " + empresa });
                return;
            }
            await Responder(ctx, 200, Contestar(empresa, pregunta));
            return;
        }
        await Responder(ctx, 404, new { error = "no existe " + ruta });
    }
    catch (Exception e)
    {
        try { await Responder(ctx, 500, new { error = e.Message }); } catch { }
    }
}

string Conexion(string baseDatos) =>
    $"Host={servidor};Port={puerto};Username={usuario};Password={contrasena};Database={baseDatos};Pooling=false";

List<string> Empresas()
{
    using var cn = new NpgsqlConnection(Conexion("postgres"));
    cn.Open();
    using var cmd = new NpgsqlCommand("SELECT datname FROM pg_database WHERE NOT datistemplate AND datname <> 'postgres'", cn);
    using var r = cmd.ExecuteReader();
    var lista = new List<string>();
    while (r.Read()) lista.Add(r.GetString(0));
    return lista;
}

object Contestar(string empresa, string pregunta)
{
    var reloj = Stopwatch.StartNew();
    var texto = SinAcentos(pregunta.ToLowerInvariant());
    var anio = Regex.Match(texto, @"\b(19|20)\d{2}\b") is { Success: true } m ? int.Parse(m.Value, CultureInfo.InvariantCulture) : DateTime.Today.Year;
    string? porQue = texto.Contains("ventas") || texto.Contains("vendido") || texto.Contains("facturacion")
        ? (texto.Contains("familia") ? "familia" : texto.Contains("cliente") ? "cliente" : texto.Contains("articulo") || texto.Contains("producto") ? "articulo" : texto.Contains("mes") ? "mes" : null)
        : null;
    if (porQue is null)
        return new { respuesta = "No sé contestar a eso: pregúntame por las ventas por familia, cliente, artículo o mes de un año.", confianza = "no_lo_se", modelo = "sustituto-local", ms = reloj.ElapsedMilliseconds, consultas = Array.Empty<object>() };

    var (columna, union) = porQue switch
    {
        "familia" => ("COALESCE(a.\"CodFamilia\", '')", "LEFT JOIN \"Articulos\" a ON a.\"CodArticulo\" = l.\"CodArticulo\""),
        "cliente" => ("c.\"CodCliente\"", ""),
        "articulo" => ("l.\"CodArticulo\"", ""),
        _ => ("CAST(EXTRACT(MONTH FROM c.\"FechaAlbaran\") AS integer)", ""),
    };
    var sql = $"SELECT {columna} AS clave, SUM(COALESCE(l.\"BaseImponible\", 0)) AS importe " +
              $"FROM \"VenAlbaLin\" l JOIN \"VenAlba\" c ON c.\"CodCliente\" = l.\"CodCliente\" AND c.\"NumAlbaran\" = l.\"NumAlbaran\" AND c.\"Seccion\" = l.\"Seccion\" {union} " +
              "WHERE EXTRACT(YEAR FROM c.\"FechaAlbaran\") = @anio GROUP BY 1 ORDER BY 2 DESC";
    var consulta = Stopwatch.StartNew();
    var datos = new List<string[]>();
    decimal total = 0;
    using (var cn = new NpgsqlConnection(Conexion(empresa)))
    {
        cn.Open();
        using var cmd = new NpgsqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("anio", anio);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var importe = Convert.ToDecimal(r.GetValue(1), CultureInfo.InvariantCulture);
            total += importe;
            datos.Add([Convert.ToString(r.GetValue(0), CultureInfo.InvariantCulture) ?? "", importe.ToString("0.00", CultureInfo.InvariantCulture)]);
        }
    }
    var respuesta = datos.Count == 0
        ? $"No hay ventas en {anio}."
        : $"Ventas por {porQue} de {anio}: {datos.Count} fila(s), {total.ToString("N2", CultureInfo.GetCultureInfo("es-ES"))} en total.";
    return new
    {
        respuesta,
        confianza = "alta",
        modelo = "sustituto-local",
        ms = reloj.ElapsedMilliseconds,
        consultas = new[] { new { sql, ms = consulta.ElapsedMilliseconds, cabecera = new[] { porQue, "importe" }, datos } },
    };
}

static string SinAcentos(string s)
{
    var d = s.Normalize(NormalizationForm.FormD);
    var sb = new StringBuilder();
    foreach (var c in d) if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
    return sb.ToString();
}

static async Task Responder(HttpListenerContext ctx, int codigo, object cuerpo)
{
    var bytes = JsonSerializer.SerializeToUtf8Bytes(cuerpo);
    ctx.Response.StatusCode = codigo;
    ctx.Response.ContentType = "application/json; charset=utf-8";
    ctx.Response.ContentLength64 = bytes.Length;
    await ctx.Response.OutputStream.WriteAsync(bytes);
    ctx.Response.Close();
}
