/*
 * Holds the agent's package name and two component names written as package, slash, class;
 * MainActivity uses the short leading-dot form.
 */
namespace UndergroundTool2.Core.Cloud;

public static class AgentPackage
{
    public const string Name = "com.soltalin.adbcloud.agent";
    public const string MainActivity = "com.soltalin.adbcloud.agent/.MainActivity";
    public const string InputAccessibilityService = "com.soltalin.adbcloud.agent/com.soltalin.adbcloud.agent.service.InputAccessibilityService";
}
