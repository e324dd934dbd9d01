// A small working replacement for the app's sync server, which can't be had here. It keeps its
// groups in memory: it creates groups, hands out join codes, joins devices by code, keeps each
// group's sites and returns those changed since a device's last sync, the newest change of a
// domain winning. Start: dotnet run --project stubs/SyncServer -- --urls http://127.0.0.1:5180
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SyncServer
{
    public static class SyncServerApp
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var circles = new Dictionary<string, Circle>();
            var codes = new Dictionary<string, string>();

            app.MapPost("/circles", () =>
            {
                lock (circles)
                {
                    var id = Guid.NewGuid().ToString("N");
                    circles[id] = new Circle();
                    return Results.Ok(new { circleId = id });
                }
            });

            app.MapPost("/circles/{id}/codes", (string id) =>
            {
                lock (circles)
                {
                    if (!circles.ContainsKey(id)) return Results.NotFound();
                    var code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
                    codes[code] = id;
                    return Results.Ok(new { code });
                }
            });

            app.MapPost("/codes/{code}/join", (string code) =>
            {
                lock (circles)
                {
                    string id;
                    return codes.TryGetValue(code, out id) ? Results.Ok(new { circleId = id }) : Results.NotFound();
                }
            });

            // The request's version is the one the device had at its last sync; the reply carries
            // the group's version now and every site changed after the device's.
            app.MapPost("/circles/{id}/sync", (string id, JsonObject request) =>
            {
                lock (circles)
                {
                    Circle circle;
                    if (!circles.TryGetValue(id, out circle)) return Results.NotFound();
                    var since = (long)request["version"];
                    foreach (var site in request["sites"].AsArray())
                    {
                        var domain = ((string)site["domain"]).ToLowerInvariant();
                        Stored stored;
                        if (!circle.Sites.TryGetValue(domain, out stored) || (long)stored.Site["lastModified"] < (long)site["lastModified"])
                        {
                            circle.Sites[domain] = new Stored { Version = ++circle.Version, Site = site.DeepClone() };
                        }
                    }
                    var changed = circle.Sites.Values.Where(s => s.Version > since).Select(s => s.Site.DeepClone()).ToArray();
                    return Results.Ok(new JsonObject { ["version"] = circle.Version, ["sites"] = new JsonArray(changed) });
                }
            });

            return app;
        }

        private class Circle
        {
            public long Version;
            public readonly Dictionary<string, Stored> Sites = new Dictionary<string, Stored>();
        }

        private class Stored
        {
            public long Version;
            public JsonNode Site;
        }
    }
}
