namespace VideoCut.Core.Rendering;

/// <summary>Color-grading preset: a 20-element color matrix plus its default
/// Brightness/Contrast/Saturation/Temperature values.</summary>
public sealed record ColorPreset(string Name, double[] Matrix,
    double Brightness = 0, double Contrast = 1, double Saturation = 1, double Temperature = 0);
