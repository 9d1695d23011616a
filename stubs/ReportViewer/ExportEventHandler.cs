// Stand-in for Microsoft.Reporting.WinForms.ExportEventHandler of the report viewer control (no
// package serves it here).
namespace Microsoft.Reporting.WinForms
{
    public delegate void ExportEventHandler(object sender, ReportExportEventArgs e);
}
