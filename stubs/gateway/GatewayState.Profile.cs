// Stand-in for the SelvaVia gateway: the operator's own profile (users.*) and speech (tts.speak).
using System.Text.Json.Nodes;

namespace SelvaVia.GatewayStub;

internal sealed partial class GatewayState
{
    private JsonObject? _profile;

    /// <summary>The seed's "profile" (default: the gateway owner with no name) is what users.self reads and the setters change.</summary>
    private void AddProfileAndSpeech()
    {
        _profile = _seed["profile"]?.DeepClone() as JsonObject ?? new JsonObject { ["id"] = "gateway-owner" };
        _methods["users.self"] = (_, _) => new JsonObject { ["profile"] = _profile.DeepClone() };
        _methods["users.setDisplayName"] = (p, _) => SetProfileField(p, "displayName", Str(p, "displayName"));
        _methods["users.setAvatar"] = (p, _) =>
        {
            if (Str(p, "mime") is not ("image/png" or "image/jpeg") || string.IsNullOrEmpty(Str(p, "avatarBase64")))
                throw new GatewayError("INVALID_REQUEST", "avatar must be a PNG or JPEG image");
            return SetProfileField(p, "hasAvatar", true);
        };
        _methods["tts.speak"] = (p, _) => Speak(Str(p, "text"), Str(p, "voice"));
    }

    private JsonObject SetProfileField(JsonObject p, string field, JsonNode? value)
    {
        if (Str(p, "profileId") != Str(_profile, "id"))
            throw new GatewayError("FORBIDDEN", "only your own profile can be changed");
        if (value is null)
            throw new GatewayError("INVALID_REQUEST", $"{field} is required");
        _profile![field] = value;
        return new JsonObject { ["profile"] = _profile.DeepClone() };
    }

    /// <summary>Stands in for a speech service: a tone (440 Hz, another pitch for a named voice), 60 ms for each character of the text, as 8 kHz 8-bit mono WAV.</summary>
    private static JsonObject Speak(string? text, string? voice)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new GatewayError("INVALID_REQUEST", "text is required");
        const int rate = 8000;
        var pitch = voice is null ? 440 : 220 + voice.Sum(c => c) % 440;
        var samples = text.Length * rate * 60 / 1000;
        using var wav = new MemoryStream();
        using (var writer = new BinaryWriter(wav, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            writer.Write("RIFF"u8); writer.Write(36 + samples); writer.Write("WAVE"u8);
            writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
            writer.Write(rate); writer.Write(rate); writer.Write((short)1); writer.Write((short)8);
            writer.Write("data"u8); writer.Write(samples);
            for (var i = 0; i < samples; i++)
                writer.Write((byte)(128 + 60 * Math.Sin(2 * Math.PI * pitch * i / rate)));
        }
        return new JsonObject
        {
            ["provider"] = "stub-tone",
            ["audioBase64"] = Convert.ToBase64String(wav.ToArray()),
            ["mimeType"] = "audio/wav",
            ["fileExtension"] = ".wav",
        };
    }
}
