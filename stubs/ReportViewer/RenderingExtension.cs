// Stand-in for Microsoft.Reporting.WinForms.RenderingExtension of the report viewer control (no
// package serves it here): an export format. Its visibility is the private field m_isVisible,
// which callers set through reflection to hide a format from the export list.
namespace Microsoft.Reporting.WinForms
{
    public class RenderingExtension
    {
        private bool m_isVisible = true;

        internal RenderingExtension(string localizedName)
        {
            LocalizedName = localizedName;
        }

        public string LocalizedName { get; }

        internal bool IsVisible => m_isVisible;
    }
}
