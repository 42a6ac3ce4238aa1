/*
 * Controls access to Gateway text-to-speech and checks the audio it returns. RequireAccess must
 * pass before a speak request: the client must still be connected on the same connection epoch,
 * the server must advertise "tts.speak", and the operator must hold the admin or write scope.
 * ParseAudio checks a response payload step by step: a safe provider identifier, bounded Base64
 * audio, a format resolved from the MIME type or file extension, an output format that agrees with
 * it, and a matching WAV or MP3 file signature. Every failure is raised as a
 * GatewaySpeechException whose Failure gives the reason.
 */
using System.Text.Json;

namespace SelvaVia.Shared;

/// <summary>
/// The message is the same for every failure; Failure is the only field that tells the reasons
/// apart.
/// </summary>
public sealed class GatewaySpeechException(GatewaySpeechFailure failure) : Exception("Gateway speech is unavailable.")
{
    public GatewaySpeechFailure Failure { get; } = failure;
}

public sealed record GatewaySpeechAudio(byte[] Bytes, string MimeType, string Provider);

/// <summary>Gateway text-to-speech contract and readiness boundary.</summary>
public static class GatewaySpeech
{
    public const int MaximumTextLength = 4096;
    public const int MaximumAudioBytes = 8 * 1024 * 1024;
    public const int SynthesisTimeoutMs = 60000;
    public const int PlaybackTimeoutMs = 300000;
    private const int MaximumBase64Length = 11_184_812;

    /// <summary>
    /// An epoch that differs from the current one counts as disconnected even if a new connection
    /// is up. The order of the checks decides which failure is reported first.
    /// </summary>
    public static void RequireAccess(IOperatorGatewayClient client, long epoch)
    {
        if (!client.IsConnectedToGateway || client.SessionMutationConnectionEpoch != epoch)
            throw new GatewaySpeechException(GatewaySpeechFailure.Disconnected);
        if (!client.AdvertisedServerMethods.Contains("tts.speak", StringComparer.Ordinal))
            throw new GatewaySpeechException(GatewaySpeechFailure.Unsupported);
        var scopes = client.GrantedOperatorScopes;
        if (!scopes.Contains("operator.admin", StringComparer.Ordinal)
            && !scopes.Contains("operator.write", StringComparer.Ordinal))
            throw new GatewaySpeechException(GatewaySpeechFailure.PermissionRequired);
    }

    public static GatewaySpeechAudio ParseAudio(JsonElement payload)
    {
        // The provider is checked first and must be 1–80 characters of ASCII letters, digits, '-',
        // '.' or '_'.
        var provider = Identifier(payload, "provider") ?? throw new GatewaySpeechException(GatewaySpeechFailure.InvalidAudio);
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("audioBase64", out var encoded)
            || encoded.ValueKind != JsonValueKind.String)
        {
            throw new GatewaySpeechException(GatewaySpeechFailure.InvalidAudio);
        }
        var value = encoded.GetString()!;
        // Empty strings, strings over the length bound and any whitespace are rejected before
        // decoding, so an oversized string is never decoded.
        if (value.Length == 0 || value.Length > MaximumBase64Length
            || value.Any(char.IsWhiteSpace))
        {
            throw new GatewaySpeechException(GatewaySpeechFailure.InvalidAudio);
        }
        byte[] bytes;
        try { bytes = Convert.FromBase64String(value); }
        catch (FormatException) { throw new GatewaySpeechException(GatewaySpeechFailure.InvalidAudio); }
        if (bytes.Length == 0 || bytes.Length > MaximumAudioBytes)
            throw new GatewaySpeechException(GatewaySpeechFailure.InvalidAudio);

        // A property that is present but not a string or null throws InvalidAudio instead of being
        // ignored.
        var mime = StringProperty(payload, "mimeType")?.Trim().ToLowerInvariant();
        var extension = StringProperty(payload, "fileExtension")?.Trim().ToLowerInvariant();
        var outputFormat = StringProperty(payload, "outputFormat")?.Trim().ToLowerInvariant();
        // A known MIME type decides the format. An unknown MIME type gives null without checking
        // the extension, so "audio/ogg" with ".mp3" is unsupported. Only when the MIME type is
        // absent does the extension decide, so ".wav" alone gives wav.
        var format = mime switch
        {
            "audio/mpeg" => "mp3",
            "audio/wav" or "audio/x-wav" => "wav",
            _ => null,
        } ?? (mime is null ? extension switch { ".mp3" => "mp3", ".wav" => "wav", _ => null } : null);
        if (format is null)
            throw new GatewaySpeechException(GatewaySpeechFailure.UnsupportedAudio);
        // A stated extension must agree with the format: "audio/mpeg" with ".wav" is InvalidAudio.
        if (extension is not null && extension != "." + format)
            throw new GatewaySpeechException(GatewaySpeechFailure.InvalidAudio);
        if (outputFormat is not null)
        {
            // For mp3, "mp3_44100_128" is accepted; for wav, a value such as "pcm_16000" fails
            // both checks and is unsupported.
            var supported = format == "mp3"
                ? outputFormat == "mp3" || outputFormat.StartsWith("mp3_", StringComparison.Ordinal)
                    || outputFormat.EndsWith("-mp3", StringComparison.Ordinal)
                : outputFormat == "wav" || outputFormat.EndsWith("-wav", StringComparison.Ordinal);
            if (!supported)
                throw new GatewaySpeechException(GatewaySpeechFailure.UnsupportedAudio);
        }
        // WAV needs more than 44 bytes with a RIFF/WAVE header. MP3 needs more than 10 bytes
        // starting with an ID3 tag or an MPEG frame-sync pattern.
        var signatureMatches = format == "wav"
            ? bytes.Length > 44 && bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8)
                && bytes.AsSpan(8, 4).SequenceEqual("WAVE"u8)
            : bytes.Length > 10 && (bytes.AsSpan(0, 3).SequenceEqual("ID3"u8)
                || (bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0));
        if (!signatureMatches)
            throw new GatewaySpeechException(GatewaySpeechFailure.InvalidAudio);
        // The MIME type is normalized, so "audio/x-wav" is returned as "audio/wav".
        return new GatewaySpeechAudio(
            bytes,
            format == "mp3" ? "audio/mpeg" : "audio/wav",
            provider);
    }

    /// <summary>
    /// A missing property and an explicit JSON null both give null.
    /// </summary>
    private static string? StringProperty(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out var property)
            || property.ValueKind == JsonValueKind.Null) return null;
        if (property.ValueKind != JsonValueKind.String)
            throw new GatewaySpeechException(GatewaySpeechFailure.InvalidAudio);
        return property.GetString();
    }

    private static string? Identifier(JsonElement value, string name)
        => value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
                ? SafeIdentifier(property.GetString())
                : null;

    private static string? SafeIdentifier(string? id) => id is { Length: > 0 and <= 80 }
        && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') ? id : null;
}
