/*
 * Three install kinds, where None is zero and so the default.
 */
namespace UndergroundTool2.Core;

public enum InstallKind
{
    None = 0,
    Msi = 1,
    Deb = 2,
}
