using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using FluentAvalonia.UI.Controls;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views;

// Fluent dialog for ADB-over-WiFi: connect + the one USB prerequisite.
public class WlanConnectDialog : FAContentDialog
{
    public WlanConnectDialog(WlanConnectViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Opened += (_, _) => viewModel.OnOpenedAsync();
    }

    protected override Type StyleKeyOverride => typeof(FAContentDialog);

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
