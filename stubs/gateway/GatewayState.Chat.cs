// Stand-in for the SelvaVia gateway: chat replies streamed as chat events, and where a new chat runs; see Program.cs.
using System.Text.Json.Nodes;

namespace SelvaVia.GatewayStub;

/// <summary>Events produced after a delay, once the request that scheduled them is answered.</summary>
internal sealed record DeferredEvents(int DelayMs, Func<List<(string, JsonNode)>> Produce);

internal sealed partial class GatewayState
{
    private readonly Dictionary<string, (string SessionKey, string Text)> _chatRuns = new(StringComparer.Ordinal);
    private readonly List<DeferredEvents> _deferred = [];
    private List<JsonObject>? _projects;
    private int? _systemStep;

    private void AddChatMethods()
    {
        _projects = [.. Objects(_seed["projects"])];
        _methods["chat.abort"] = ChatAbort;
        _methods["projects.list"] = (_, _) => new JsonObject { ["projects"] = new JsonArray([.. _projects.Select(p => p.DeepClone())]), ["recents"] = new JsonArray() };
        _methods["projects.add"] = ProjectsAdd;
        // Served only when seeded, as gateways without it are served.
        if (_seed["environments"] is JsonArray environments)
            _methods["environments.list"] = (_, _) => EnvironmentsList(environments);
        _methods["fs.listDir"] = (p, _) => ListDir(p);
        _methods["sessions.describe"] = (p, _) => new JsonObject { ["session"] = _sessions.FirstOrDefault(s => Str(s, "key") == Str(p, "key"))?.DeepClone() };
        _methods["sessions.dispatch"] = SessionsDispatch;
    }

    /// <summary>The deferred events scheduled so far; each is taken once.</summary>
    public List<DeferredEvents> TakeDeferred()
    {
        lock (_gate)
        {
            var taken = _deferred.ToList();
            _deferred.Clear();
            return taken;
        }
    }

    public List<(string, JsonNode)> Produce(DeferredEvents deferred)
    {
        lock (_gate) return deferred.Produce();
    }

    /// <summary>
    /// The stand-in has no agent: a message is answered by echoing its text, streamed as a delta with its
    /// first half, then (after the seed's chatReplyMs) the final reply, unless the run was aborted.
    /// </summary>
    private JsonNode ChatSend(JsonObject p, List<(string, JsonNode)> events)
    {
        var session = FindSession(Str(p, "sessionKey"));
        var key = Str(session, "key")!;
        var text = Str(p, "message") ?? "";
        var messages = session["messages"] as JsonArray ?? [];
        session["messages"] = messages;
        messages.Add(new JsonObject { ["id"] = $"msg-{++_sequence}", ["role"] = "user", ["text"] = text, ["timestamp"] = Now() });
        session["updatedAt"] = Now();
        var runId = $"run-{++_sequence}";
        _chatRuns[runId] = (key, text);
        events.Add(("chat", new JsonObject
        {
            ["sessionKey"] = key, ["runId"] = runId, ["state"] = "delta",
            ["deltaText"] = text[..((text.Length + 1) / 2)], ["replace"] = true,
        }));
        _deferred.Add(new DeferredEvents((int?)Long(_seed, "chatReplyMs") ?? 0, () => FinishChat(runId)));
        return new JsonObject { ["ok"] = true, ["runId"] = runId };
    }

    private List<(string, JsonNode)> FinishChat(string runId)
    {
        var events = new List<(string, JsonNode)>();
        if (!_chatRuns.Remove(runId, out var run) || _sessions.FirstOrDefault(s => Str(s, "key") == run.SessionKey) is not { } session)
            return events;
        (session["messages"] as JsonArray)?.Add(new JsonObject { ["id"] = $"msg-{++_sequence}", ["role"] = "assistant", ["text"] = run.Text, ["timestamp"] = Now() });
        session["updatedAt"] = Now();
        events.Add(("chat", new JsonObject
        {
            ["sessionKey"] = run.SessionKey, ["runId"] = runId, ["state"] = "final",
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = run.Text }) },
        }));
        SessionsChanged(events, run.SessionKey, "agent.input.settled");
        return events;
    }

    /// <summary>
    /// The seed's systemAgentSteps, walked as the system agent's setup: a message while no step is shown is answered
    /// with the first, an answer or continue naming the shown step moves to the next (after the last the walk ends),
    /// a cancel ends it. Null when the turn is no part of a walk.
    /// </summary>
    private JsonObject? SystemChatStep(JsonObject p)
    {
        if (_seed["systemAgentSteps"] is not JsonArray { Count: > 0 } steps) return null;
        var answer = p["wizardAnswer"] as JsonObject ?? p["wizardCancel"] as JsonObject;
        if (answer is null)
        {
            if (_systemStep is not null || Str(p, "message") is not { Length: > 0 }) return null;
            _systemStep = 0;
        }
        else
        {
            if (_systemStep is not { } shown || Str(answer, "stepId") != Str(steps[shown] as JsonObject, "id"))
                throw new GatewayError("INVALID_REQUEST", "that step is not shown");
            _systemStep = p["wizardCancel"] is null && shown + 1 < steps.Count ? shown + 1 : null;
        }
        if (_systemStep is not { } next)
            return new JsonObject { ["reply"] = p["wizardCancel"] is null ? "All set." : "Cancelled." };
        var step = (JsonObject)steps[next]!.DeepClone();
        return new JsonObject { ["reply"] = Str(step, "title") ?? "Next step", ["step"] = step };
    }

    /// <summary>Ends the session's running reply (the given run, or any); the reply is not kept.</summary>
    private JsonNode ChatAbort(JsonObject p, List<(string, JsonNode)> events)
    {
        var key = Str(FindSession(Str(p, "sessionKey")), "key");
        var runIds = _chatRuns.Where(run => run.Value.SessionKey == key && (Str(p, "runId") is not { } id || run.Key == id)).Select(run => run.Key).ToList();
        foreach (var runId in runIds)
        {
            _chatRuns.Remove(runId);
            events.Add(("chat", new JsonObject { ["sessionKey"] = key, ["runId"] = runId, ["state"] = "aborted" }));
        }
        return new JsonObject { ["ok"] = true, ["aborted"] = runIds.Count > 0 };
    }

    private JsonNode ProjectsAdd(JsonObject p, List<(string, JsonNode)> events)
    {
        var gitUrl = Str(p, "gitUrl") ?? throw new GatewayError("INVALID_REQUEST", "gitUrl is required");
        var name = gitUrl.TrimEnd('/').Split('/').Last().Replace(".git", "", StringComparison.Ordinal);
        var project = new JsonObject { ["id"] = $"proj-{++_sequence}", ["displayName"] = name, ["repoRoot"] = "/projects/" + name, ["gitUrl"] = gitUrl };
        _projects!.Add(project);
        return project.DeepClone();
    }

    /// <summary>The seed's folders: an object of folder paths, each listing its child folder names.</summary>
    private JsonObject ListDir(JsonObject p)
    {
        var folders = _seed["folders"] as JsonObject ?? new JsonObject();
        var home = Str(_seed, "home") ?? "/";
        var path = Str(p, "path") ?? home;
        if (folders[path] is not JsonArray children) throw new GatewayError("INVALID_REQUEST", $"no folder {path}");
        var parent = folders.Select(pair => pair.Key).FirstOrDefault(key => folders[key] is JsonArray list
            && list.Any(child => (string?)child is { } name && Path.Combine(key, name) == path));
        return new JsonObject
        {
            ["path"] = path, ["parent"] = parent, ["home"] = home,
            ["entries"] = new JsonArray([.. children.Select(child => (JsonNode)new JsonObject { ["name"] = (string?)child, ["path"] = Path.Combine(path, (string?)child ?? "") })]),
        };
    }

    /// <summary>Moves a created session to a connected node; its placement becomes active.</summary>
    private JsonNode SessionsDispatch(JsonObject p, List<(string, JsonNode)> events)
    {
        var session = FindSession(Str(p, "key"));
        var node = _nodes.FirstOrDefault(n => Str(n, "nodeId") == Str(p, "deviceId") && Flag(n, "connected"))
            ?? throw new GatewayError("UNAVAILABLE", "node not connected");
        session["placement"] = new JsonObject { ["state"] = "active", ["deviceId"] = Str(node, "nodeId") };
        SessionsChanged(events, Str(session, "key")!, "dispatch");
        return new JsonObject { ["ok"] = true, ["key"] = Str(session, "key"), ["placement"] = session["placement"]!.DeepClone() };
    }
}
