/*
 * Carries the inputs of one speech synthesis call (key, voice, text and an optional model) and its
 * audio result.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;
using SelvaVia.Shared.Capabilities;

namespace EvdeVio.Services;

public sealed class ElevenLabsSynthesisRequest
{
    public string ApiKey { get; set; } = "";
    public string VoiceId { get; set; } = "";
    public string Text { get; set; } = "";
    public string? ModelId { get; set; }
}

public sealed class ElevenLabsSynthesisResult
{
    public byte[] AudioBytes { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Defaults to MPEG audio when no other type is set.
    /// </summary>
    public string ContentType { get; set; } = "audio/mpeg";
}
