// Stand-in for Microsoft.Reporting.WinForms.ReportDataSourceCollection of the report viewer
// control (no package serves it here): the data sources bound to a local report.
using System.Collections.ObjectModel;

namespace Microsoft.Reporting.WinForms
{
    public class ReportDataSourceCollection : Collection<ReportDataSource>
    {
    }
}
