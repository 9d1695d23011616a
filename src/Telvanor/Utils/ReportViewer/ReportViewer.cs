/*
 * Opens report previews for the reports interface by delegating each call to a new modal preview
 * form, passing all arguments through unchanged.
 */
using System.Collections.Generic;
using Engine.Reports;
using Microsoft.Reporting.WinForms;

namespace Telvanor.Utils.ReportViewer
{
    public class ReportViewer : IReportViewer
    {
        public void PreviewReport(string reportPath,
            ICollection<ReportDataSource> reportDataSources,
            string formCaption)
        {
            // A new form is created on every call, and the call blocks until the user closes the
            // preview, because the form shows itself with ShowDialog.
            new ReportViewerForm().PreviewReport(reportPath, reportDataSources, formCaption);
        }
    }
}
