/*
 * Reasons a file cannot be edited; EditableText.Decode sets three of them.
 */
namespace UndergroundTool2.Core.Adb;

public enum NotEditableReason
{
    TooLarge = 0,
    Binary = 1,
    NotUtf8 = 2,
    NotRegularFile = 3,
    NotWritable = 4,
}
