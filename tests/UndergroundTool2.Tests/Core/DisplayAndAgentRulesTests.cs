/*
 * Tests the agent screen pieces at the byte level: DisplayStreamReader parsing a 12-byte header
 * and frames with a 12-byte head, InputMessageWriter's wire messages, DisplayInputMapper's
 * letterbox mapping, InputWriteGate's one-at-a-time rule, and the AgentVersion and
 * CloudPowerWarning rules. Header and Frame build the big-endian bytes each reader test feeds
 * through a MemoryStream.
 */
using System.Buffers.Binary;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Core.Display;

namespace UndergroundTool2.Tests.Core;

/// <summary>
/// The rules the agent's screen and the agent jobs rest on (hosts.md §3.2): the display stream's framing, the input
/// messages, the pointer mapping, the write gate, agent versions and the reboot warnings of cloud sessions.
/// </summary>
public class DisplayAndAgentRulesTests
{
    /// <summary>
    /// Four ASCII codec bytes, then width and height as big-endian 32-bit integers.
    /// </summary>
    private static byte[] Header(string codec, int width, int height)
    {
        var bytes = new byte[12];
        System.Text.Encoding.ASCII.GetBytes(codec).CopyTo(bytes, 0);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(4), width);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(8), height);
        return bytes;
    }

    /// <summary>
    /// Eight bytes of time and flags, a 32-bit length, then payloadBytes of filler; length and
    /// payloadBytes may differ to build broken frames.
    /// </summary>
    private static byte[] Frame(ulong timeAndFlags, int length, int payloadBytes)
    {
        var bytes = new byte[12 + payloadBytes];
        BinaryPrimitives.WriteUInt64BigEndian(bytes, timeAndFlags);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(8), length);
        bytes.AsSpan(12).Fill(0x65);
        return bytes;
    }

    [Fact]
    public async Task DisplayStream_ReadsHeaderAndFlaggedFramesUntilACleanEnd()
    {
        // Bit 63 marks codec config and bit 62 a key frame; the low bits are the time, so
        // (1<<63)|7 is a config frame at 7 µs.
        var stream = new MemoryStream([.. Header("h264", 360, 640), .. Frame((1UL << 63) | 7, 3, 3), .. Frame((1UL << 62) | 50_000, 2, 2)]);
        var reader = new DisplayStreamReader(stream);
        Assert.Equal(new DisplayStreamHeader("h264", 360, 640), await reader.ReadHeaderAsync());
        var config = await reader.ReadFrameAsync();
        Assert.True(config!.IsCodecConfig);
        Assert.False(config.IsKeyFrame);
        Assert.Equal(7, config.PresentationTimeUs);
        Assert.Equal(3, config.Payload.Length);
        var key = await reader.ReadFrameAsync();
        Assert.True(key!.IsKeyFrame);
        Assert.False(key.IsCodecConfig);
        Assert.Equal(50_000, key.PresentationTimeUs);
        // After the last whole frame, end of stream reads as null rather than an error.
        Assert.Null(await reader.ReadFrameAsync());
        // A stream that closes before its first byte sent nothing; it is not malformed.
        Assert.Null(await new DisplayStreamReader(new MemoryStream()).ReadHeaderAsync());
    }

    /// <summary>
    /// A header cut to 5 bytes ends early; uppercase H264, h265, zero width and height 8193 are
    /// refused as invalid data.
    /// </summary>
    public static TheoryData<byte[], Type> BadHeaders => new()
    {
        { Header("h264", 360, 640)[..5], typeof(EndOfStreamException) },
        { Header("H264", 360, 640), typeof(InvalidDataException) },
        { Header("h265", 360, 640), typeof(InvalidDataException) },
        { Header("h264", 0, 640), typeof(InvalidDataException) },
        { Header("h264", 360, 8193), typeof(InvalidDataException) },
    };

    [Theory]
    [MemberData(nameof(BadHeaders))]
    public async Task DisplayStream_RefusesABadHeader(byte[] bytes, Type error) =>
        await Assert.ThrowsAsync(error, () => new DisplayStreamReader(new MemoryStream(bytes)).ReadHeaderAsync());

    /// <summary>
    /// A head cut to 7 bytes, or a payload shorter than its length (10 promised, 4 sent), ends
    /// early; length 0, -1 or above 8 MiB is invalid.
    /// </summary>
    public static TheoryData<byte[], Type> BadFrames => new()
    {
        { Frame(0, 3, 3)[..7], typeof(EndOfStreamException) },
        { Frame(0, 0, 0), typeof(InvalidDataException) },
        { Frame(0, -1, 0), typeof(InvalidDataException) },
        { Frame(0, 8 * 1024 * 1024 + 1, 0), typeof(InvalidDataException) },
        { Frame(0, 10, 4), typeof(EndOfStreamException) },
    };

    [Theory]
    [MemberData(nameof(BadFrames))]
    public async Task DisplayStream_RefusesABadFrame(byte[] bytes, Type error) =>
        await Assert.ThrowsAsync(error, () => new DisplayStreamReader(new MemoryStream(bytes)).ReadFrameAsync());

    [Fact]
    public void InputMessages_AreTheWireBytesTheAgentReads()
    {
        // Each message starts with a type byte, a flag byte and a big-endian 16-bit payload
        // length: touch is type 1 with 20 bytes, and Text sets the flag for insertAtCursor and
        // counts UTF-8 bytes (a is 1, é is 2, so 3). In the touch payload 360 and 640 travel as
        // 32-bit values, 720 and 1280 as 16-bit, and 12345 as the last 32 bits.
        Assert.Equal(
            [1, 0, 0, 20, 0, 0, 0xFF, 0xFF, 0, 0, 1, 0x68, 0, 0, 2, 0x80, 2, 0xD0, 5, 0, 0, 0, 0x30, 0x39],
            InputMessageWriter.Touch(TouchAction.Down, 0, 360, 640, 720, 1280, 12345));
        // Notches travel as 1/256ths, rounded, and clamp to the short range rather than wrap.
        var scroll = InputMessageWriter.Scroll(1, 2, 720, 1280, 1.5, -1000, 9);
        Assert.Equal([2, 0, 0, 20], scroll[..4]);
        // 1.5 notches × 256 = 384; −1000 × 256 = −256000, which clamps to −32768.
        Assert.Equal(384, BinaryPrimitives.ReadInt16BigEndian(scroll.AsSpan(16)));
        Assert.Equal(short.MinValue, BinaryPrimitives.ReadInt16BigEndian(scroll.AsSpan(18)));
        Assert.Equal([3, 0, 0, 4, 0, 2, 0, 0], InputMessageWriter.Action(2));
        Assert.Equal([4, 1, 0, 3, (byte)'a', 0xC3, 0xA9], InputMessageWriter.Text("aé", insertAtCursor: true));
        Assert.Equal([6, 0, 0, 0], InputMessageWriter.Wake());
        Assert.Equal([7, 0, 0, 0], InputMessageWriter.ImeAction());
        // A NUL is refused; 2048 é are 4096 UTF-8 bytes and fit, 2049 are 4098 and are refused.
        Assert.Throws<ArgumentException>(() => InputMessageWriter.Text("a\0b", false));
        Assert.Throws<ArgumentException>(() => InputMessageWriter.Text(new string('é', 2049), false));
        Assert.Equal(4 + 4096, InputMessageWriter.Text(new string('é', 2048), false).Length);
    }

    [Theory]
    // A 1080x1920 frame in an 800x800 view is drawn 450 wide with bars of 175 either side.
    [InlineData(400, 400, 800, 800, true, 540, 960)]
    [InlineData(175, 0, 800, 800, true, 0, 0)]
    [InlineData(174, 400, 800, 800, false, 0, 0)]
    [InlineData(626, 400, 800, 800, false, 0, 0)]
    [InlineData(624.99, 799.99, 800, 800, true, 1079, 1919)]
    [InlineData(10, 10, 0, 800, false, 0, 0)]
    public void InputMapper_MapsThePictureAndRefusesTheBars(double x, double y, double width, double height, bool mapped, int frameX, int frameY)
    {
        // Traced: x 400 is 225 into the 450-wide picture, 225/450 × 1080 = 540, and y 400 is half
        // of 800, so 960. The picture spans 175 to 625, so 174 and 626 fall in the bars, 624.99
        // truncates to 1079, and a zero-width view maps nothing; refused points give 0, 0.
        Assert.Equal(mapped, DisplayInputMapper.TryMap(x, y, width, height, 1080, 1920, out var mappedX, out var mappedY));
        Assert.Equal((frameX, frameY), (mappedX, mappedY));
    }

    [Fact]
    public async Task InputWriteGate_DeclinesWhileOneRunsAndReopensAfterTheBound()
    {
        // The gate allows one write at a time but stops waiting after 200 ms; the first write
        // never finishes, so the second is declined.
        var gate = new InputWriteGate(TimeSpan.FromMilliseconds(200));
        var first = new TaskCompletionSource();
        var failures = new List<Exception>();
        Assert.True(gate.TryWrite(() => first.Task, failures.Add));
        Assert.False(gate.TryWrite(() => Task.CompletedTask));
        // The wedged write outlives the bound: the gate opens again, and its late failure is still reported.
        await Task.Delay(400);
        Assert.True(gate.TryWrite(() => Task.CompletedTask));
        first.SetException(new IOException("late"));
        await Task.Delay(100);
        Assert.Equal("late", Assert.Single(failures).Message);
        // A write that throws at once is reported and leaves the gate open.
        Assert.True(gate.TryWrite(() => throw new InvalidOperationException("now"), failures.Add));
        Assert.True(gate.TryWrite(() => Task.CompletedTask));
        Assert.Equal("now", failures[1].Message);
    }

    /// <summary>
    /// Columns: installed, published, IsBehind, IsBehindPublished. A leading v and a missing patch
    /// number compare equal; a prerelease of an older triple is behind but not behind the published
    /// build; null or unparseable input is not behind.
    /// </summary>
    [Theory]
    [InlineData("0.11.9", "0.12.0", true, true)]
    [InlineData("v0.12.0", "0.12.0", false, false)]
    [InlineData("1.4", "1.4.0", false, false)]
    [InlineData("0.12.1", "0.12.0", false, false)]
    [InlineData("0.11.0-dev", "0.12.0", true, false)]
    [InlineData(null, "0.12.0", false, false)]
    [InlineData("0.11.0", "garbage", false, false)]
    public void AgentVersion_BehindOnTheTripleAndNeverForAPrerelease(string? installed, string? published, bool behind, bool behindPublished)
    {
        Assert.Equal(behind, AgentVersion.IsBehind(installed, published));
        Assert.Equal(behindPublished, AgentVersion.IsBehindPublished(installed, published));
    }

    /// <summary>
    /// Columns: session target, reboot target, Mode, whether the agent can serve, and a phrase the
    /// warning must contain; only containment is checked.
    /// </summary>
    [Theory]
    [InlineData(CloudSessionTarget.Synthetic, RebootTarget.System, "W", false, "the Remote screen window opens")]
    [InlineData(CloudSessionTarget.Synthetic, RebootTarget.Bootloader, "W", false, "sideload can never be reached over the cloud at all, on this session")]
    [InlineData(CloudSessionTarget.Adbd, RebootTarget.Recovery, "W", false, "ends cloud access until someone")]
    [InlineData(CloudSessionTarget.Adbd, RebootTarget.System, "W", true, "wireless debugging sometimes needs")]
    [InlineData(CloudSessionTarget.Adbd, RebootTarget.System, "T", true, "reachable through its agent afterwards")]
    [InlineData(CloudSessionTarget.Adbd, RebootTarget.System, "T", false, "only somebody at the device can arm it again")]
    [InlineData(CloudSessionTarget.Adbd, RebootTarget.System, null, false, "Cloud access may not come back")]
    public void PowerWarning_FitsTheSessionTheTargetAndTheRoute(CloudSessionTarget session, RebootTarget target, string? mode, bool agent, string expected)
    {
        var device = new CloudDevice { DeviceId = "d", Name = "Phone", Mode = mode, SyntheticAvailable = agent };
        Assert.Contains(expected, CloudPowerWarning.For(device, target, session));
    }
}
