/*
 * Declares a six-member enumeration; Nothing is first, so it is the zero default.
 */
namespace VideoCut.App.ViewModels;

public enum QuickNeed
{
    Nothing,
    Video,
    TwoShots,
    Sound,
    Speech,
    Music,
}
