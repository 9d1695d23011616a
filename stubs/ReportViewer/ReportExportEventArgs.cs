// Stand-in for Microsoft.Reporting.WinForms.ReportExportEventArgs of the report viewer control (no
// package serves it here): the format being exported; setting Cancel stops the export.
using System.ComponentModel;

namespace Microsoft.Reporting.WinForms
{
    public class ReportExportEventArgs : CancelEventArgs
    {
        internal ReportExportEventArgs(RenderingExtension extension)
        {
            Extension = extension;
        }

        public RenderingExtension Extension { get; }
    }
}
