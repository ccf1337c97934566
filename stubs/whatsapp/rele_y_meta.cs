// Sustituto del relé de WhatsApp y de la API de WhatsApp Cloud de Meta (ninguno de los dos se puede
// tener aquí). Escucha en local:
//   el relé, en {url}/rele  (la dirección que la empresa pone en Configuracion.WhatsAppReleUrl):
//     GET  /rele             → 200 con la clave buena (Authorization: Bearer <clave>), 401 sin ella
//     POST /rele/webhook     → guarda el cuerpo tal cual, firmado como lo firma Meta
//                              (X-Hub-Signature-256: sha256=HMAC-SHA256(secreto de la app, cuerpo))
//     GET  /rele/recoger     → lo pendiente: [{"id","cuerpo"(base64),"firma"}]
//     POST /rele/confirmar   → {"ids":[...]} borra lo ya atendido
//   la API de Meta, en {url}/meta (la variable DORNEMEX_META_URL del servicio apunta aquí):
//     POST /meta/{phone-number-id}/messages → guarda la respuesta (Authorization: Bearer <token>)
//     GET  /meta/enviados    → lo que el servicio ha contestado: [{"numero","to","texto"}]
//
// Uso: dotnet run rele_y_meta.cs -- <url> <clave del relé> <secreto de la app> <token de Meta>
#:property PublishAot=false
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var url = args.Length > 0 ? args[0] : "http://127.0.0.1:18770/";
var claveRele = args.Length > 1 ? args[1] : "clave-rele";
var secreto = args.Length > 2 ? args[2] : "secreto-app";
var tokenMeta = args.Length > 3 ? args[3] : "token-meta";

var pendientes = new ConcurrentDictionary<string, (string Cuerpo, string Firma, DateTime Cuando)>();
var enviados = new ConcurrentQueue<Dictionary<string, string>>();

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
        var ruta = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
        var metodo = ctx.Request.HttpMethod;
        var autorizacion = ctx.Request.Headers["Authorization"] ?? "";
        using var lector = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var cuerpo = await lector.ReadToEndAsync();

        if (ruta.EndsWith("/rele") || ruta.Contains("/rele/"))
        {
            if (ruta.EndsWith("/rele/webhook") && metodo == "POST")
            {
                var bytes = Encoding.UTF8.GetBytes(cuerpo);
                var firma = "sha256=" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secreto), bytes)).ToLowerInvariant();
                var id = Guid.NewGuid().ToString("N");
                pendientes[id] = (Convert.ToBase64String(bytes), firma, DateTime.UtcNow);
                await Responder(ctx, 200, new { id });
                return;
            }
            if (autorizacion != "Bearer " + claveRele)
            {
                await Responder(ctx, 401, new { error = "clave del relé incorrecta" });
                return;
            }
            if (ruta.EndsWith("/rele/recoger") && metodo == "GET")
            {
                var lista = pendientes.OrderBy(p => p.Value.Cuando)
                    .Select(p => new { id = p.Key, cuerpo = p.Value.Cuerpo, firma = p.Value.Firma }).ToList();
                await Responder(ctx, 200, lista);
                return;
            }
            if (ruta.EndsWith("/rele/confirmar") && metodo == "POST")
            {
                using var doc = JsonDocument.Parse(cuerpo);
                foreach (var id in doc.RootElement.GetProperty("ids").EnumerateArray())
                    pendientes.TryRemove(id.GetString() ?? "", out _);
                await Responder(ctx, 200, new { ok = true });
                return;
            }
            await Responder(ctx, 200, new { rele = "sustituto", pendientes = pendientes.Count });
            return;
        }

        if (ruta.EndsWith("/meta/enviados") && metodo == "GET")
        {
            await Responder(ctx, 200, enviados.ToArray());
            return;
        }
        if (ruta.Contains("/meta/") && ruta.EndsWith("/messages") && metodo == "POST")
        {
            if (autorizacion != "Bearer " + tokenMeta)
            {
                await Responder(ctx, 401, new { error = new { message = "Invalid OAuth access token", code = 190 } });
                return;
            }
            var trozos = ruta.Split('/');
            using var doc = JsonDocument.Parse(cuerpo);
            var to = doc.RootElement.GetProperty("to").GetString() ?? "";
            var texto = doc.RootElement.GetProperty("text").GetProperty("body").GetString() ?? "";
            enviados.Enqueue(new Dictionary<string, string> { ["numero"] = trozos[^2], ["to"] = to, ["texto"] = texto });
            await Responder(ctx, 200, new { messaging_product = "whatsapp", messages = new[] { new { id = "wamid." + Guid.NewGuid().ToString("N") } } });
            return;
        }
        await Responder(ctx, 404, new { error = "no existe " + ruta });
    }
    catch (Exception e)
    {
        try { await Responder(ctx, 500, new { error = e.Message }); } catch { }
    }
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
