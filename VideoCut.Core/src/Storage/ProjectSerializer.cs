/*
 * Converts a Project to and from JSON text with one shared set of options: camelCase property
 * names, enums written as camelCase strings and indented output. DeepClone reuses the same round
 * trip to copy a project.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using VideoCut.Core.Model;

namespace VideoCut.Core.Storage;

/// <summary>
/// JSON persistence for projects: camelCase keys, enums as strings, indented output.
/// </summary>
public static class ProjectSerializer
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    private static readonly JsonSerializerOptions CompactOptions = new(Options) { WriteIndented = false };

    public static string Serialize(Project p, bool indented = true) =>
        JsonSerializer.Serialize(p, indented ? Options : CompactOptions);

    public static Project Deserialize(string json) =>
        JsonSerializer.Deserialize<Project>(json, Options) ?? throw new InvalidDataException("Project file is empty.");

    /// <summary>
    /// Serializes without indentation and parses the result back, so the returned Project is a
    /// newly built object graph that shares no instances with the original.
    /// </summary>
    public static Project DeepClone(Project p) => Deserialize(Serialize(p, indented: false));
}
