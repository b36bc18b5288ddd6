namespace UndergroundTool2.Core.Display;

/// <summary>
/// Stream geometry announced by the display capture app's header.
/// </summary>
public sealed record DisplayStreamHeader(string Codec, int Width, int Height);

/// <summary>
/// One encoded access unit from the stream. <paramref name="IsCodecConfig"/> marks the codec
/// configuration record the decoder must be configured with before any frames are fed.
/// </summary>
public sealed record DisplayFrame(
    bool IsCodecConfig,
    bool IsKeyFrame,
    long PresentationTimeUs,
    byte[] Payload) : IEquatable<DisplayFrame>;
