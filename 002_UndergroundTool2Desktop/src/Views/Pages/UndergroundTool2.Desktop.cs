using global::System;
using global::Avalonia.Controls;
using global::Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace UndergroundTool2.Desktop.Views.Pages
{
    public partial class SettingsPage : UserControl
    {
        /// <summary>
        /// Fills the page with its loaded layout, or hands the page to a replacement loader when
        /// one is registered.
        /// </summary>
        private static void PopulateTrampoline(SettingsPage page)
        {
            // A registered replacement takes precedence and the built-in population below is
            // skipped.
            if (abp != null)
            {
                abp(page);
                return;
            }
            abq(XamlIlRuntimeHelpers.CreateRootServiceProviderV3((IServiceProvider)null), page);
        }
    }
}
