// Stand-in for Microsoft.Reporting.WinForms.ZoomMode of the report viewer control (no package
// serves it here); the stand-in's text view has no zoom.
namespace Microsoft.Reporting.WinForms
{
    public enum ZoomMode
    {
        FullPage,
        PageWidth,
        Percent
    }
}
