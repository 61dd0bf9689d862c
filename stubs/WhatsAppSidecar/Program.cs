// Stand-in for the WhatsApp sidecar process (drabeno-wa-sidecar.exe) as 026's WhatsAppSidecarSupervisor runs it:
// point WhatsApp:Sidecar:NodePath at dotnet and WhatsApp:Sidecar:ScriptPath at this project's built WhatsAppSidecar.dll.
// It reads the one config line the launcher writes on stdin ({Token, DataDirectory, Key}), serves on loopback
// (WhatsAppSidecar:Urls, default a free port), answers `READY {"port":N}` on stdout and exits when stdin closes.
// The stub-only routes (/stub/*) take no bearer: POST /stub/scan links the phone, POST /stub/inbound queues a
// customer's message, GET /stub/conversations shows every chat with what the program asked it to send.
using System.Text.Json;
using Drabeno.Stubs.WhatsAppSidecar;
using Microsoft.Extensions.Configuration;

var config = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
var line = Console.In.ReadLine();
var token = string.IsNullOrWhiteSpace(line) ? null : JsonDocument.Parse(line).RootElement.GetProperty("Token").GetString();
await using var server = await WhatsAppSidecarServer.StartAsync(config["WhatsAppSidecar:Urls"] ?? "http://127.0.0.1:0", token);
Console.WriteLine("READY " + JsonSerializer.Serialize(new { port = new Uri(server.BaseUrl).Port }));
// The supervisor stops the sidecar by closing its stdin.
while (await Console.In.ReadLineAsync() is not null) { }
