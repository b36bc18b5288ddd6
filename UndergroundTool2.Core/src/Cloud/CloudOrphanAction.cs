using System.Text.Json.Serialization;

namespace UndergroundTool2.Core.Cloud;

/// <summary>What to do with a group its owner left behind.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<CloudOrphanAction>))]
public enum CloudOrphanAction
{
    TransferToAdmin,
    TransferToUser,
    Delete,
}
