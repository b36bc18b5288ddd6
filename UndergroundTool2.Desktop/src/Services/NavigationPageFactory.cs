using System;
using Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// Creates <see cref="NavigationView"/> pages from a <c>Type</c>, resolved through the
/// service provider.
/// </summary>
public sealed class NavigationPageFactory(IServiceProvider serviceProvider) : IFANavigationPageFactory
{
    /// <summary>
    /// Throws if the page type is not registered with the service provider, or if it is not a
    /// Control.
    /// </summary>
    public Control GetPage(Type srcType) => (Control)serviceProvider.GetRequiredService(srcType);

    public Control GetPageFromObject(object target) => throw new NotSupportedException("Navigation is by page type; see MainWindow.");
}
