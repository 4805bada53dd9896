// Stand-in for the Platega payment API, which these machines cannot reach. It is a billing stand-in: it keeps the
// transactions the shop creates and always answers them unpaid (PENDING); it never confirms a payment. A confirmed
// payment reaches the server only through a test's own call of the server's /payment/callback.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs;

public class Platega
{
    private readonly string _merchantId, _secret;
    private readonly ConcurrentDictionary<string, object> _transactions = new();

    public Platega(string merchantId, string secret)
    {
        _merchantId = merchantId;
        _secret = secret;
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/transaction/process", async (HttpRequest request) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            var body = await request.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            string id = Guid.NewGuid().ToString();
            _transactions[id] = new { id, status = "PENDING", paymentDetails = body.GetProperty("paymentDetails"), payload = body.GetProperty("payload").GetString() };
            return Results.Json(new { transactionId = id, redirect = $"{request.Scheme}://{request.Host}/pay/{id}", status = "PENDING" });
        });
        app.MapGet("/transaction/{id}", (string id, HttpRequest request) =>
            !Authorized(request) ? Results.Unauthorized() :
            _transactions.TryGetValue(id, out object transaction) ? Results.Json(transaction) : Results.NotFound());
    }

    private bool Authorized(HttpRequest request) =>
        request.Headers["X-MerchantId"] == _merchantId && request.Headers["X-Secret"] == _secret;
}
