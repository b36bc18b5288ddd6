/*
 * Names a cloud group's two visibility states; an unset CloudGroup.Visibility is Managed, the zero
 * value.
 */
namespace UndergroundTool2.Core.Cloud;

public enum CloudGroupVisibility
{
    Managed,

    Unmanaged
}
