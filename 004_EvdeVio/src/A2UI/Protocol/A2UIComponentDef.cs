using System.Text.Json.Nodes;

namespace EvdeVio.A2UI.Protocol;

/// <summary>One component of a canvas surface: its id, its component name and its properties as sent.</summary>
public sealed record A2UIComponentDef(string Id, string Component, JsonObject Properties);
