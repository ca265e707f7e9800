// Stands in for the Omnia REST API (measures, status), the Omnia event API and the DENM service: logs each request it
// takes and answers 2xx; new events get a code, and a GET by event code answers from the events it holds.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace OmniaServer
{
    public static class Program
    {
        /// <summary>Every request taken, as "METHOD path?query body".</summary>
        public static ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public static void Main(string[] args)
        {
            Create(args.Length > 0 ? args[0] : "http://127.0.0.1:5080").Run();
        }

        public static WebApplication Create(string url)
        {
            var events = new ConcurrentDictionary<string, JsonNode>();
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.Urls.Add(url);

            app.Use(async (context, next) =>
            {
                context.Request.EnableBuffering();
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                context.Request.Body.Position = 0;
                var line = $"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} {body}";
                Requests.Enqueue(line);
                Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {line}");
                await next();
            });

            app.MapPost("/api/{assets}/{guid}/measures", () => Results.Ok());
            app.MapPost("/api/{assets}/status", () => Results.Ok());
            app.MapPost("/denm", () => Results.Created());

            app.MapPost("/events/", async (HttpRequest request) =>
            {
                var reports = new List<object>();
                foreach (var evt in JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()).AsArray())
                {
                    var code = (string)evt["EventCode"];
                    if (code == null || !events.ContainsKey(code))
                    {
                        code = $"EVT{Guid.NewGuid():N}".Substring(0, 15).ToUpperInvariant();
                        evt["EventCode"] = code;
                    }

                    events[code] = evt.DeepClone();
                    reports.Add(new { EvtCode = code, EvtTitle = (string)evt["Description"], Errors = Array.Empty<string>() });
                }

                return Results.Ok(reports);
            });

            app.MapGet("/events/{code}", (string code) =>
                events.TryGetValue(code, out var evt) ? Results.Text(new JsonObject { ["Events"] = new JsonArray(evt.DeepClone()) }.ToJsonString(), "application/json") : Results.NotFound());

            return app;
        }
    }
}
