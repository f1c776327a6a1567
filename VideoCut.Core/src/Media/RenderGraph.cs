using System.Text;

namespace VideoCut.Core.Media;

/// <summary>Builder for an FFmpeg <c>-filter_complex</c> graph and its inputs.</summary>
public sealed class RenderGraph
{
    public List<string> InputArgs { get; } = new();
    public StringBuilder Filter { get; } = new();
    /// <summary>
    /// Temp files the graph depends on. Carried here so temps created at graph-build time belong to this
    /// render and can be deleted when it finishes without touching a concurrent render's files.
    /// </summary>
    public List<string> TempFiles { get; } = new();
    public string? VideoOut { get; set; }
    public string? AudioOut { get; set; }
    public int InputCount { get; private set; }

    /// <summary>Registers an input and returns its FFmpeg stream index.</summary>
    public int AddInput(params string[] args)
    {
        InputArgs.AddRange(args);
        // Indices start at 0 and follow call order, like FFmpeg's numbering of inputs, so each
        // call must register exactly one input.
        return InputCount++;
    }

    public void Chain(string chain) => Filter.Append(chain).Append(";\n");

    /// <summary>
    /// Drops the trailing separator left by Chain. An empty graph gives "".
    /// </summary>
    public string FilterText => Filter.ToString().TrimEnd(';', '\n', ' ');

    /// <summary>Approximate length of the input arguments (for choosing inline vs. file-based filter scripts).</summary>
    public int InputArgsLength => InputArgs.Sum(a => a.Length + 3);
}
