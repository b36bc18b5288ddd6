// Stand-in for the cloud gateway (hosts.md §5, stubs.md): a plain ASP.NET Core app on 127.0.0.1 serving
// WS /client, WS /session/data, GET /health, /agent.json, /agent.apk, /team-key and POST /enroll/mint
// from an in-memory model seeded from a JSON file. Not part of the program.
//
//   dotnet run --project stubs/cloud-gateway -- [--seed FILE] [--urls http://127.0.0.1:8700] [--work DIR]
//                                               [--adbd HOST:PORT] [--agent HOST:PORT] [--pairing HOST:PORT]
using System.Text.Json;
using System.Text.Json.Nodes;
using UndergroundTool2.Stubs.CloudGateway;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:8700");
builder.Logging.AddFilter("Microsoft", LogLevel.Warning).AddSimpleConsole(options => options.SingleLine = true);

var seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var work = Path.GetFullPath(builder.Configuration["work"] ?? Path.Combine(Path.GetTempPath(), "undergroundtool2-cloud-gateway"));
var model = Model.Load(seedPath);
foreach (var device in model.Devices)
{
    device.Adbd = builder.Configuration["adbd"] ?? device.Adbd;
    device.Agent = builder.Configuration["agent"] ?? device.Agent;
    device.Pairing = builder.Configuration["pairing"] ?? device.Pairing;
}

var app = builder.Build();
var gateway = new Gateway(model, app.Services.GetRequiredService<ILogger<Gateway>>());
var artifacts = new Artifacts(work, app.Logger);
artifacts.BuildAgentApk(model.AgentVersion);
if (model.TeamKey)
{
    artifacts.MakeTeamKeyOnce();
}
app.Logger.LogInformation("Seeded from {Seed}: {Users} users, {Groups} groups, {Devices} devices", seedPath,
    model.Users.Count, model.Groups.Count, model.Devices.Count);

app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });

app.Map("/client", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await new ControlConnection(gateway, socket).RunAsync();
});

app.Map("/session/data", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await gateway.AttachAsync(socket);
});

app.MapGet("/health", () => Results.Json(new { status = "ok", protocolVersion = 1, serverTime = DateTimeOffset.UtcNow }));

app.MapGet("/agent.json", () => Results.Json(new { version = model.AgentVersion }));

app.MapGet("/agent.apk", () => Results.File(artifacts.AgentApk, "application/vnd.android.package-archive", "agent.apk"));

app.MapGet("/team-key", (HttpContext context) =>
    BearerOf(context) is null ? Results.Unauthorized()
    : model.TeamKey ? Results.File(artifacts.TeamKey, "application/x-pem-file")
    : Results.NotFound());

app.MapPost("/enroll/mint", async (HttpContext context) =>
{
    if (BearerOf(context) is not { } user)
    {
        return Results.Unauthorized();
    }
    JsonNode? request;
    try
    {
        request = await JsonNode.ParseAsync(context.Request.Body);
    }
    catch (JsonException)
    {
        return Results.BadRequest("The body must be a JSON enrollment request.");
    }
    var name = request.Text("name")?.Trim();
    var groupId = request.GuidOf("groupId");
    var deviceId = request.Text("deviceId");
    Enrollment enrollment;
    lock (model.Gate)
    {
        if (string.IsNullOrEmpty(name)
            || (groupId is not null && (model.GroupById(groupId) is not { } group || !model.Sees(user, group)))
            || (deviceId is not null && !model.Devices.Any(device => device.DeviceId == deviceId && model.Sees(user, device))))
        {
            return Results.BadRequest("An enrollment needs a name, and any group or device it names must be one you can see.");
        }
        enrollment = new Enrollment(Model.NewSecret("en_"), name, groupId, request?["consentPolicy"]?.DeepClone(), deviceId,
            user.UserId, DateTimeOffset.UtcNow.AddDays(1));
        model.Enrollments[enrollment.Token] = enrollment;
    }
    app.Logger.LogInformation("{User} minted an enrollment for {Name}", user.Name, name);
    return Results.Json(new { token = enrollment.Token, url = $"{context.Request.Scheme}://{context.Request.Host}/e/{enrollment.Token}", expiresAt = enrollment.ExpiresAt });
});

// Where an enrollment link leads: what it was minted for, while it lasts.
app.MapGet("/e/{token}", (string token) =>
{
    lock (model.Gate)
    {
        return model.Enrollments.GetValueOrDefault(token) is { } enrollment && enrollment.ExpiresAt > DateTimeOffset.UtcNow
            ? Results.Json(new { name = enrollment.Name, groupId = enrollment.GroupId, deviceId = enrollment.DeviceId, consentPolicy = enrollment.ConsentPolicy, expiresAt = enrollment.ExpiresAt })
            : Results.NotFound();
    }
});

// Devices come and go as the device stand-in starts and stops: probe their ports and push what changed.
_ = Task.Run(async () =>
{
    while (true)
    {
        Device[] devices;
        lock (model.Gate)
        {
            devices = model.Devices.ToArray();
        }
        foreach (var device in devices)
        {
            if (await model.ProbeAsync(device))
            {
                var outbox = new Gateway.Outbox();
                lock (model.Gate)
                {
                    gateway.PushDevice(device, outbox);
                }
                await outbox.SendAsync();
            }
        }
        await Task.Delay(TimeSpan.FromSeconds(5));
    }
});

app.Run();

User? BearerOf(HttpContext context)
{
    var header = context.Request.Headers.Authorization.ToString();
    lock (model.Gate)
    {
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? model.UserByToken(header[7..].Trim()) : null;
    }
}
