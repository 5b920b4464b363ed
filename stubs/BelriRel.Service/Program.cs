// STAND-IN for the BELRIREL VPN service. It serves the control pipe BelriRel.V3.Control the way the
// desktop client's ControlPipeClient expects (one JSON line in, one JSON line out per connection, id and
// version echoed), checks connect payloads and keeps the service state in memory. It makes no tunnel and
// changes no route: it stands in for the Windows service and its network device.
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

const string PipeName = "BelriRel.V3.Control";
var sync = new object();
ulong revision = 0;
var state = StoppedState(string.Empty);

// The next instance is made before the connected one is served, so the pipe never goes away between clients.
var pipe = NewPipe();
Console.WriteLine($"BELRIREL service stand-in listening on {PipeName}.");
while (true)
{
    await pipe.WaitForConnectionAsync();
    var connected = pipe;
    pipe = NewPipe();
    _ = ServeAsync(connected);
}

NamedPipeServerStream NewPipe() => new(PipeName, PipeDirection.InOut,
    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

async Task ServeAsync(NamedPipeServerStream pipe)
{
    await using (pipe)
    {
        try
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            var line = await reader.ReadLineAsync();
            if (string.IsNullOrWhiteSpace(line)) return;
            await writer.WriteLineAsync(Handle(line).ToJsonString());
        }
        catch (IOException exception)
        {
            Console.Error.WriteLine("Control connection failed: " + exception.Message);
        }
    }
}

JsonObject Handle(string line)
{
    JsonObject? request = null;
    var response = new JsonObject();
    try
    {
        request = JsonNode.Parse(line) as JsonObject ?? throw new InvalidDataException("Некорректная команда.");
        lock (sync)
        {
            state = (string?)request["method"] switch
            {
                "state" => state,
                "connect" => Connect(request["connect"] as JsonObject ?? throw new InvalidDataException("Нет профиля для подключения.")),
                "disconnect" => StoppedState(string.Empty),
                "network_changed" => WithNotice($"Сеть изменилась, интерфейс: {(string?)request["uplinkId"]}"),
                var other => throw new InvalidDataException($"Неизвестная команда: {other}.")
            };
            response["ok"] = true;
            response["state"] = state.DeepClone();
        }
    }
    catch (Exception exception) when (exception is InvalidDataException or System.Text.Json.JsonException or InvalidOperationException or FormatException)
    {
        response["ok"] = false;
        response["error"] = exception.Message;
    }
    response["id"] = request?["id"]?.DeepClone() ?? string.Empty;
    response["version"] = request?["version"]?.DeepClone() ?? 1;
    return response;
}

JsonObject Connect(JsonObject payload)
{
    var mode = (string?)payload["mode"] ?? "awg";
    var config = (string?)payload["config"] ?? string.Empty;
    if (mode == "awg" && (!config.Contains("[Interface]", StringComparison.OrdinalIgnoreCase) || !config.Contains("[Peer]", StringComparison.OrdinalIgnoreCase)))
        throw new InvalidDataException("Конфиг AmneziaWG должен содержать разделы [Interface] и [Peer].");
    if (mode == "qwdtt" && JsonNode.Parse(config) is not JsonObject)
        throw new InvalidDataException("Профиль Обхода БС повреждён.");
    if (mode is not ("awg" or "qwdtt"))
        throw new InvalidDataException($"Неизвестный режим подключения: {mode}.");

    var routes = (payload["smartRoutes"] as JsonArray)?.Count ?? 0;
    var apps = (payload["splitApps"] as JsonArray)?.Count ?? 0;
    var mtu = (int?)payload["mtu"] ?? 1280;
    return new JsonObject
    {
        ["revision"] = ++revision,
        ["desiredConnected"] = true,
        ["phase"] = "connected",
        ["profile"] = new JsonObject { ["id"] = (string?)payload["profileId"], ["name"] = (string?)payload["name"] },
        ["lastError"] = string.Empty,
        ["notice"] = string.Empty,
        ["health"] = new JsonObject
        {
            ["healthy"] = true,
            ["interfaceUp"] = true,
            ["mtu"] = mtu,
            ["mtuStatus"] = "ok",
            ["detail"] = $"Режим {mode}, MTU {mtu}, маршрутов: {routes}, приложений: {apps}",
        },
    };
}

JsonObject StoppedState(string notice) => new()
{
    ["revision"] = ++revision,
    ["desiredConnected"] = false,
    ["phase"] = "stopped",
    ["profile"] = new JsonObject { ["id"] = string.Empty, ["name"] = string.Empty },
    ["lastError"] = string.Empty,
    ["notice"] = notice,
    ["health"] = new JsonObject { ["detail"] = string.Empty },
};

JsonObject WithNotice(string notice)
{
    var next = (JsonObject)state.DeepClone();
    next["revision"] = ++revision;
    next["notice"] = notice;
    return next;
}
