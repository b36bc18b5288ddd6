namespace UndergroundTool2.Core.Adb;

/// <summary>
/// One permission the package declares, and its state -- the line the app
/// manager shows for it, and all it decides anything from.
///
/// <para><paramref name="Name"/> is the fully qualified permission
/// (<c>android.permission.CAMERA</c>).</para>
/// </summary>
public sealed record AppPermission(string Name, PermissionKind Kind, bool Granted, bool IsFixed)
{
	/// <summary>What a grant or a revoke may act on: a runtime permission ADB
	/// supports and Android lets change. Install and signature permissions, and
	/// fixed ones, are shown only.</summary>
	public bool IsChangeable => Kind == PermissionKind.Runtime && !IsFixed;
}
