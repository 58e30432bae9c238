// Replaces the salon service's API for running ObvoDex here: the calls the program makes, kept in
// memory. Every call needs "Authorization: Bearer <token>" with the --token it was started with, and
// prints one line: its path and the body it received.
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
string token = app.Configuration["token"] ?? "";
var statuses = new Dictionary<int, JsonObject>();
var payments = new Dictionary<int, JsonObject>();
var responses = new List<JsonNode>();
int nextPaymentId = 1000, nextActivityLogId = 1;

JsonObject Failure(string code, string message) =>
    new() { ["success"] = false, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

void Post(string path, Func<JsonObject, JsonObject> handle) => app.MapPost(path, async (HttpContext context) =>
{
    string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    Console.WriteLine($"{path} {body}");
    if (context.Request.Headers.Authorization.ToString() != $"Bearer {token}")
        return Results.Json(Failure("UNAUTHORISED", "Invalid API token"), statusCode: 401);
    lock (statuses)
        return Results.Json(handle(JsonNode.Parse(body)!.AsObject()));
});

Post("/v1/status/get", req =>
{
    if (!statuses.TryGetValue((int?)req["status_id"] ?? 0, out var status))
        return Failure("NOTFOUND", "Status not found");
    return new() { ["success"] = true, ["status"] = status.DeepClone() };
});

// Creates the status when its id is new, else sets the fields that are given.
Post("/v1/status/update", req =>
{
    var update = req["status"]?.AsObject();
    if ((int?)update?["status_id"] is not int id)
        return Failure("INVALID", "status_id is required");
    if (!statuses.TryGetValue(id, out var status))
        statuses[id] = status = new JsonObject();
    foreach (var (field, value) in update)
        if (value != null)
            status[field] = value.DeepClone();
    return new() { ["success"] = true, ["status"] = status.DeepClone() };
});

Post("/v1/transaction/payment/add", req =>
{
    var added = new JsonArray();
    foreach (var item in req["payments"]?.AsArray() ?? new JsonArray())
    {
        var payment = item!.DeepClone().AsObject();
        payment["payment_id"] = ++nextPaymentId;
        payment["transaction_id"] = req["transaction_id"]?.DeepClone();
        payments[nextPaymentId] = payment;
        added.Add(payment.DeepClone());
    }
    return new() { ["success"] = true, ["transaction_id"] = req["transaction_id"]?.DeepClone(), ["payments"] = added };
});

Post("/v1/transaction/payment/delete", req =>
{
    if (!payments.Remove((int?)req["payment_id"] ?? 0))
        return Failure("NOTFOUND", "Payment not found");
    return new() { ["success"] = true };
});

Post("/v1/activity_log/add", req =>
{
    var log = req["activity_log"]?.DeepClone().AsObject() ?? new JsonObject();
    log["activity_log_id"] = nextActivityLogId++;
    return new() { ["success"] = true, ["activity_log"] = log };
});

// The address to give as response_url: keeps the response that ObvoDex forwards.
Post("/v1/http/response", req =>
{
    responses.Add(req);
    return new() { ["success"] = true };
});

app.Run();
