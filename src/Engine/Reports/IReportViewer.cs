using System.Collections.Generic;
using Microsoft.Reporting.WinForms;

namespace Engine.Reports
{
    /// <summary>
    /// Предварительный просмотр отчёта.
    /// </summary>
    public interface IReportViewer
    {
        /// <summary>
        /// Shows the report at reportPath with the given data sources in a modal window titled
        /// formCaption; returns when the window is closed.
        /// </summary>
        void PreviewReport(string reportPath,
            ICollection<ReportDataSource> reportDataSources,
            string formCaption);
    }
}
