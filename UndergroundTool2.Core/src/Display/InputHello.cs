namespace UndergroundTool2.Core.Display;

/// <summary>
/// What a device's input service says about itself the moment the channel opens.
///
/// It also re-speaks whenever it changes: <see cref="UndergroundTool2.Core.Display.InputSession"/>
/// listens for it after the hello and raises an event, so the values are not something that can be
/// read once and trusted for the session's life.
/// </summary>
public readonly record struct InputHello(int ScreenWidth, int ScreenHeight, uint Verbs, uint Actions, byte Rotation, byte MaxPointers)
{
    /// <summary>Bit values for <see cref="Verbs"/>.</summary>
    public const uint VerbTouch = 1u << 0;
    public const uint VerbScroll = 1u << 1;
    public const uint VerbAction = 1u << 2;
    public const uint VerbKey = 1u << 3;
    public const uint VerbText = 1u << 4;
    public const uint VerbWake = 1u << 5;
    public const uint VerbImeAction = 1u << 6;

    public bool AcceptsTouch => (Verbs & VerbTouch) != 0;
    public bool AcceptsWake => (Verbs & VerbWake) != 0;
    public bool AcceptsScroll => (Verbs & VerbScroll) != 0;
    public bool AcceptsText => (Verbs & VerbText) != 0;
    public bool AcceptsImeAction => (Verbs & VerbImeAction) != 0;
    /// <summary>
    /// Ids outside 0 to 31 return false rather than shifting past the width of the mask.
    /// </summary>
    public bool Offers(int actionId) => actionId is >= 0 and < 32 && (Actions & (1u << actionId)) != 0;
}
