// Stand-in for Microsoft.Reporting.WinForms.ReportViewer, the report viewer control (no package
// serves it here; a report renderer is not rebuilt). A plain control: RefreshReport shows the
// report path and the rows of each bound data source as text, and the Export menu lists the
// visible formats. Choosing one raises ReportExport; unless a handler sets Cancel, the shown text
// is saved to a file the user picks (no PDF, Excel or Word layout is rendered).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Microsoft.Reporting.WinForms
{
    public class ReportViewer : UserControl
    {
        private readonly TextBox view = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            TabStop = false
        };

        private readonly ToolStripDropDownButton exportButton = new ToolStripDropDownButton("Export");

        public ReportViewer()
        {
            var toolStrip = new ToolStrip();
            toolStrip.Items.Add(exportButton);
            Controls.Add(view);
            Controls.Add(toolStrip);
        }

        public event ExportEventHandler ReportExport;

        public LocalReport LocalReport { get; } = new LocalReport();

        // Kept for the callers; the text view has no document map, zoom or server mode.
        public bool ShowDocumentMapButton { get; set; }

        public bool DocumentMapCollapsed { get; set; }

        public ZoomMode ZoomMode { get; set; }

        public ProcessingMode ProcessingMode { get; set; }

        public void SetDisplayMode(DisplayMode mode)
        {
            // One text layout serves both modes.
        }

        public void RefreshReport()
        {
            var text = new StringBuilder();
            text.AppendLine("Report: " + LocalReport.ReportPath);
            foreach (var source in LocalReport.DataSources)
            {
                text.AppendLine();
                text.AppendLine("Data source: " + source.Name);
                foreach (var row in Rows(source.Value))
                {
                    text.AppendLine("  " + row);
                }
            }
            view.Text = text.ToString();

            exportButton.DropDownItems.Clear();
            foreach (var extension in LocalReport.ListRenderingExtensions().Where(e => e.IsVisible))
            {
                exportButton.DropDownItems.Add(extension.LocalizedName, null, (sender, e) => Export(extension));
            }
        }

        private void Export(RenderingExtension extension)
        {
            var args = new ReportExportEventArgs(extension);
            ReportExport?.Invoke(this, args);
            if (args.Cancel)
            {
                return;
            }
            using (var dialog = new SaveFileDialog { Filter = "Text (*.txt)|*.txt", FileName = Path.GetFileNameWithoutExtension(LocalReport.ReportPath) })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    File.WriteAllText(dialog.FileName, view.Text);
                }
            }
        }

        // A DataTable or other list source gives its list; each row shows its properties.
        private static IEnumerable<string> Rows(object value)
        {
            var rows = value is IListSource listSource ? listSource.GetList() : value as IEnumerable;
            foreach (var row in rows ?? new object[0])
            {
                var properties = TypeDescriptor.GetProperties(row).Cast<PropertyDescriptor>();
                yield return row is string || !properties.Any()
                    ? Convert.ToString(row)
                    : string.Join("; ", properties.Select(p => p.Name + " = " + p.GetValue(row)));
            }
        }
    }
}
