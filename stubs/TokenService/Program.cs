// Stand-in for the product's token service and one protected API, which can't be had here. It
// answers only what Valdenex.Common.HttpClient and examples/ApiClientExample call:
//   POST /connect/token  client_credentials for the one client it is given (--ClientId, --ClientSecret)
//   GET  /api/echo?text= the text and the client its bearer token was issued to
// Start it with: dotnet run --project stubs/TokenService -- --urls http://127.0.0.1:5080 --ClientId example --ClientSecret secret
using System.Collections.Concurrent;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var clientId = app.Configuration["ClientId"] ?? "example";
var clientSecret = app.Configuration["ClientSecret"] ?? "secret";
// Access token -> the client it was issued to; tokens live as long as the process.
var issuedTokens = new ConcurrentDictionary<string, string>();

app.MapPost("/connect/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string? id = form["client_id"];
    string? secret = form["client_secret"];
    if (form["grant_type"] != "client_credentials" || id != clientId || secret != clientSecret)
    {
        return Results.Json(new { error = "invalid_client" }, statusCode: 400);
    }
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    issuedTokens[token] = id;
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
});

app.MapGet("/api/echo", (HttpRequest request, string text) =>
{
    var authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || !issuedTokens.TryGetValue(authorization.Substring(7), out var client))
    {
        return Results.Unauthorized();
    }
    return Results.Json(new { text, client });
});

app.Run();
