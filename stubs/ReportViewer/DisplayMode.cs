// Stand-in for Microsoft.Reporting.WinForms.DisplayMode of the report viewer control (no package
// serves it here); the stand-in has one text layout for both modes.
namespace Microsoft.Reporting.WinForms
{
    public enum DisplayMode
    {
        Normal,
        PrintLayout
    }
}
