// Stand-in for the outside uMan (SOAP) and Unikpeople (REST) services, which cannot be had here.
// It is neither service: it answers from a small data file, checks what the clients send, and keeps
// and prints each record it accepts.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace track.stubs
{
    public static class Stubs
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Uman = "http://services.web.umanwork.com/";

        public static readonly ConcurrentQueue<(string companyToken, string stream)> Movements = new();
        public static readonly ConcurrentQueue<JsonObject> Assiduity = new();
        public static readonly ConcurrentQueue<JsonObject> ExtraHours = new();
        public static readonly ConcurrentDictionary<string, DateTime> Tokens = new();

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
            var config = app.Configuration;
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, config["EmployeesFile"])));
            var umanEmployees = data["uman"].AsArray();
            var unikpeopleEmployees = data["unikpeople"].AsArray();

            var uman = app.MapGroup("/uman").AddEndpointFilter(async (context, next) =>
                HasBasic(context.HttpContext.Request, config["Uman:Login"], config["Uman:Password"]) ? await next(context) : Results.Unauthorized());

            uman.MapPost("/EmployeeDataForTA", async (HttpRequest request) =>
            {
                var operation = await ReadSoap(request, "notResignedEmployees");
                string companyToken = (string)operation?.Element("companyToken");
                if (companyToken == null || !int.TryParse((string)operation.Element("numberOfDays"), out int numberOfDays))
                    return Fault("Expected a notResignedEmployees envelope with companyToken and a whole numberOfDays");

                var since = DateTime.Today.AddDays(-numberOfDays);
                var items = umanEmployees
                    .Where(e => companyToken == "" || e["companyToken"]?.ToString() == companyToken)
                    .Where(e => e["resignationDate"] == null || DateTime.ParseExact(e["resignationDate"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture) >= since)
                    .Select(e => new XElement("item", e.AsObject().Where(p => p.Value != null).Select(p => new XElement(p.Key, p.Value.ToString()))));
                return SoapResult(new XElement(Uman + "notResignedEmployeesResponse", new XElement("return", items)));
            });

            uman.MapPost("/DataCollector", async (HttpRequest request) =>
            {
                var operation = await ReadSoap(request, "processStreams");
                var streams = operation?.Element("streams")?.Elements("item").Select(i => i.Value).ToList();
                string companyToken = (string)operation?.Element("companyToken");
                if (streams == null || companyToken == null)
                    return Fault("Expected a processStreams envelope with streams and companyToken");

                string wrong = streams.FirstOrDefault(s => s.Length != 28 || !s.All(char.IsAsciiDigit)
                    || !IsExact(s.Substring(6, 14), "yyyyMMddHHmmss"));
                if (wrong != null)
                    return Fault($"Record '{wrong}' is not 28 digits with a timestamp yyyyMMddHHmmss");

                foreach (string s in streams)
                {
                    Movements.Enqueue((companyToken, s));
                    Console.WriteLine($"uMan movement for {companyToken}: terminal {s[..4]}, action {s[4..6]}, timestamp {s[6..20]}, company {s[20..24]}, employee {s[24..]}");
                }
                return SoapResult(new XElement(Uman + "processStreamsResponse", new XElement("return", streams.Count)));
            });

            app.MapPost("/unikpeople/auth/oauth/token", async (HttpRequest request) =>
            {
                var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
                if (!HasBasic(request, config["Unikpeople:ClientId"], config["Unikpeople:ClientSecret"]) || form == null
                    || form["grant_type"] != "password" || form["username"] != config["Unikpeople:Username"] || form["password"] != config["Unikpeople:Password"])
                    return Results.Json(new { error = "invalid_grant" }, statusCode: 401);

                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                int lifetime = config.GetValue<int>("Unikpeople:TokenLifetimeSeconds");
                Tokens[token] = DateTime.UtcNow.AddSeconds(lifetime);
                return Results.Json(new { access_token = token, token_type = "bearer", refresh_token = (string)null, expires_in = lifetime, scope = "api" });
            });

            var api = app.MapGroup("/unikpeople/api").AddEndpointFilter(async (context, next) =>
            {
                string authorization = context.HttpContext.Request.Headers.Authorization.ToString();
                bool valid = authorization.StartsWith("Bearer ") && Tokens.TryGetValue(authorization[7..], out var expiry) && expiry > DateTime.UtcNow;
                return valid ? await next(context) : Results.Unauthorized();
            });

            api.MapGet("/colaboradores/{codigo_entidade}", (string codigo_entidade) =>
                Results.Json(unikpeopleEmployees.Where(e => e["codigo_entidade"]?.ToString() == codigo_entidade)));

            IResult Keep(string route, JsonArray records, ConcurrentQueue<JsonObject> kept, string codeField, params string[] dateFields)
            {
                for (int i = 0; i < records.Count; i++)
                {
                    string error = Check(records[i] as JsonObject, unikpeopleEmployees, codeField, dateFields);
                    if (error != null)
                        return Results.Text($"Record {i}: {error}", statusCode: 400);
                }

                foreach (JsonObject record in records)
                {
                    kept.Enqueue(record);
                    Console.WriteLine($"Unikpeople {route}: {record.ToJsonString()}");
                }
                return Results.Json(new { count = records.Count });
            }

            api.MapPost("/assiduidade", (JsonArray records) => Keep("assiduidade", records, Assiduity, "codigo", "data_inicio", "data_fim"));
            api.MapPost("/horas-extra", (JsonArray records) => Keep("horas-extra", records, ExtraHours, "tipo", "data_inicio"));
            return app;
        }

        private static bool HasBasic(HttpRequest request, string user, string password)
        {
            return request.Headers.Authorization.ToString() == "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{user}:{password}"));
        }

        private static async Task<XElement> ReadSoap(HttpRequest request, string operation)
        {
            try
            {
                var envelope = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync());
                return envelope.Root?.Element(Soap + "Body")?.Element(Uman + operation);
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private static IResult SoapResult(XElement body, int statusCode = 200)
        {
            var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", Soap),
                new XAttribute(XNamespace.Xmlns + "ns2", Uman), new XElement(Soap + "Body", body));
            return Results.Content(envelope.ToString(), "text/xml; charset=utf-8", statusCode: statusCode);
        }

        private static IResult Fault(string message)
        {
            return SoapResult(new XElement(Soap + "Fault", new XElement("faultcode", "soapenv:Client"), new XElement("faultstring", message)), 500);
        }

        private static string Check(JsonObject record, JsonArray employees, string codeField, string[] dateFields)
        {
            string Value(string field) => record?[field]?.ToString();
            if (!employees.Any(e => e["codigo_entidade"]?.ToString() == Value("codigo_entidade") && e["num_funcionario"]?.ToString() == Value("num_funcionario")))
                return "codigo_entidade and num_funcionario name no employee";
            if (string.IsNullOrEmpty(Value(codeField)))
                return $"{codeField} is missing";
            string badDate = dateFields.FirstOrDefault(f => !IsExact(Value(f), "yyyy-MM-dd"));
            if (badDate != null)
                return $"{badDate} is not yyyy-MM-dd";
            string badTime = new[] { "hora_inicio", "hora_fim" }.FirstOrDefault(f => !string.IsNullOrEmpty(Value(f)) && !IsExact(Value(f), "HH:mm"));
            return badTime == null ? null : $"{badTime} is not HH:mm";
        }

        private static bool IsExact(string text, string format)
        {
            return DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        }
    }
}
