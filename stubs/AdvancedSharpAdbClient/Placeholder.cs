namespace AdvancedSharpAdbClient; internal static class Placeholder {}
