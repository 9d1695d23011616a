// Stand-in for Microsoft.Reporting.WinForms.ProcessingMode of the report viewer control (no
// package serves it here); the stand-in only processes locally.
namespace Microsoft.Reporting.WinForms
{
    public enum ProcessingMode
    {
        Local,
        Remote
    }
}
