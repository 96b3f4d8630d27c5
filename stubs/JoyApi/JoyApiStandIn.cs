// Stand-in for the backend ("Joy" API), a sign-in service that is not rebuilt here: a small HTTP
// server on a loopback address, in memory. It registers organisations and people, signs people in
// with a password (or, for a person registered without one, with the clinical system's word), and
// issues unsigned JWTs carrying an "email" claim, the only tokens it accepts. Insights per patient
// and the saved services come from a JSON file, read on every request; analytics events are recorded.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace JoyApi;

public sealed class JoyApiStandIn(string address, string dataFile) : IDisposable
{
    private record Person(string Id, string Email, string Password);

    private readonly HttpListener _listener = new();
    private readonly object _lock = new();
    private readonly Dictionary<string, string> _organizations = new();
    private readonly Dictionary<string, Person> _people = new();
    private readonly HashSet<string> _tokens = new();

    /// <summary>
    /// Every request the stand-in has answered, as "METHOD /path".
    /// </summary>
    public List<string> Requests { get; } = new();
    public List<JsonNode> Events { get; } = new();

    public void Start()
    {
        _listener.Prefixes.Add(address);
        _listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var text = new StreamReader(request.InputStream).ReadToEnd();
        var body = string.IsNullOrEmpty(text) ? new JsonObject() : JsonNode.Parse(text);
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        var bearer = request.Headers["Authorization"]?.Replace("Bearer ", "");
        (int status, JsonNode answer) result;
        lock (_lock)
        {
            Requests.Add($"{request.HttpMethod} {path}");
            result = Route(request.HttpMethod, path, request.QueryString, bearer, body);
        }
        context.Response.StatusCode = result.status;
        if (result.answer != null)
        {
            var bytes = Encoding.UTF8.GetBytes(result.answer.ToJsonString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
        }
        context.Response.Close();
    }

    private (int, JsonNode) Route(string method, string path, NameValueCollection query, string bearer, JsonNode body)
    {
        var key = $"{body["system"] ?? query["system"]}/{body["organization_id"] ?? query["organization_id"]}/{body["identifier"] ?? query["identifier"]}";
        _people.TryGetValue(key, out var person);
        switch (method, path)
        {
            case ("POST", "/organizations"):
                var code = (string)body["code"] ?? "";
                if (!_organizations.TryGetValue(code, out var id))
                    _organizations[code] = id = Guid.NewGuid().ToString();
                return (200, new JsonObject { ["id"] = id });
            case ("GET", "/people"):
                return person == null ? (404, null) : (200, new JsonObject { ["id"] = person.Id });
            case ("POST", "/people"):
                if (person != null) return (409, null);
                var details = body["person"];
                person = _people[key] = new Person(Guid.NewGuid().ToString(), (string)details?["email"], (string)details?["password"]);
                return (200, IssueToken(person));
            case ("POST", "/sign_in"):
                return person?.Password != null && person.Password == (string)body["password"] ? (200, IssueToken(person)) : (401, null);
            case ("POST", "/sign_in_with_token"):
                return person != null && person.Password == null ? (200, IssueToken(person)) : (401, null);
        }
        if (bearer == null || !_tokens.Contains(bearer)) return (401, null);
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        switch (method, path)
        {
            case ("GET", "/saved_services"):
                return (200, data["saved_services"]?.DeepClone() ?? new JsonArray());
            case ("POST", "/events"):
                Events.Add(body);
                return (204, null);
            case ("GET", _) when path.StartsWith("/insights/"):
                var insights = data["insights"]?[path["/insights/".Length..]];
                return insights == null ? (404, null) : (200, insights.DeepClone());
        }
        return (404, null);
    }

    private JsonObject IssueToken(Person person)
    {
        static string Encode(JsonNode part) => Convert.ToBase64String(Encoding.UTF8.GetBytes(part.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var token = Encode(new JsonObject { ["alg"] = "none", ["typ"] = "JWT" }) + "." +
                    Encode(new JsonObject { ["sub"] = person.Id, ["email"] = person.Email, ["jti"] = Guid.NewGuid().ToString() }) + ".";
        _tokens.Add(token);
        return new JsonObject { ["token"] = token };
    }

    public void Dispose() => _listener.Close();
}
