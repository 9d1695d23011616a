// Stand-in for Microsoft.Reporting.WinForms.LocalReport of the report viewer control (no package
// serves it here): the report definition's path, its bound data sources and the export formats.
// The stand-in renders no layout; the viewer shows the path and the data.
namespace Microsoft.Reporting.WinForms
{
    public class LocalReport
    {
        // The same instances on every call, so that a format hidden by a caller stays hidden.
        private readonly RenderingExtension[] extensions =
        {
            new RenderingExtension("Excel"),
            new RenderingExtension("PDF"),
            new RenderingExtension("Word")
        };

        public string ReportPath { get; set; }

        public ReportDataSourceCollection DataSources { get; } = new ReportDataSourceCollection();

        public RenderingExtension[] ListRenderingExtensions()
        {
            return (RenderingExtension[])extensions.Clone();
        }
    }
}
