// Stand-in for the SelvaVia gateway: the in-memory state its methods read and change; see Program.cs.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SelvaVia.GatewayStub;

/// <summary>The stand-in's in-memory state and the methods that read and change it.</summary>
internal sealed partial class GatewayState
{
    private static readonly string[] DefaultScopes =
        ["operator.read", "operator.write", "operator.admin", "operator.approvals", "operator.pairing", "operator.sessions.write"];

    private readonly object _gate = new();
    private readonly JsonObject _seed;
    private readonly List<JsonObject> _cronJobs = [];
    private readonly List<JsonObject> _cronRuns = [];
    private readonly List<JsonObject> _sessions = [];
    private readonly List<JsonObject> _nodes = [];
    private readonly List<JsonObject> _questions = [];
    private readonly List<JsonObject> _taskSuggestions = [];
    private readonly List<JsonObject> _nodePairRequests = [];
    private readonly List<JsonObject> _devicePairRequests = [];
    private readonly List<JsonObject> _pairedDevices = [];
    private readonly List<JsonObject> _approvals = [];
    private readonly List<JsonObject> _worktrees = [];
    private readonly Dictionary<string, List<JsonObject>> _checkpoints = [];
    private readonly JsonObject _boards;
    private readonly JsonObject _progressCards;
    private readonly Dictionary<string, (string SessionKey, string Widget, int Revision)> _viewTickets = [];
    private readonly List<JsonObject> _systemChat = [];
    private readonly Dictionary<string, JsonObject> _providerAuth = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Provider, string Option, JsonArray Steps, int Index)> _wizards = new(StringComparer.Ordinal);
    private JsonObject _config;
    private long _sequence;

    private readonly Dictionary<string, Func<JsonObject, List<(string, JsonNode)>, JsonNode?>> _methods;

    public GatewayState(JsonObject seed)
    {
        _seed = seed;
        _cronJobs.AddRange(Objects(seed["cronJobs"]));
        _sessions.AddRange(Objects(seed["sessions"]));
        foreach (var session in _sessions) session["sessionId"] ??= $"sess-{++_sequence}";
        _nodes.AddRange(Objects(seed["nodes"]));
        _questions.AddRange(Objects(seed["questions"]));
        _taskSuggestions.AddRange(Objects(seed["taskSuggestions"]));
        _nodePairRequests.AddRange(Objects(seed["nodePairRequests"]));
        _devicePairRequests.AddRange(Objects(seed["devicePairRequests"]));
        foreach (var approval in Objects(seed["approvals"]))
        {
            approval["createdAtMs"] ??= Now();
            approval["expiresAtMs"] ??= Now() + 600_000;
            _approvals.Add(approval);
        }
        _boards = seed["boards"]?.DeepClone() as JsonObject ?? new JsonObject();
        _progressCards = seed["progressCards"]?.DeepClone() as JsonObject ?? new JsonObject();
        _config = seed["config"]?.DeepClone() as JsonObject ?? new JsonObject();
        _themes.AddRange(Objects(seed["themes"]));
        _currentTheme = (string?)seed["currentTheme"];
        _prefs = seed["prefs"]?.DeepClone() as JsonObject ?? new JsonObject();
        foreach (var provider in Objects(seed["modelProviders"]))
            if (Str(provider, "authStatus") is { } authStatus) _providerAuth[Str(provider, "provider")!] = LapsedAuth(provider, authStatus);
        _methods = new(StringComparer.Ordinal)
        {
            ["cron.list"] = (p, _) => CronList(p),
            ["cron.status"] = (_, _) => CronStatus(),
            ["cron.get"] = (p, _) => FindJob(p).DeepClone(),
            ["cron.add"] = CronAdd,
            ["cron.update"] = CronUpdate,
            ["cron.remove"] = CronRemove,
            ["cron.run"] = CronRun,
            ["cron.runs"] = (p, _) => CronRuns(p),
            ["sessions.list"] = (p, _) => SessionsList(p),
            ["sessions.search"] = (p, _) => SessionsSearch(p),
            ["sessions.patch"] = SessionsPatch,
            ["sessions.create"] = SessionsCreate,
            ["sessions.reset"] = SessionsReset,
            ["sessions.delete"] = SessionsDelete,
            ["sessions.compact"] = SessionsCompact,
            ["sessions.checkpoints.list"] = (p, _) => new JsonObject
            {
                ["checkpoints"] = new JsonArray([.. Checkpoints(FindSession(Str(p, "key"))).Select(c => (JsonNode)new JsonObject { ["id"] = Str(c, "id"), ["createdAt"] = Long(c, "createdAt") })]),
            },
            ["sessions.checkpoints.restore"] = CheckpointRestore,
            ["worktrees.list"] = (_, _) => new JsonObject { ["worktrees"] = new JsonArray([.. _worktrees.Select(w => w.DeepClone())]) },
            ["worktrees.create"] = (p, _) => WorktreeCreate(p),
            ["worktrees.remove"] = (p, _) => WorktreeRemove(p),
            ["worktrees.restore"] = (p, _) => WorktreeRestore(p),
            ["worktrees.gc"] = (p, _) => WorktreeGc(p),
            ["worktrees.branches"] = (p, _) => WorktreeBranches(p),
            ["sessions.usage"] = (p, _) => SessionsUsage(p),
            ["chat.history"] = (p, _) => ChatHistory(p),
            ["chat.message.get"] = (p, _) => new JsonObject
            {
                ["message"] = Objects(FindSession(Str(p, "sessionKey"))["messages"]).FirstOrDefault(m => Str(m, "id") == Str(p, "messageId"))
                    ?? throw new GatewayError("NOT_FOUND", "no such message"),
            },
            ["chat.send"] = ChatSend,
            ["selvavia.chat"] = (p, _) => SystemChat(p),
            ["selvavia.chat.history"] = (p, _) => SystemChatHistory(p),
            ["usage.status"] = (_, _) => new JsonObject { ["updatedAt"] = Now(), ["providers"] = Seeded("providers") },
            ["node.list"] = (_, _) => new JsonObject { ["nodes"] = new JsonArray([.. _nodes.Select(n => n.DeepClone())]) },
            ["node.rename"] = NodeRename,
            ["node.pair.remove"] = NodePairRemove,
            ["node.pair.request"] = (p, e) => PairRequest("node", _nodePairRequests, p, e),
            ["node.pair.list"] = (_, _) => PairList(_nodePairRequests, _nodes),
            ["node.pair.approve"] = (p, e) => PairResolve("node", _nodePairRequests, _nodes, p, e, "approved"),
            ["node.pair.reject"] = (p, e) => PairResolve("node", _nodePairRequests, _nodes, p, e, "rejected"),
            ["device.pair.request"] = (p, e) => PairRequest("device", _devicePairRequests, p, e),
            ["device.pair.list"] = (_, _) => PairList(_devicePairRequests, _pairedDevices),
            ["device.pair.approve"] = (p, e) => PairResolve("device", _devicePairRequests, _pairedDevices, p, e, "approved"),
            ["device.pair.reject"] = (p, e) => PairResolve("device", _devicePairRequests, _pairedDevices, p, e, "rejected"),
            ["presence.list"] = (_, _) => new JsonObject { ["presence"] = Seeded("presence") },
            ["exec.approval.list"] = (_, _) => ApprovalList("exec"),
            ["plugin.approval.list"] = (_, _) => ApprovalList("plugin"),
            ["selvavia.approval.list"] = (_, _) => ApprovalList("selvavia"),
            ["exec.approval.request"] = (p, e) => ApprovalRequest("exec", p, e),
            ["plugin.approval.request"] = (p, e) => ApprovalRequest("plugin", p, e),
            ["selvavia.approval.request"] = (p, e) => ApprovalRequest("selvavia", p, e),
            ["exec.approval.resolve"] = (p, e) => ApprovalResolve("exec", p, e),
            ["plugin.approval.resolve"] = (p, e) => ApprovalResolve("plugin", p, e),
            ["selvavia.approval.resolve"] = (p, e) => ApprovalResolve("selvavia", p, e),
            ["board.get"] = (p, _) => BoardGet(p),
            ["board.update"] = BoardUpdate,
            ["progressCard.get"] = (p, _) => new JsonObject { ["card"] = ProgressCard(p) },
            ["config.get"] = (_, _) => new JsonObject { ["config"] = _config.DeepClone(), ["hash"] = ConfigHash() },
            ["config.patch"] = ConfigPatch,
            ["models.list"] = (_, _) => ModelsList(),
            ["models.authStatus"] = (_, _) => AuthStatus(),
            ["models.authSetApiKey"] = (p, _) => AuthSetApiKey(p),
            ["models.authLogin"] = (p, _) => AuthLogin(p),
            ["wizard.next"] = (p, _) => WizardNext(p),
            ["wizard.cancel"] = (p, _) => new JsonObject { ["status"] = _wizards.Remove(Str(p, "sessionId") ?? "") ? "cancelled" : "not-found" },
            ["agents.list"] = (_, _) => new JsonObject { ["defaultId"] = "main", ["agents"] = Seeded("agents") },
            ["sessions.files.list"] = (p, _) => new JsonObject { ["files"] = FindSession(Str(p, "key"))["files"]?.DeepClone() ?? new JsonArray() },
            ["sessions.files.get"] = (p, _) => Objects(FindSession(Str(p, "key"))["files"])
                .FirstOrDefault(f => Str(f, "path") == Str(p, "path") && f["exists"]?.GetValueKind() != System.Text.Json.JsonValueKind.False) is { } file
                ? new JsonObject { ["path"] = Str(file, "path"), ["content"] = Str(file, "content") ?? "" }
                : throw new GatewayError("NOT_FOUND", $"file {Str(p, "path")} not found", "session_file_not_found"),
            ["agents.files.list"] = (p, _) => new JsonObject { ["files"] = _seed["workspaces"]?[Str(p, "agentId") ?? "main"]?.DeepClone() ?? new JsonArray() },
            ["question.ask"] = QuestionAsk,
            ["question.list"] = (_, _) => new JsonObject
            {
                ["questions"] = new JsonArray([.. _questions.Where(q => Str(q, "status") == "pending").Select(q => q.DeepClone())]),
            },
            ["question.get"] = (p, _) => FindQuestion(p).DeepClone(),
            ["question.resolve"] = QuestionResolve,
            ["taskSuggestions.list"] = (_, _) => new JsonObject { ["suggestions"] = new JsonArray([.. _taskSuggestions.Select(t => t.DeepClone())]) },
            ["taskSuggestions.accept"] = TaskSuggestionAccept,
            ["taskSuggestions.dismiss"] = TaskSuggestionDismiss,
            ["config.schema"] = (_, _) => new JsonObject { ["schema"] = SchemaOf(_config) },
            ["skills.status"] = (p, _) => SkillsStatus(p),
            ["themes.list"] = (_, _) => ThemesList(),
            ["themes.get"] = (p, _) => ThemeGet(Str(p, "id")),
            ["users.prefs.get"] = (p, _) => PrefsGet(p),
            ["users.prefs.set"] = PrefsSet,
        };
        if (seed["systemInfo"] is JsonObject systemInfo)
            _methods["system.info"] = (_, _) => systemInfo.DeepClone();
        AddChatMethods();
        AddProfileAndSpeech();
    }

    public JsonObject Hello() => new()
    {
        ["protocol"] = 1,
        ["methods"] = new JsonArray([.. _methods.Keys.Concat(["node.invoke", "node.invoke.result"]).Order(StringComparer.Ordinal).Select(m => (JsonNode?)m)]),
        ["capabilities"] = Seeded("capabilities"),
        ["scopes"] = _seed["scopes"]?.DeepClone() ?? new JsonArray([.. DefaultScopes.Select(s => (JsonNode?)s)]),
        ["mainSessionKey"] = (string?)_seed["mainSessionKey"] ?? "agent:main:main",
        ["deviceId"] = "stub-device",
        ["controlUiWidgetKinds"] = new JsonArray(),
    };

    public JsonNode? Handle(string method, JsonObject parameters, List<(string, JsonNode)> events)
    {
        if (!_methods.TryGetValue(method, out var handler))
            throw new GatewayError("METHOD_NOT_FOUND", $"unknown method: {method}");
        lock (_gate) return handler(parameters, events);
    }

    private JsonObject CronList(JsonObject p)
    {
        IEnumerable<JsonObject> jobs = _cronJobs;
        if (Str(p, "agentId") is { } agent) jobs = jobs.Where(j => Str(j, "agentId") == agent);
        jobs = Str(p, "enabled") switch
        {
            "enabled" => jobs.Where(j => Flag(j, "enabled")),
            "disabled" => jobs.Where(j => !Flag(j, "enabled")),
            _ => jobs,
        };
        if (Str(p, "query") is { } query)
            jobs = jobs.Where(j => (Str(j, "name") ?? "").Contains(query, StringComparison.OrdinalIgnoreCase));
        if (Str(p, "lastRunStatus") is { } status and not "all")
            jobs = jobs.Where(j => Str(j["state"] as JsonObject, "lastRunStatus") == status);
        return Page("jobs", jobs.ToList(), p);
    }

    private JsonObject CronStatus() => new()
    {
        ["enabled"] = true,
        ["nextWakeAtMs"] = _cronJobs.Select(j => Long(j["state"] as JsonObject, "nextRunAtMs")).Where(v => v is not null).Min(),
        ["jobs"] = _cronJobs.Count,
        ["storePath"] = "memory",
    };

    private JsonNode CronAdd(JsonObject p, List<(string, JsonNode)> events)
    {
        var job = p.DeepClone().AsObject();
        var id = $"job-{++_sequence}";
        var now = Now();
        job["id"] = id;
        job["enabled"] = p["enabled"] is null || Flag(p, "enabled");
        job["configRevision"] = $"rev-{++_sequence}";
        job["createdAtMs"] = now;
        job["updatedAtMs"] = now;
        job["state"] = new JsonObject { ["nextRunAtMs"] = NextRun(job, now) };
        _cronJobs.Add(job);
        events.Add(("cron", new JsonObject { ["action"] = "added", ["jobId"] = id }));
        return job.DeepClone();
    }

    private JsonNode CronUpdate(JsonObject p, List<(string, JsonNode)> events)
    {
        var job = FindJob(p);
        if (Str(p, "expectedConfigRevision") is { } expected && expected != Str(job, "configRevision"))
            throw new GatewayError("INVALID_REQUEST", "cron job changed since it was loaded", "CRON_JOB_CHANGED");
        foreach (var (key, value) in p["patch"] as JsonObject ?? new JsonObject())
        {
            if (key is "id" or "state" or "configRevision") continue;
            if (value is null) job.Remove(key);
            else job[key] = value.DeepClone();
        }
        job["configRevision"] = $"rev-{++_sequence}";
        job["updatedAtMs"] = Now();
        job["state"]!["nextRunAtMs"] = NextRun(job, Now());
        events.Add(("cron", new JsonObject { ["action"] = "updated", ["jobId"] = Str(job, "id") }));
        return job.DeepClone();
    }

    private JsonNode CronRemove(JsonObject p, List<(string, JsonNode)> events)
    {
        var job = FindJob(p);
        _cronJobs.Remove(job);
        events.Add(("cron", new JsonObject { ["action"] = "removed", ["jobId"] = Str(job, "id") }));
        return new JsonObject { ["ok"] = true, ["removed"] = true };
    }

    /// <summary>A forced run or a due job runs at once; the run just records the job's payload text.</summary>
    private JsonNode CronRun(JsonObject p, List<(string, JsonNode)> events)
    {
        var job = FindJob(p);
        var now = Now();
        if (Str(p, "mode") != "force" && !(Long(job["state"] as JsonObject, "nextRunAtMs") <= now))
            return new JsonObject { ["accepted"] = true, ["enqueued"] = false, ["reason"] = "not-due" };
        var runId = $"run-{++_sequence}";
        var id = Str(job, "id");
        var payload = job["payload"] as JsonObject;
        _cronRuns.Add(new JsonObject
        {
            ["jobId"] = id,
            ["jobName"] = Str(job, "name"),
            ["runId"] = runId,
            ["ts"] = now,
            ["runAtMs"] = now,
            ["status"] = "ok",
            ["summary"] = Str(payload, "message") ?? Str(payload, "text") ?? Str(payload, "script") ?? "",
            ["durationMs"] = 0,
            ["sessionKey"] = Str(job, "sessionKey"),
        });
        var jobState = job["state"] as JsonObject ?? new JsonObject();
        jobState["lastRunAtMs"] = now;
        jobState["lastRunStatus"] = "ok";
        jobState["lastDurationMs"] = 0;
        job["state"] = jobState;
        events.Add(("cron", new JsonObject { ["action"] = "started", ["jobId"] = id, ["runId"] = runId }));
        events.Add(("cron", new JsonObject { ["action"] = "finished", ["jobId"] = id, ["runId"] = runId, ["status"] = "ok" }));
        return new JsonObject { ["accepted"] = true, ["enqueued"] = true, ["runId"] = runId };
    }

    private JsonObject CronRuns(JsonObject p)
    {
        IEnumerable<JsonObject> runs = _cronRuns;
        if (Str(p, "scope") == "job" && Str(p, "id") is { } id) runs = runs.Where(r => Str(r, "jobId") == id);
        if (Str(p, "runId") is { } runId) runs = runs.Where(r => Str(r, "runId") == runId);
        if (p["statuses"] is JsonArray statuses && statuses.Count > 0)
            runs = runs.Where(r => statuses.Any(s => (string?)s == Str(r, "status")));
        runs = Str(p, "sortDir") == "asc" ? runs.OrderBy(r => Long(r, "ts")) : runs.OrderByDescending(r => Long(r, "ts"));
        return Page("entries", runs.ToList(), p);
    }

    private JsonObject SessionsList(JsonObject p)
    {
        IEnumerable<JsonObject> rows = _sessions;
        if (Str(p, "agentId") is { } agent) rows = rows.Where(s => Str(s, "agentId") == agent);
        if (Str(p, "search") is { } search) rows = rows.Where(s => Matches(s, search));
        if (Flag(p, "hasBoard")) rows = rows.Where(s => _boards.ContainsKey(Str(s, "key")!));
        var archived = p["archived"];
        if (archived is null) rows = rows.Where(s => !Flag(s, "archived"));
        else if (archived.GetValueKind() == System.Text.Json.JsonValueKind.True) rows = rows.Where(s => Flag(s, "archived"));
        var list = rows.OrderByDescending(s => Long(s, "updatedAt") ?? 0).ToList();
        var page = Page("sessions", list.Select(SessionRow).ToList(), p);
        page["count"] = page["sessions"]!.AsArray().Count;
        return page;
    }

    private JsonObject SessionsSearch(JsonObject p)
    {
        var query = Str(p, "query") ?? "";
        var sessions = _sessions.Where(s => Str(p, "agentId") is not { } agent || Str(s, "agentId") == agent).ToList();
        var hits = new JsonArray();
        foreach (var session in sessions)
            foreach (var message in Objects(session["messages"]))
                if ((Str(message, "text") ?? "").Contains(query, StringComparison.OrdinalIgnoreCase))
                    hits.Add(new JsonObject
                    {
                        ["sessionKey"] = Str(session, "key"),
                        ["messageId"] = Str(message, "id") ?? "",
                        ["role"] = Str(message, "role") ?? "",
                        ["timestamp"] = Long(message, "timestamp") ?? 0,
                        ["snippet"] = Str(message, "text"),
                        ["score"] = 1.0,
                    });
        var limit = (int?)Long(p, "limit") ?? hits.Count;
        return new JsonObject
        {
            ["sessions"] = new JsonArray([.. sessions.Where(s => Matches(s, query)).Select(SessionRow)]),
            ["results"] = new JsonArray([.. hits.Take(limit).Select(hit => hit!.DeepClone())]),
            ["truncated"] = hits.Count > limit,
        };
    }

    private JsonNode SessionsPatch(JsonObject p, List<(string, JsonNode)> events)
    {
        var session = FindSession(Str(p, "key"));
        if (Str(p, "expectedSessionId") is { } expected && expected != Str(session, "sessionId"))
            throw new GatewayError("INVALID_REQUEST", $"session {Str(session, "key")} is no longer {expected}");
        foreach (var (key, value) in p)
        {
            if (key is "key" or "messages" or "usage" or "expectedSessionId") continue;
            if (value is null) session.Remove(key);
            else session[key] = value.DeepClone();
        }
        // A model is patched by its reference, "provider/id"; the session lists its provider and model apart.
        if (Str(p, "model") is { } model && model.IndexOf('/') is var slash and > 0)
            (session["modelProvider"], session["model"]) = (model[..slash], model[(slash + 1)..]);
        else if (p.ContainsKey("model")) session.Remove("modelProvider");
        session["updatedAt"] = Now();
        SessionsChanged(events, Str(session, "key")!, "patch");
        return new JsonObject { ["ok"] = true, ["key"] = Str(session, "key"), ["entry"] = SessionRow(session) };
    }

    private JsonNode SessionsCreate(JsonObject p, List<(string, JsonNode)> events)
    {
        var key = Str(p, "key") ?? throw new GatewayError("INVALID_REQUEST", "key is required");
        if (_sessions.Any(s => Str(s, "key") == key)) throw new GatewayError("INVALID_REQUEST", $"session {key} exists");
        var session = new JsonObject
        {
            ["key"] = key,
            ["sessionId"] = $"sess-{++_sequence}",
            ["agentId"] = Str(p, "agentId") ?? "main",
            ["updatedAt"] = Now(),
            ["createdAt"] = Now(),
        };
        if (Str(p, "parentSessionKey") is { } parent) session["parentSessionKey"] = parent;
        // A fork starts with its parent's transcript.
        if (Flag(p, "fork")) session["messages"] = FindSession(Str(p, "parentSessionKey"))["messages"]?.DeepClone();
        if (Str(p, "cwd") is { } cwd) session["cwd"] = cwd;
        if (Str(p, "projectId") is { } projectId) session["projectId"] = projectId;
        _sessions.Add(session);
        SessionsChanged(events, key, "create");
        return new JsonObject { ["ok"] = true, ["key"] = key, ["sessionId"] = Str(session, "sessionId") };
    }

    private JsonNode SessionsReset(JsonObject p, List<(string, JsonNode)> events)
    {
        var session = FindSession(Str(p, "key"));
        session.Remove("messages");
        session["sessionId"] = $"sess-{++_sequence}";
        session["updatedAt"] = Now();
        SessionsChanged(events, Str(session, "key")!, "reset");
        return new JsonObject { ["ok"] = true, ["key"] = Str(session, "key") };
    }

    private JsonNode SessionsDelete(JsonObject p, List<(string, JsonNode)> events)
    {
        var session = FindSession(Str(p, "key"));
        _sessions.Remove(session);
        SessionsChanged(events, Str(session, "key")!, "delete");
        return new JsonObject { ["key"] = Str(session, "key"), ["deleted"] = true };
    }

    /// <summary>Compaction keeps the last message and saves the whole transcript as a checkpoint.</summary>
    private JsonNode SessionsCompact(JsonObject p, List<(string, JsonNode)> events)
    {
        var session = FindSession(Str(p, "key"));
        var key = Str(session, "key")!;
        if (session["messages"] is not JsonArray { Count: > 1 } messages)
            return new JsonObject { ["ok"] = true, ["key"] = key, ["compacted"] = false, ["reason"] = "nothing to compact" };
        Checkpoints(session).Add(new JsonObject { ["id"] = $"ckpt-{++_sequence}", ["createdAt"] = Now(), ["messages"] = messages.DeepClone() });
        session["messages"] = new JsonArray(messages[^1]!.DeepClone());
        SessionsChanged(events, key, "compact");
        return new JsonObject { ["ok"] = true, ["key"] = key, ["compacted"] = true };
    }

    private JsonNode CheckpointRestore(JsonObject p, List<(string, JsonNode)> events)
    {
        var session = FindSession(Str(p, "key"));
        var checkpoint = Checkpoints(session).FirstOrDefault(c => Str(c, "id") == Str(p, "checkpointId"))
            ?? throw new GatewayError("INVALID_REQUEST", $"checkpoint {Str(p, "checkpointId")} not found");
        session["messages"] = checkpoint["messages"]!.DeepClone();
        SessionsChanged(events, Str(session, "key")!, "restore");
        return new JsonObject { ["ok"] = true };
    }

    private List<JsonObject> Checkpoints(JsonObject session)
        => _checkpoints.TryGetValue(Str(session, "key")!, out var list) ? list : _checkpoints[Str(session, "key")!] = [];

    /// <summary>Worktrees live in memory: a create names a branch in the requested repo; remove leaves a tombstone that restore undoes and gc drops.</summary>
    private JsonObject WorktreeCreate(JsonObject p)
    {
        var repo = Str(p, "repo") ?? throw new GatewayError("INVALID_REQUEST", "repo is required");
        var name = Str(p, "name") ?? $"wt-{++_sequence}";
        if (_worktrees.Any(w => Str(w, "repoRoot") == repo && Str(w, "name") == name && w["removedAt"] is null))
            throw new GatewayError("INVALID_REQUEST", $"worktree {name} exists in {repo}");
        var now = Now();
        var worktree = new JsonObject
        {
            ["id"] = $"wt-id-{++_sequence}",
            ["name"] = name,
            ["repoRoot"] = repo,
            ["path"] = $"{repo.TrimEnd('/', '\\')}/.worktrees/{name}",
            ["branch"] = name,
            ["baseRef"] = Str(p, "baseRef") ?? "main",
            ["ownerKind"] = "manual",
            ["createdAt"] = now,
            ["lastActiveAt"] = now,
        };
        _worktrees.Add(worktree);
        return new JsonObject { ["worktree"] = worktree.DeepClone() };
    }

    private JsonObject WorktreeRemove(JsonObject p)
    {
        FindWorktree(p)["removedAt"] = Now();
        return new JsonObject { ["removed"] = true };
    }

    private JsonObject WorktreeRestore(JsonObject p)
    {
        var worktree = FindWorktree(p);
        worktree.Remove("removedAt");
        worktree["lastActiveAt"] = Now();
        return new JsonObject { ["worktree"] = worktree.DeepClone() };
    }

    private JsonObject WorktreeGc(JsonObject p)
    {
        var removed = _worktrees.Where(w => w["removedAt"] is not null).ToList();
        _worktrees.RemoveAll(removed.Contains);
        return new JsonObject
        {
            ["jobId"] = Str(p, "jobId") ?? $"gc-{++_sequence}",
            ["state"] = "done",
            ["outcome"] = "ok",
            ["removed"] = new JsonArray([.. removed.Select(w => (JsonNode?)Str(w, "id"))]),
            ["orphansDeleted"] = 0,
            ["snapshotsPruned"] = 0,
            ["issues"] = new JsonArray(),
        };
    }

    /// <summary>A repo's branches are its default branch and those of its live worktrees.</summary>
    private JsonObject WorktreeBranches(JsonObject p)
    {
        var repo = Str(p, "repo");
        var branches = new[] { "main" }.Concat(_worktrees
            .Where(w => Str(w, "repoRoot") == repo && w["removedAt"] is null).Select(w => Str(w, "branch")!)).Distinct();
        return new JsonObject
        {
            ["branches"] = new JsonArray([.. branches.Select(b => (JsonNode)new JsonObject { ["name"] = b })]),
            ["defaultBranch"] = "main",
            ["headBranch"] = "main",
            ["repositoryStatus"] = "ok",
        };
    }

    private JsonObject FindWorktree(JsonObject p)
        => _worktrees.FirstOrDefault(w => Str(w, "id") == Str(p, "id"))
           ?? throw new GatewayError("INVALID_REQUEST", $"worktree {Str(p, "id")} not found");

    /// <summary>
    /// Usage is summed from the sessions held, so a patched or added session shows at once. A session counts on the day
    /// of its last activity on the requested clock (UTC, or the sent zone, else the sent offset); grouped by family, a
    /// session and the sessions created from it make one row under the first parent.
    /// </summary>
    private JsonObject SessionsUsage(JsonObject p)
    {
        var family = Str(p, "groupBy") == "family";
        Func<JsonObject, DateOnly> day = Str(p, "mode") != "specific" ? s => Day(s, TimeZoneInfo.Utc)
            : Str(p, "timeZone") is { } id && TimeZoneInfo.TryFindSystemTimeZoneById(id, out var zone) ? s => Day(s, zone)
            : s => DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeMilliseconds(Long(s, "updatedAt") ?? 0).ToOffset(UtcOffset(Str(p, "utcOffset"))).DateTime);
        Func<JsonObject, string?> rowKey = s => Str(family ? FamilyRoot(s) : s, "key");
        IEnumerable<JsonObject> rows = _sessions;
        if (Str(p, "agentId") is { } agent) rows = rows.Where(s => Str(s, "agentId") == agent);
        if (Str(p, "key") is { } key) rows = rows.Where(s => rowKey(s) == key);
        var hasStart = DateOnly.TryParse(Str(p, "startDate"), CultureInfo.InvariantCulture, out var start);
        var hasEnd = DateOnly.TryParse(Str(p, "endDate"), CultureInfo.InvariantCulture, out var end);
        if (!hasEnd) end = DateOnly.MaxValue;
        rows = rows.Where(s => day(s) is var active && active >= start && active <= end);
        var unfiltered = rows.Select(rowKey).Distinct().Count();
        if (Str(p, "query") is { } text) rows = rows.Where(s => Matches(s, text));
        Func<JsonObject, double> sortKey = Str(p, "sort") switch
        {
            "cost" => s => Number(s["usage"] as JsonObject, "totalCost") ?? 0,
            "recentlyactive" => s => Long(s, "updatedAt") ?? 0,
            _ => s => new[] { "input", "output", "cacheRead", "cacheWrite" }.Sum(f => Long(s["usage"] as JsonObject, f) ?? 0),
        };
        rows = Str(p, "sortDirection") == "asc" ? rows.OrderBy(sortKey) : rows.OrderByDescending(sortKey);
        var selected = rows.ToList();
        var totals = new UsageSum();
        var daily = new SortedDictionary<DateOnly, UsageSum>();
        for (var date = start; hasStart && hasEnd && date <= end; date = date.AddDays(1)) daily[date] = new UsageSum();
        var byAgent = new Dictionary<string, UsageSum>(StringComparer.Ordinal);
        var byModel = new Dictionary<(string? Provider, string Model), UsageSum>();
        var byProvider = new Dictionary<string, UsageSum>(StringComparer.Ordinal);
        foreach (var session in selected)
        {
            var usage = session["usage"] as JsonObject;
            totals.Add(usage);
            Sum(daily, day(session)).Add(usage);
            Sum(byAgent, Str(session, "agentId") ?? "main").Add(usage);
            if (Str(session, "model") is not { } model) continue;
            var provider = Str(session, "modelProvider") ?? (model.Contains('/') ? model[..model.IndexOf('/')] : null);
            Sum(byModel, (provider, model)).Add(usage);
            if (provider is not null) Sum(byProvider, provider).Add(usage);
        }
        var sessions = new JsonArray();
        foreach (var group in selected.GroupBy(rowKey))
        {
            var first = family ? FamilyRoot(group.First()) : group.First();
            var sum = new UsageSum();
            foreach (var session in group) sum.Add(session["usage"] as JsonObject);
            var row = new JsonObject
            {
                ["key"] = group.Key,
                ["label"] = Str(first, "label"),
                ["agentId"] = Str(first, "agentId"),
                ["model"] = Str(first, "model"),
                ["updatedAt"] = group.Max(s => Long(s, "updatedAt")),
                ["scope"] = family ? "family" : "instance",
                ["usage"] = sum.ToJson(),
            };
            if (family) row["historicalInstanceCount"] = group.Count();
            sessions.Add(row);
        }
        var limit = (int?)Long(p, "limit") ?? 1000;
        var offset = (int?)Long(p, "offset") ?? 0;
        var overview = Str(p, "projection") != "overview" ? null : new JsonObject
        {
            ["total"] = sessions.Count, ["unfilteredSessionCount"] = unfiltered, ["offset"] = offset, ["limit"] = limit,
            ["usageReport"] = new JsonObject { ["state"] = "available" },
        };
        return new JsonObject
        {
            ["overview"] = overview,
            ["updatedAt"] = Now(),
            ["startDate"] = Str(p, "startDate"),
            ["endDate"] = Str(p, "endDate"),
            ["sessions"] = new JsonArray([.. sessions.Skip(offset).Take(limit).Select(s => s!.DeepClone())]),
            ["totals"] = totals.ToJson(),
            ["aggregates"] = new JsonObject
            {
                ["sessionCount"] = sessions.Count,
                ["byAgent"] = new JsonArray([.. byAgent.Select(a => (JsonNode)new JsonObject { ["agentId"] = a.Key, ["totals"] = a.Value.ToJson() })]),
                ["byModel"] = new JsonArray([.. byModel.Select(m => (JsonNode)new JsonObject
                {
                    ["provider"] = m.Key.Provider, ["model"] = m.Key.Model, ["count"] = m.Value.Count, ["totals"] = m.Value.ToJson(),
                })]),
                ["byProvider"] = new JsonArray([.. byProvider.Select(m => (JsonNode)new JsonObject
                {
                    ["provider"] = m.Key, ["count"] = m.Value.Count, ["totals"] = m.Value.ToJson(),
                })]),
                ["costDaily"] = new JsonArray([.. daily.Select(d =>
                {
                    var entry = d.Value.ToJson();
                    entry["date"] = d.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    return (JsonNode)entry;
                })]),
            },
        };
    }

    private static DateOnly Day(JsonObject session, TimeZoneInfo zone)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(Long(session, "updatedAt") ?? 0), zone).DateTime);

    /// <summary>The client's offset form: "UTC+2", "UTC-3:30".</summary>
    private static TimeSpan UtcOffset(string? text)
    {
        if (text is null || !text.StartsWith("UTC", StringComparison.Ordinal) || text.Length < 5) return TimeSpan.Zero;
        var parts = text[4..].Split(':');
        var offset = new TimeSpan(int.Parse(parts[0], CultureInfo.InvariantCulture), parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0, 0);
        return text[3] == '-' ? -offset : offset;
    }

    private JsonObject FamilyRoot(JsonObject session)
        => _sessions.FirstOrDefault(s => Str(s, "key") == Str(session, "parentSessionKey")) is { } parent ? FamilyRoot(parent) : session;

    private static UsageSum Sum<TKey>(IDictionary<TKey, UsageSum> sums, TKey key)
        => sums.TryGetValue(key, out var sum) ? sum : sums[key] = new UsageSum();

    private JsonObject ChatHistory(JsonObject p)
    {
        var session = FindSession(Str(p, "sessionKey"));
        return new JsonObject
        {
            ["sessionKey"] = Str(session, "key"),
            ["sessionId"] = Str(session, "sessionId"),
            ["messages"] = new JsonArray([.. Objects(session["messages"]).Select(ToolResultPreview)]),
        };
    }

    /// <summary>A tool result's text over 1000 characters is served cut to them and marked truncated; chat.message.get serves it whole.</summary>
    private static JsonObject ToolResultPreview(JsonObject message)
    {
        foreach (var block in (message["content"] as JsonArray ?? []).OfType<JsonObject>().Where(block => Str(block, "type") == "toolResult" && Str(block, "text") is { Length: > 1000 }))
        {
            block["text"] = Str(block, "text")![..1000];
            block["truncated"] = true;
        }
        return message;
    }

    private JsonObject SystemChat(JsonObject p)
    {
        var sessionId = Str(p, "sessionId") ?? $"sys-{++_sequence}";
        if (Flag(p, "reset"))
        {
            _systemChat.Clear();
            _systemStep = null;
        }
        var text = Str(p, "message") ?? "";
        var now = Now();
        var step = SystemChatStep(p);
        if (text.Length > 0) _systemChat.Add(new JsonObject { ["role"] = "user", ["text"] = text, ["at"] = now });
        if (step is not null)
        {
            _systemChat.Add(new JsonObject { ["role"] = "assistant", ["text"] = Str(step, "reply"), ["at"] = now });
            step["sessionId"] = sessionId;
            return step;
        }
        if (text.Length > 0) _systemChat.Add(new JsonObject { ["role"] = "assistant", ["text"] = text, ["at"] = now });
        // A turn without a message opens the conversation, which the gateway answers with a welcome.
        return new JsonObject { ["sessionId"] = sessionId, ["reply"] = text.Length > 0 ? text : "How can I help?" };
    }

    private JsonObject SystemChatHistory(JsonObject p)
    {
        var limit = (int?)Long(p, "limit") ?? 50;
        return new JsonObject { ["turns"] = new JsonArray([.. _systemChat.TakeLast(limit).Select(t => t.DeepClone())]) };
    }

    /// <summary>The seeded environments; a node's follows its node: the node's name and connection, gone once the node is forgotten.</summary>
    private JsonObject EnvironmentsList(JsonArray seeded)
    {
        var environments = new JsonArray();
        foreach (var environment in Objects(seeded))
        {
            if (Str(environment, "type") == "node")
            {
                if (_nodes.FirstOrDefault(n => $"node:{Str(n, "nodeId")}" == Str(environment, "id")) is not { } node) continue;
                environment["label"] = Str(node, "displayName") ?? Str(environment, "label");
                environment["status"] = Flag(node, "connected") ? "available" : "unavailable";
            }
            environments.Add(environment);
        }
        return new JsonObject { ["environments"] = environments };
    }

    private JsonNode NodeRename(JsonObject p, List<(string, JsonNode)> events)
    {
        var node = FindNode(p);
        node["displayName"] = Str(p, "displayName");
        events.Add(("node.changed", new JsonObject { ["nodeId"] = Str(node, "nodeId") }));
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>
    /// A node-role connect: a node seen for the first time is pending until an operator approves it;
    /// either way it is listed as connected with what it announced. Returns its pairing state.
    /// </summary>
    public string NodeConnected(string nodeId, JsonObject p, List<(string, JsonNode)> events)
    {
        lock (_gate)
        {
            var node = _nodes.FirstOrDefault(n => Str(n, "nodeId") == nodeId);
            if (node is null)
            {
                node = new JsonObject { ["nodeId"] = nodeId, ["approval"] = "pending" };
                _nodes.Add(node);
                PairRequest("node", _nodePairRequests, new JsonObject { ["nodeId"] = nodeId, ["displayName"] = Str(p, "displayName"), ["platform"] = Str(p, "platform") }, events);
            }
            node["displayName"] = Str(p, "displayName") ?? Str(node, "displayName");
            node["platform"] = Str(p, "platform");
            node["caps"] = p["caps"]?.DeepClone() ?? new JsonArray();
            node["commands"] = p["commands"]?.DeepClone() ?? new JsonArray();
            node["connected"] = true;
            node["connectedAtMs"] = Now();
            events.Add(("node.changed", new JsonObject { ["nodeId"] = nodeId }));
            return Str(node, "approval") ?? "pending";
        }
    }

    public void NodeDisconnected(string nodeId, List<(string, JsonNode)> events)
    {
        lock (_gate)
        {
            if (_nodes.FirstOrDefault(n => Str(n, "nodeId") == nodeId) is not { } node) return;
            node["connected"] = false;
            node["lastSeenAtMs"] = Now();
            events.Add(("node.changed", new JsonObject { ["nodeId"] = nodeId }));
        }
    }

    public bool NodePaired(string nodeId)
    {
        lock (_gate) return _nodes.Any(n => Str(n, "nodeId") == nodeId && Str(n, "approval") == "approved");
    }

    private JsonNode NodePairRemove(JsonObject p, List<(string, JsonNode)> events)
    {
        var node = FindNode(p);
        _nodes.Remove(node);
        events.Add(("node.pair.resolved", new JsonObject { ["nodeId"] = Str(node, "nodeId"), ["decision"] = "removed" }));
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>Plays the part of a node or app asking to pair: the request waits until approved or rejected.</summary>
    private JsonNode PairRequest(string kind, List<JsonObject> pending, JsonObject p, List<(string, JsonNode)> events)
    {
        var request = p.DeepClone().AsObject();
        request["requestId"] = $"pair-{++_sequence}";
        request["ts"] = Now();
        pending.Add(request);
        events.Add(($"{kind}.pair.requested", request.DeepClone()));
        return new JsonObject { ["requestId"] = Str(request, "requestId") };
    }

    private static JsonObject PairList(List<JsonObject> pending, List<JsonObject> paired) => new()
    {
        ["pending"] = new JsonArray([.. pending.Select(r => r.DeepClone())]),
        ["paired"] = new JsonArray([.. paired.Select(r => r.DeepClone())]),
    };

    /// <summary>An approved node joins the node list (connected); an approved app joins the paired devices.</summary>
    private JsonNode PairResolve(string kind, List<JsonObject> pending, List<JsonObject> paired, JsonObject p, List<(string, JsonNode)> events, string decision)
    {
        var request = pending.FirstOrDefault(r => Str(r, "requestId") == Str(p, "requestId"))
            ?? throw new GatewayError("INVALID_REQUEST", $"pairing request {Str(p, "requestId")} not found");
        pending.Remove(request);
        if (paired.FirstOrDefault(n => kind == "node" && Str(n, "nodeId") == Str(request, "nodeId")) is { } known)
        {
            known["approval"] = decision;
        }
        else if (decision == "approved")
        {
            var entry = request.DeepClone().AsObject();
            entry.Remove("requestId");
            entry["approval"] = "approved";
            entry["approvedAtMs"] = Now();
            if (kind == "node") entry["connected"] = true;
            paired.Add(entry);
        }
        events.Add(($"{kind}.pair.resolved", new JsonObject { ["requestId"] = Str(request, "requestId"), ["nodeId"] = Str(request, "nodeId"), ["decision"] = decision }));
        return new JsonObject { ["ok"] = true, ["decision"] = decision };
    }

    private JsonObject ApprovalList(string kind) => new()
    {
        ["approvals"] = new JsonArray([.. _approvals.Where(a => (Str(a, "kind") ?? "exec") == kind && Long(a, "expiresAtMs") > Now()).Select(a => a.DeepClone())]),
    };

    /// <summary>Plays the agent's part: asks the operator to approve a request, pending until resolved or past its expiry.</summary>
    private JsonNode ApprovalRequest(string kind, JsonObject p, List<(string, JsonNode)> events)
    {
        var now = Now();
        var approval = new JsonObject
        {
            ["id"] = $"approval-{++_sequence}",
            ["kind"] = kind,
            ["createdAtMs"] = now,
            ["expiresAtMs"] = Long(p, "expiresAtMs") ?? now + 600_000,
            ["request"] = p["request"]?.DeepClone() ?? new JsonObject(),
        };
        _approvals.Add(approval);
        events.Add(($"{kind}.approval.requested", approval.DeepClone()));
        return new JsonObject { ["id"] = Str(approval, "id") };
    }

    private JsonNode ApprovalResolve(string kind, JsonObject p, List<(string, JsonNode)> events)
    {
        var approval = _approvals.FirstOrDefault(a => (Str(a, "kind") ?? "exec") == kind && Str(a, "id") == Str(p, "id"))
            ?? throw new GatewayError("INVALID_REQUEST", $"approval {Str(p, "id")} not found");
        _approvals.Remove(approval);
        events.Add(($"{kind}.approval.resolved", new JsonObject { ["id"] = Str(approval, "id"), ["decision"] = Str(p, "decision") }));
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>The host stats every connected node with seeded stats reports, stamped now.</summary>
    public List<(string, JsonNode)> HostStats()
    {
        lock (_gate)
            return [.. _nodes.Where(n => Flag(n, "connected") && n["hostStats"] is JsonObject).Select(n =>
            {
                var stats = n["hostStats"]!.DeepClone().AsObject();
                stats["updatedAtMs"] = Now();
                return ("node.hostStats", (JsonNode)new JsonObject { ["nodeId"] = Str(n, "nodeId"), ["stats"] = stats });
            })];
    }

    /// <summary>Plays the agent's part: raises a question for the operator, pending until resolved or past its expiry.</summary>
    private JsonNode QuestionAsk(JsonObject p, List<(string, JsonNode)> events)
    {
        var question = p.DeepClone().AsObject();
        var now = Now();
        question["id"] = $"q-{++_sequence}";
        question["status"] = "pending";
        question["createdAtMs"] = now;
        question["expiresAtMs"] = Long(p, "expiresAtMs") ?? now + 600_000;
        _questions.Add(question);
        events.Add(("question.requested", question.DeepClone()));
        return new JsonObject { ["id"] = Str(question, "id") };
    }

    /// <summary>Answers (or, without answers, cancels) a pending question; the answers stay on it for question.get.</summary>
    private JsonNode QuestionResolve(JsonObject p, List<(string, JsonNode)> events)
    {
        var question = FindQuestion(p);
        var id = Str(question, "id");
        if (Str(question, "status") == "pending" && Long(question, "expiresAtMs") <= Now())
        {
            question["status"] = "expired";
            events.Add(("question.resolved", new JsonObject { ["id"] = id, ["status"] = "expired" }));
        }
        if (Str(question, "status") != "pending")
            throw new GatewayError("INVALID_REQUEST", $"question {id} is already {Str(question, "status")}", "QUESTION_ALREADY_TERMINAL");
        var answers = p["answers"] as JsonObject;
        var questionIds = Objects(question["questions"]).Select(q => Str(q, "questionId")).ToHashSet();
        if (answers is not null && answers.Any(a => !questionIds.Contains(a.Key) || a.Value is not JsonArray))
            throw new GatewayError("INVALID_REQUEST", "the answers do not match the questions", "QUESTION_INVALID_ANSWER");
        var status = answers is null ? "cancelled" : "answered";
        question["status"] = status;
        question["answers"] = answers?.DeepClone();
        events.Add(("question.resolved", new JsonObject { ["id"] = id, ["status"] = status }));
        return new JsonObject { ["id"] = id, ["status"] = status };
    }

    /// <summary>Starts the suggested task as a new session whose first message is the task's prompt.</summary>
    private JsonNode TaskSuggestionAccept(JsonObject p, List<(string, JsonNode)> events)
    {
        var suggestion = _taskSuggestions.FirstOrDefault(t => Str(t, "id") == Str(p, "taskId"))
            ?? throw new GatewayError("INVALID_REQUEST", $"task suggestion {Str(p, "taskId")} not found");
        var agentId = Str(suggestion, "agentId") ?? "main";
        var key = $"agent:{agentId}:task-{++_sequence}";
        var now = Now();
        _sessions.Add(new JsonObject
        {
            ["key"] = key,
            ["sessionId"] = $"sess-{++_sequence}",
            ["agentId"] = agentId,
            ["label"] = Str(suggestion, "title"),
            ["cwd"] = Str(p, "cwd") ?? Str(suggestion, "cwd"),
            ["updatedAt"] = now,
            ["createdAt"] = now,
            ["messages"] = new JsonArray(new JsonObject { ["id"] = $"msg-{++_sequence}", ["role"] = "user", ["text"] = Str(suggestion, "prompt"), ["timestamp"] = now }),
        });
        _taskSuggestions.Remove(suggestion);
        SessionsChanged(events, key, "create");
        events.Add(("taskSuggestions.changed", new JsonObject { ["taskId"] = Str(suggestion, "id") }));
        return new JsonObject { ["taskId"] = Str(suggestion, "id"), ["key"] = key };
    }

    private JsonNode TaskSuggestionDismiss(JsonObject p, List<(string, JsonNode)> events)
    {
        var dismissed = _taskSuggestions.RemoveAll(t => Str(t, "id") == Str(p, "taskId")) > 0;
        if (dismissed) events.Add(("taskSuggestions.changed", new JsonObject { ["taskId"] = Str(p, "taskId") }));
        return new JsonObject { ["dismissed"] = dismissed };
    }

    /// <summary>The seeded models and the models of every provider the config holds.</summary>
    private JsonObject ModelsList()
    {
        var models = (JsonArray)Seeded("models");
        if (_config["models"]?["providers"] is JsonObject providers)
            foreach (var (provider, entry) in providers)
                foreach (var model in Objects(entry?["models"]))
                    models.Add(new JsonObject { ["id"] = Str(model, "id"), ["name"] = Str(model, "name"), ["provider"] = provider });
        return new JsonObject { ["models"] = models };
    }

    /// <summary>
    /// Seeded modelProviders are the capabilities; a provider with a saved key or a finished sign-in is configured, and
    /// one seeded with an authStatus (expired, missing) reports it until then.
    /// </summary>
    private JsonObject AuthStatus() => new()
    {
        ["providerCapabilities"] = new JsonArray([.. Objects(_seed["modelProviders"]).Select(provider =>
        {
            provider["loginOptions"] = new JsonArray([.. Objects(provider["loginOptions"]).Select(option => { option.Remove("steps"); return (JsonNode)option; })]);
            provider.Remove("authStatus");
            return (JsonNode)provider;
        })]),
        ["providers"] = new JsonArray([.. _providerAuth.Values.Select(status => status.DeepClone())]),
    };

    /// <summary>A seeded provider whose sign-in has expired (an OAuth profile past its expiry) or is missing (signed out, no profile).</summary>
    private static JsonObject LapsedAuth(JsonObject provider, string status)
    {
        var id = Str(provider, "provider");
        var auth = new JsonObject { ["provider"] = id, ["displayName"] = Str(provider, "displayName"), ["status"] = status, ["profiles"] = new JsonArray() };
        if (status != "expired") return auth;
        auth["expiry"] = new JsonObject { ["at"] = Now() };
        auth["profiles"]!.AsArray().Add(new JsonObject { ["profileId"] = $"{id}:default", ["type"] = "oauth", ["status"] = "expired" });
        return auth;
    }

    private JsonObject AuthSetApiKey(JsonObject p)
    {
        var provider = Objects(_seed["modelProviders"]).FirstOrDefault(entry => Str(entry, "provider") == Str(p, "provider") && Flag(entry, "apiKeySupported"))
            ?? throw new GatewayError("INVALID_REQUEST", $"provider {Str(p, "provider")} does not take an API key");
        if (string.IsNullOrWhiteSpace(Str(p, "apiKey")))
            throw new GatewayError("INVALID_REQUEST", "apiKey must not be empty");
        _providerAuth[Str(provider, "provider")!] = new JsonObject { ["provider"] = Str(provider, "provider"), ["apiKey"] = new JsonObject { ["source"] = "config" } };
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>Starts the seeded steps of the chosen login option as a wizard session.</summary>
    private JsonObject AuthLogin(JsonObject p)
    {
        var (provider, option) = Objects(_seed["modelProviders"])
            .SelectMany(entry => Objects(entry["loginOptions"]).Select(o => (Provider: entry, Option: o)))
            .FirstOrDefault(pair => Str(pair.Option, "id") == Str(p, "authChoice"));
        if (provider is null || option is null || Str(p, "sessionId") is not { } sessionId)
            throw new GatewayError("INVALID_REQUEST", $"unknown auth choice {Str(p, "authChoice")}");
        _wizards[sessionId] = (Str(provider, "provider")!, Str(option, "id")!, option["steps"] as JsonArray ?? [], 0);
        return WizardStep(sessionId);
    }

    /// <summary>An answer must name the shown step and moves on; a poll moves on only from a step the gateway runs.</summary>
    private JsonObject WizardNext(JsonObject p)
    {
        var sessionId = Str(p, "sessionId") ?? "";
        if (!_wizards.TryGetValue(sessionId, out var wizard))
            throw new GatewayError("INVALID_REQUEST", "no such wizard session");
        var step = wizard.Steps[wizard.Index] as JsonObject;
        if (p["answer"] is JsonObject answer)
        {
            if (Str(answer, "stepId") != Str(step, "id"))
                throw new GatewayError("INVALID_REQUEST", $"step {Str(answer, "stepId")} is not the current step");
            wizard.Index++;
        }
        else if (Str(step, "type") == "progress" || Str(step, "executor") == "gateway")
            wizard.Index++;
        _wizards[sessionId] = wizard;
        return WizardStep(sessionId);
    }

    private JsonObject WizardStep(string sessionId)
    {
        var wizard = _wizards[sessionId];
        if (wizard.Index < wizard.Steps.Count)
            return new JsonObject { ["done"] = false, ["status"] = "running", ["step"] = wizard.Steps[wizard.Index]!.DeepClone() };
        _wizards.Remove(sessionId);
        _providerAuth[wizard.Provider] = new JsonObject
        {
            ["provider"] = wizard.Provider,
            ["profiles"] = new JsonArray(new JsonObject { ["id"] = $"{wizard.Provider}:{wizard.Option}" }),
        };
        return new JsonObject { ["done"] = true, ["status"] = "done" };
    }

    private JsonNode BoardGet(JsonObject p)
    {
        var key = Str(p, "sessionKey") ?? "";
        if (_boards[key] is not JsonObject board) throw new GatewayError("INVALID_REQUEST", $"no board for {key}");
        var reply = board.DeepClone().AsObject();
        reply["sessionKey"] = key;
        reply["tabs"] ??= new JsonArray();
        reply["widgets"] ??= new JsonArray();
        // A widget with a document gets a fresh view ticket on each read, valid while the widget keeps its revision.
        foreach (var widget in (reply["widgets"] as JsonArray ?? []).OfType<JsonObject>())
        {
            if (widget["html"] is null) continue;
            widget.Remove("html");
            var ticket = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
            _viewTickets[ticket] = (key, Str(widget, "name")!, (int)(Long(widget, "revision") ?? 0));
            widget["frameUrl"] = $"/__selvavia__/board/{Uri.EscapeDataString(key)}/{Str(widget, "name")}/index.html?bt={ticket}";
            widget["viewTicket"] = ticket;
        }
        return reply;
    }

    /// <summary>Plays the agent's part: puts widgets on a board (a new revision each) and emits board.changed.</summary>
    private JsonNode BoardUpdate(JsonObject p, List<(string, JsonNode)> events)
    {
        var key = Str(p, "sessionKey") ?? "";
        if (_boards[key] is not JsonObject board) _boards[key] = board = new JsonObject { ["tabs"] = new JsonArray(), ["widgets"] = new JsonArray() };
        var widgets = board["widgets"] as JsonArray ?? [];
        board["widgets"] = widgets;
        foreach (var change in Objects(p["widgets"]))
        {
            var existing = widgets.OfType<JsonObject>().FirstOrDefault(w => Str(w, "name") == Str(change, "name"));
            var revision = (Long(existing, "revision") ?? 0) + 1;
            if (existing is not null) widgets.Remove(existing);
            change["revision"] = revision;
            widgets.Add(change);
        }
        if (p["tabs"] is JsonArray tabs) board["tabs"] = tabs.DeepClone();
        board["revision"] = (Long(board, "revision") ?? 0) + 1;
        events.Add(("board.changed", new JsonObject { ["sessionKey"] = key, ["revision"] = board["revision"]!.DeepClone() }));
        return new JsonObject { ["revision"] = board["revision"]!.DeepClone() };
    }

    /// <summary>The HTML document of a widget, for a ticket minted for its current revision (else 401).</summary>
    public (int Status, string? Html) WidgetDocument(string? ticket)
    {
        lock (_gate)
        {
            if (ticket is null || !_viewTickets.TryGetValue(ticket, out var issued)
                || _boards[issued.SessionKey]?["widgets"] is not JsonArray widgets
                || widgets.OfType<JsonObject>().FirstOrDefault(w => Str(w, "name") == issued.Widget) is not { } widget
                || Long(widget, "revision") != issued.Revision)
                return (401, null);
            return (200, Str(widget, "html"));
        }
    }

    private JsonNode? ProgressCard(JsonObject p)
    {
        var key = Str(p, "sessionKey") ?? "";
        if (_progressCards[key] is not JsonObject card) return null;
        var reply = card.DeepClone().AsObject();
        reply["sessionKey"] = key;
        return reply;
    }

    private JsonNode ConfigPatch(JsonObject p, List<(string, JsonNode)> events)
    {
        if (Str(p, "baseHash") is { } baseHash && baseHash != ConfigHash())
            throw new GatewayError("INVALID_REQUEST", "config changed since last load; re-run config.get (baseHash mismatch)");
        Merge(_config, p["patch"] as JsonObject ?? new JsonObject());
        events.Add(("config.changed", new JsonObject { ["hash"] = ConfigHash() }));
        return new JsonObject { ["ok"] = true, ["hash"] = ConfigHash() };
    }

    private static void Merge(JsonObject target, JsonObject patch)
    {
        foreach (var (key, value) in patch)
        {
            if (value is null) target.Remove(key);
            else if (value is JsonObject child && target[key] is JsonObject existing) Merge(existing, child);
            else target[key] = value.DeepClone();
        }
    }

    private void SessionsChanged(List<(string, JsonNode)> events, string key, string reason)
    {
        events.Add(("sessions.changed", new JsonObject { ["sessionKey"] = key, ["reason"] = reason }));
        events.Add(("sessions.updated", new JsonObject { ["sessions"] = new JsonArray([.. _sessions.Select(SessionRow)]) }));
    }

    private static JsonNode SessionRow(JsonObject session)
    {
        var row = session.DeepClone().AsObject();
        row.Remove("messages");
        if (row["usage"] is JsonObject usage)
        {
            var sum = new UsageSum();
            sum.Add(usage);
            row["inputTokens"] = sum.Input;
            row["outputTokens"] = sum.Output;
            row["totalTokens"] = sum.Input + sum.Output + sum.CacheRead + sum.CacheWrite;
            row.Remove("usage");
        }
        return row;
    }

    private static bool Matches(JsonObject session, string text)
        => new[] { Str(session, "key"), Str(session, "label"), Str(session, "displayName") }
            .Any(value => value?.Contains(text, StringComparison.OrdinalIgnoreCase) == true);

    private JsonObject FindJob(JsonObject p)
        => _cronJobs.FirstOrDefault(j => Str(j, "id") == Str(p, "id"))
           ?? throw new GatewayError("INVALID_REQUEST", $"cron job {Str(p, "id")} not found", "CRON_JOB_NOT_FOUND");

    private JsonObject FindSession(string? key)
        => _sessions.FirstOrDefault(s => Str(s, "key") == key)
           ?? throw new GatewayError("INVALID_REQUEST", $"session {key} not found");

    private JsonObject FindQuestion(JsonObject p)
        => _questions.FirstOrDefault(q => Str(q, "id") == Str(p, "id"))
           ?? throw new GatewayError("INVALID_REQUEST", $"question {Str(p, "id")} not found", "QUESTION_UNAVAILABLE");

    private JsonObject FindNode(JsonObject p)
        => _nodes.FirstOrDefault(n => Str(n, "nodeId") == Str(p, "nodeId"))
           ?? throw new GatewayError("INVALID_REQUEST", $"node {Str(p, "nodeId")} not found");

    private static long? NextRun(JsonObject job, long now)
    {
        if (!Flag(job, "enabled") || job["schedule"] is not JsonObject schedule) return null;
        return Str(schedule, "kind") switch
        {
            "every" when Long(schedule, "everyMs") is > 0 and var every => now + every,
            "at" when DateTimeOffset.TryParse(Str(schedule, "at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                => at.ToUnixTimeMilliseconds(),
            _ => null,
        };
    }

    private static JsonObject Page(string name, IReadOnlyList<JsonNode> items, JsonObject p)
    {
        var offset = (int)Math.Max(0, Long(p, "offset") ?? 0);
        var limit = (int)Math.Max(1, Long(p, "limit") ?? 50);
        var slice = items.Skip(offset).Take(limit).Select(i => i.DeepClone()).ToList();
        var hasMore = offset + slice.Count < items.Count;
        var page = new JsonObject
        {
            [name] = new JsonArray([.. slice]),
            ["total"] = items.Count,
            ["offset"] = offset,
            ["limit"] = limit,
            ["hasMore"] = hasMore,
        };
        if (hasMore) page["nextOffset"] = offset + slice.Count;
        return page;
    }

    private JsonNode Seeded(string name) => _seed[name]?.DeepClone() ?? new JsonArray();

    private string ConfigHash()
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(_config.ToJsonString())))[..16];

    private static IEnumerable<JsonObject> Objects(JsonNode? node)
        => node is JsonArray array ? array.OfType<JsonObject>().Select(o => o.DeepClone().AsObject()).ToList() : [];

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static string? Str(JsonObject? o, string name)
        => o?[name] is JsonValue value && value.TryGetValue<string>(out var text) && text.Length > 0 ? text : null;

    private static long? Long(JsonObject? o, string name) => Number(o, name) is { } number ? (long)number : null;

    private static double? Number(JsonObject? o, string name)
        => o?[name] is JsonValue value && value.GetValueKind() == System.Text.Json.JsonValueKind.Number
           && double.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;

    private static bool Flag(JsonObject? o, string name)
        => o?[name] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;

    private sealed class UsageSum
    {
        public long Input, Output, CacheRead, CacheWrite;
        public double Cost;
        public int Count;

        public void Add(JsonObject? usage)
        {
            Count++;
            Input += Long(usage, "input") ?? 0;
            Output += Long(usage, "output") ?? 0;
            CacheRead += Long(usage, "cacheRead") ?? 0;
            CacheWrite += Long(usage, "cacheWrite") ?? 0;
            Cost += Number(usage, "totalCost") ?? 0;
        }

        public JsonObject ToJson() => new()
        {
            ["input"] = Input,
            ["output"] = Output,
            ["cacheRead"] = CacheRead,
            ["cacheWrite"] = CacheWrite,
            ["totalTokens"] = Input + Output + CacheRead + CacheWrite,
            ["totalCost"] = Cost,
        };
    }
}
