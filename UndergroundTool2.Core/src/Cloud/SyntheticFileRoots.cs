using System.IO;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Synthetic file browser roots for the cloud mirror. Operations are confined to the agent's files directory, shared storage and the temporary folder.
/// </summary>
public static class SyntheticFileRoots
{
	public const string AgentFiles = "/sdcard/Android/data/com.soltalin.adbcloud.agent/files";

	/// <summary>
	/// The roots the file browser offers.
	/// </summary>
	public static IReadOnlyList<string> All { get; } =
	[
		Shared,
		AgentFiles,
		Tmp
	];

	public const string Shared = "/sdcard";

	public const string Tmp = "/data/local/tmp";

	/// <summary>
	/// Landing and All both refer to AgentFiles, so changing the agent folder needs only one edit.
	/// </summary>
	public const string Landing = AgentFiles;

	/// <summary>A fixed sentence rather than one naming <see cref="Landing"/>. The folder the browser actually lands in is named by the tree entry itself.</summary>
	public const string WhereToLook = "This session is served by the agent, which can reach only the folders the tree offers next to /.";

	/// <remarks>The path the file of the same name has inside <see cref="AgentFiles"/>.</remarks>
	public static string AgentFilesPathFor(string localFile) => AgentFiles + "/" + Path.GetFileName(localFile);
}
