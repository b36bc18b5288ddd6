/*
 * Lists three footer emphasis levels: None, Strong and Destructive.
 */
namespace UndergroundTool2.Desktop.ViewModels;

public enum FooterEmphasis
{
    None,
    Strong,
    Destructive,
}
