using Avalonia.Controls;

namespace VideoCut.App.Controls;

/// <summary>
/// One foldable tool in the Audio tab. The Key lets EditorView.OpenTool find and open it
/// ("audio.transcript"); it looks like every other Expander.fold.
/// </summary>
public class FoldSection : Expander
{
    public string Key { get; set; } = "";

    public FoldSection() => Classes.Add("fold");

    protected override Type StyleKeyOverride => typeof(Expander);
}
