namespace VideoCut.Core.Model;

public enum MediaKind { Video, Audio, Image }

public enum TrackKind { Video, Audio, Text }

/// <summary>
/// A transition on a clip's boundary.
/// `None` is the kind a fresh spec starts as; setting `Kind = None` clears the
/// transition.
/// </summary>
public enum TransitionKind
{
    /// <summary>
    /// None is value 0, the enum default, so an unset field reads as None.
    /// </summary>
    None,
    Dissolve,
    SlideLeft, SlideRight, SlideUp, SlideDown,
    PushLeft, PushRight, PushUp, PushDown,
    WipeLeft, WipeRight, WipeUp, WipeDown,
    ZoomIn, ZoomOut,
    DipToBlack, DipToWhite,
}
