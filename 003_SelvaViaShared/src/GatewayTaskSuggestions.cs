/*
 * Turns gateway JSON for task suggestions and acceptance replies into records, and checks outgoing
 * acceptance requests before they are sent. ParseList runs ParseSuggestion over each array entry,
 * and ParseSuggestion reads every string field through Read, each with its own length limit. Bad
 * input ends in an exception rather than a partial result.
 */
using System.Text.Json;


namespace SelvaVia.Shared;
public sealed record GatewayTaskSuggestion(string Id, string Title, string Prompt,string Tldr, string Cwd, string SessionKey, string? AgentId,long CreatedAt);
public sealed record GatewayTaskSuggestionList(bool IsSupported,IReadOnlyList<GatewayTaskSuggestion> Suggestions);
public sealed record GatewayTaskAcceptance(string TaskId,string Mode,string? CloudProfileId=null,string? Cwd=null);
public sealed class GatewayTaskCloudProfileException:InvalidOperationException{public GatewayTaskCloudProfileException():this(null){}public GatewayTaskCloudProfileException(Exception? innerException):base("Choose a configured cloud profile before launching this task.",innerException){}}
public static class GatewayTaskSuggestions{
 /// <summary>
 /// createdAt must be an integer that fits in a long and is not negative. agentId is optional, but
 /// if it is present it must pass the same checks as the other fields.
 /// </summary>
 public static GatewayTaskSuggestion ParseSuggestion(JsonElement value){var raw=value.GetProperty("createdAt");if(!raw.TryGetInt64(out var at)||at<0)throw new JsonException("Invalid task suggestion timestamp.");return new(Read(value,"id",128),Read(value,"title",60),Read(value,"prompt",32_768),Read(value,"tldr",1024),Read(value,"cwd",4096),Read(value,"sessionKey",512),value.TryGetProperty("agentId",out var a)?Read(value,"agentId",128):null,at);}
 /// <summary>
 /// Over 100 entries, or two entries whose Id matches under ordinal comparison, rejects the whole
 /// list. IsSupported is always true on this path.
 /// </summary>
 public static GatewayTaskSuggestionList ParseList(JsonElement value){var raw=value.GetProperty("suggestions");if(raw.ValueKind!=JsonValueKind.Array||raw.GetArrayLength()>100)throw new JsonException("Invalid task suggestion list.");var rows=raw.EnumerateArray().Select(ParseSuggestion).ToArray();if(rows.Select(x=>x.Id).Distinct(StringComparer.Ordinal).Count()!=rows.Length)throw new JsonException("Duplicate task suggestion identity.");return new(true,rows);}
 /// <summary>
 /// The reply must echo the requested taskId exactly before its key is returned.
 /// </summary>
 public static string ParseAccepted(JsonElement value,string taskId){if(Read(value,"taskId",128)!=taskId)throw new JsonException("Task acceptance identity changed.");return Read(value,"key",512);}
 /// <summary>
 /// Cloud mode needs a profile id. A Cwd is allowed only in worktree mode, and it must be non-blank
 /// and at most 4096 characters.
 /// </summary>
 public static void Validate(GatewayTaskAcceptance request){ArgumentException.ThrowIfNullOrWhiteSpace(request.TaskId);if(request.Mode is not("local"or"worktree"or"session"or"cloud")||(request.Mode=="cloud"&&string.IsNullOrWhiteSpace(request.CloudProfileId))||request.CloudProfileId?.Length>128||(request.Cwd!=null&&(request.Mode!="worktree"||string.IsNullOrWhiteSpace(request.Cwd)||request.Cwd.Length>4096)))throw new ArgumentException("Invalid task acceptance options.");}
 /// <summary>
 /// Accepts a leading slash, a drive form such as C:/ or C:\, or a UNC path with at least two
 /// non-empty segments after the leading double backslash.
 /// </summary>
 public static bool IsAbsoluteGatewayPath(string? path)
=>!string.IsNullOrWhiteSpace(path)&&path.Length<=4096&&!path.Any(char.IsControl)&&
((path.StartsWith('/'))||
  (path.Length>=3&&char.IsAsciiLetter(path[0])&&path[1]==':'&&path[2] is'/'or'\\')||
  (path.StartsWith(@"\\",StringComparison.Ordinal)&&path[2..].Split('\\',StringSplitOptions.RemoveEmptyEntries).Length>=2));
 /// <summary>
 /// Runes are counted only when the UTF-16 length exceeds the limit. For example, 70 chars made of
 /// 35 surrogate pairs count as 35 runes, which passes a limit of 60.
 /// </summary>
 static string Read(JsonElement value,string key,int limit){var v=value.GetProperty(key);if(v.ValueKind!=JsonValueKind.String||v.GetString() is not {}s||string.IsNullOrWhiteSpace(s)||(s.Length>limit&&s.EnumerateRunes().Take(limit+1).Count()>limit))throw new JsonException("Invalid task suggestion field.");return s;}
}
