// GalmeRel.StubServer: a local stand-in for the outside servers GalmeRel calls, for runs on this
// machine (start it, then set GALMEREL_SERVER_URL=http://127.0.0.1:<port>; see README.md). It
// serves the paths the program's services request, each answer worked out from the request:
//   ARES      GET  /ekonomicke-subjekty-v-be/rest/ekonomicke-subjekty/{ico}  record from data/ares.json, else 404
//   ČNB       GET  /cnbapi/exrates/daily?date=yyyy-MM-dd                      list in force that day, from data/cnb.json
//   EET       POST /eet/services/EETServiceSOAP/v4                            see EetBrana.cs
//   licence   POST /new/api/apps/galmerel/activate                            always refuses
//   ads       GET  /new/api/apps/galmerel/ads, /img/{file}; POST .../ads/{id}/click   from data/ads.json
//   update    GET  /new/api/apps/galmerel/version, /new/downloads/{file}     from --update:version and --update:zip
//   reports   POST /new/api/apps/galmerel/error                               accepted when it carries a message
// Options (command line or configuration): --port N (0 = any free port), --update:version X.Y.Z,
// --update:zip PATH, --update:changelog TEXT.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalmeRel.Stubs;

public static class StubServer
{
    public static void Main(string[] args) => Start(args).WaitForShutdown();

    /// <summary>Starts the server on 127.0.0.1 and returns it running; its address is in <c>Urls</c>.</summary>
    public static WebApplication Start(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["port"] ?? "5080"}");
        var app = builder.Build();
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        JsonNode Nacti(string soubor) => JsonNode.Parse(File.ReadAllText(Path.Combine(data, soubor)))!;
        string Zaklad(HttpRequest r) => $"{r.Scheme}://{r.Host}";

        app.MapGet("/ekonomicke-subjekty-v-be/rest/ekonomicke-subjekty/{ico}", (string ico) =>
        {
            if (ico.Length != 8 || !ico.All(char.IsAsciiDigit))
                return Results.BadRequest(new { popis = "IČO musí mít 8 číslic." });
            var subjekt = Nacti("ares.json").AsArray().FirstOrDefault(s => (string?)s!["ico"] == ico);
            return subjekt is null ? Results.NotFound(new { popis = $"Subjekt s IČO {ico} nenalezen." }) : Results.Json(subjekt);
        });

        app.MapGet("/cnbapi/exrates/daily", (string? date) =>
        {
            var den = DateTime.Today;
            if (date is not null && !DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out den))
                return Results.BadRequest(new { description = "Datum musí mít tvar yyyy-MM-dd." });
            // The list in force on a day is the last one declared on or before it (none on weekends).
            var vyhlaseni = Nacti("cnb.json").AsObject()
                .Where(d => string.CompareOrdinal(d.Key, den.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) <= 0)
                .OrderBy(d => d.Key, StringComparer.Ordinal).LastOrDefault();
            var kurzy = (vyhlaseni.Value?.AsArray() ?? []).Select(k => new
            {
                validFor = vyhlaseni.Key, amount = (int)k!["amount"]!, currencyCode = (string)k["currencyCode"]!, rate = (decimal)k["rate"]!,
            });
            return Results.Json(new { rates = kurzy });
        });

        app.MapPost("/eet/services/EETServiceSOAP/v4", async (HttpContext ctx) =>
        {
            var xml = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            ctx.Response.Headers["X-Global-Transaction-Id"] = Guid.NewGuid().ToString("N");
            return Results.Text(EetBrana.Odpovedet(xml), "text/xml; charset=utf-8");
        });

        app.MapPost("/new/api/apps/galmerel/activate", async (HttpRequest r) =>
        {
            string? email = null;
            try { email = (await JsonNode.ParseAsync(r.Body))?["email"]?.GetValue<string>(); } catch (JsonException) { }
            // No licence is ever found: the program's licence check stays in force.
            return string.IsNullOrWhiteSpace(email)
                ? Results.Json(new { success = false, error = "Chybí e-mail." }, statusCode: 400)
                : Results.Json(new { success = false, error = $"Licence pro {email} nebyla nalezena." }, statusCode: 404);
        });

        var kliknuti = new ConcurrentDictionary<int, int>();
        app.MapGet("/new/api/apps/galmerel/ads", (HttpRequest r) =>
        {
            var payload = Nacti("ads.json");
            foreach (var ad in payload["ads"]!.AsArray())
                ad!["imageUrl"] = $"{Zaklad(r)}/img/{ad["imageUrl"]}";
            return Results.Text(payload.ToJsonString(), "application/json");
        });
        app.MapGet("/img/{file}", (string file) =>
        {
            var cesta = Path.Combine(data, "img", Path.GetFileName(file));
            return File.Exists(cesta) ? Results.File(cesta, "image/png") : Results.NotFound();
        });
        app.MapPost("/new/api/apps/galmerel/ads/{id:int}/click", (int id) =>
        {
            if (!Nacti("ads.json")["ads"]!.AsArray().Any(a => (int)a!["id"]! == id)) return Results.NotFound();
            app.Logger.LogInformation("Ad {Id}: click {Count}", id, kliknuti.AddOrUpdate(id, 1, (_, n) => n + 1));
            return Results.NoContent();
        });

        var verze = app.Configuration["update:version"] ?? "";
        var zip = app.Configuration["update:zip"];
        app.MapGet("/new/api/apps/galmerel/version", () => zip is null
            ? Results.Json(new { version = "" })
            : Results.Json(new { version = verze, url = "/downloads/" + Path.GetFileName(zip), changelog = app.Configuration["update:changelog"] ?? "", mandatory = false }));
        app.MapGet("/new/downloads/{file}", (string file) =>
            zip is not null && file == Path.GetFileName(zip) && File.Exists(zip) ? Results.File(zip, "application/zip") : Results.NotFound());

        app.MapPost("/new/api/apps/galmerel/error", async (HttpRequest r) =>
        {
            JsonNode? report = null;
            try { report = await JsonNode.ParseAsync(r.Body); } catch (JsonException) { }
            var zprava = report?["message"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(zprava)) return Results.BadRequest();
            app.Logger.LogInformation("Report {Version} ({Url}): {Message}", report!["appVersion"], report["url"], zprava);
            return Results.NoContent();
        });

        app.Start();
        return app;
    }
}
