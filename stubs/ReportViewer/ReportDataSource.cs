// Stand-in for Microsoft.Reporting.WinForms.ReportDataSource of the report viewer control (no
// package serves it here): a named data set; Value is a DataTable, a list source or a sequence of
// rows.
namespace Microsoft.Reporting.WinForms
{
    public class ReportDataSource
    {
        public ReportDataSource(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }
}
