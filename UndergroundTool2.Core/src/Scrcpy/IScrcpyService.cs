namespace UndergroundTool2.Core.Scrcpy;

/// <summary>
/// Opens scrcpy windows; see <see cref="ScrcpyService"/>.
/// </summary>
public interface IScrcpyService
{
    event Action<ScrcpyClosedEarly>? ClosedEarly;

    bool Launch(string serial, ScrcpyOptions? options = null);
}
