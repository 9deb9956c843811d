// Stand-in for the Windows Agent (another program): it serves the agent pipe that the analytics
// process (part 004) connects to, sends it the configuration of a JSON file, then one command per
// line from its arguments and standard input, and prints what the process replies.
//
//   sample cpu=95 memory=40 wifi=Connected ssid=Home quality=70 internet=Connected
//   notifications [hours back, default 24]   -> the notifications of that range
//   shutdown                                 -> the process tells its clients to exit
//   configure <file>                         -> sends another configuration
using System.Globalization;
using Microsoft.Extensions.Logging.Abstractions;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.IO.NamedPipeTools;
using BelneVan.Adem.Agents.SelfServe;
using BelneVan.Adem.Agents.SelfServe.Contracts;
using BelneVan.Adem.Agents.SelfServe.Models;

// Waits for a single client on the pipe through Basic.AcceptClient, passing AgentReplies as the
// handler for calls that come back, then runs the configuration command and every later command
// strictly one after another. A command that throws is reported on standard error and the loop
// goes on. An unknown command is reported without the "sent" line.
const string PipeName = "DEM-Windows-Agent";

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: WindowsAgent.exe <configuration.json> [command ...]  (more commands on standard input)");
    return 2;
}

Console.WriteLine($"Windows Agent stand-in waits for the analytics process on pipe '{PipeName}'...");
using var outbound = await Basic.AcceptClient<IWindowsAgent, IAnalyticsForWindowsAgent>(
    NullLogger.Instance, "Windows-Agent", PipeName, () => new AgentReplies(), CancellationToken.None);
Console.WriteLine("Analytics process connected.");

await Execute($"configure {args[0]}");
foreach (var command in args.Skip(1))
{
    await Execute(command);
}

string? line;
while ((line = Console.ReadLine()) != null)
{
    await Execute(line);
}

// Leaves time for the last replies before the pipe closes.
await Task.Delay(TimeSpan.FromSeconds(2));
return 0;

async Task Execute(string line)
{
    var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        return;
    }

    try
    {
        switch (words[0])
        {
            case "configure":
                using (var file = File.OpenRead(words[1]))
                {
                    var configuration = await JsonTools.Deserialise<SelfServeConfiguration>(file, CancellationToken.None)
                                        ?? throw new InvalidDataException($"No configuration in '{words[1]}'.");
                    await outbound.Invoke(agent => agent.Configure(configuration), CancellationToken.None);
                }
                break;
            case "sample":
                var values = words.Skip(1).Select(w => w.Split('=')).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
                string Value(string key, string fallback) => values.TryGetValue(key, out var v) ? v : fallback;
                var sample = new AnalyticSample(
                    DateTime.UtcNow,
                    int.Parse(Value("cpu", "10"), CultureInfo.InvariantCulture),
                    int.Parse(Value("memory", "30"), CultureInfo.InvariantCulture),
                    (ConnectionStateType)Enum.Parse(typeof(ConnectionStateType), Value("wifi", "Connected"), true),
                    Value("ssid", "Office"),
                    int.Parse(Value("quality", "75"), CultureInfo.InvariantCulture),
                    (ConnectionStateType)Enum.Parse(typeof(ConnectionStateType), Value("internet", "Connected"), true));
                await outbound.Invoke(agent => agent.Analyse(sample), CancellationToken.None);
                break;
            case "notifications":
                var hours = words.Length > 1 ? double.Parse(words[1], CultureInfo.InvariantCulture) : 24;
                var request = new NotificationRequest(Guid.NewGuid().ToString(), DateTime.UtcNow.AddHours(-hours), DateTime.UtcNow);
                await outbound.Invoke(agent => agent.RetrieveNotifications(request), CancellationToken.None);
                break;
            case "shutdown":
                await outbound.Invoke(agent => agent.ShutDown(new ShutDownRequest("requested by the Windows Agent")), CancellationToken.None);
                break;
            default:
                Console.Error.WriteLine($"unknown command '{words[0]}'");
                return;
        }
        Console.WriteLine($"sent: {line}");
    }
    catch (Exception e)
    {
        Console.Error.WriteLine($"failed: {line}: {e.Message}");
    }
}

internal sealed class AgentReplies : IWindowsAgent
{
    public Task ReplyNotificationRequest(NotificationResponse response)
    {
        Console.WriteLine($"reply to {response.RequestId}: {response.Notification.Length} notification(s)");
        foreach (var n in response.Notification)
        {
            Console.WriteLine($"  {n.Timestamp:O} {n.Type} [{n.Disposition}] {n.Uuid}: {n.Message}");
        }
        return Task.CompletedTask;
    }
}
