/*
 * Holds the data behind an app details screen. Fixed overview rows and component groups are plain
 * records. Permission rows and the details object use generated observable properties, so the view
 * updates when permission state, notices, errors or the in-progress flag change.
 */
using System.Collections.Generic;

using Avalonia.Media;

using CommunityToolkit.Mvvm.ComponentModel;

namespace UndergroundTool2.Desktop.Views
{
    public sealed record AppDetailRow(string Label, string Value);

    public sealed partial class PermissionRow : ObservableObject
    {
        public PermissionRow(string name, bool hasSwitchColumn)
        {
            this.Name = name;
            this.HasSwitchColumn = hasSwitchColumn;
            // Starts as an empty string so the generated State property is never null.
            this.state = "";
        }

        public string Name { get; }
        public bool HasSwitchColumn { get; }

        /// <summary>
        /// Each of these fields gets a generated public property that raises change notifications.
        /// </summary>
        [ObservableProperty] private string state;
        [ObservableProperty] private IBrush? color;
        [ObservableProperty] private bool isGranted;
        [ObservableProperty] private bool isChangeable;
    }

    public sealed record ComponentGroup(string Header, IReadOnlyList<string> Items, bool StartExpanded);

    public sealed partial class AppDetailsView : ObservableObject
    {
        /// <summary>
        /// Required init-only members, so the object initializer must set all five.
        /// </summary>
        public required string PackageName { get; init; }
        public required IReadOnlyList<AppDetailRow> Overview { get; init; }
        public required string PermissionsHeader { get; init; }
        public required IReadOnlyList<PermissionRow> Permissions { get; init; }
        public required IReadOnlyList<ComponentGroup> Components { get; init; }

        [ObservableProperty] private string notice = "";
        [ObservableProperty] private string error = "";

        [ObservableProperty] private bool isChanging;
    }
}
