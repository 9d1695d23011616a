/*
 * Checks that ReportViewerForm loads the given report path and data sources into its single
 * ReportViewer, shows the given caption, and offers PDF as the only export format.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Reporting.WinForms;
using Telvanor.Utils.ReportViewer;
using Xunit;

namespace EmbeddedHardwareRobotics.Tests
{
    public class ReportViewerTests
    {
        [Fact]
        public void PreviewHandsCaptionPathAndSourcesToTheViewerWithExcelAndWordHidden()
        {
            var sources = new List<ReportDataSource>
            {
                new ReportDataSource("Devices", new[] { new { Name = "RR-PRO", Serial = 17 } }),
                new ReportDataSource("Zones", new[] { "Zone 1", "Zone 2" })
            };
            using (var form = new ReportViewerForm())
            {
                var viewer = form.Controls.OfType<Microsoft.Reporting.WinForms.ReportViewer>().Single();
                string caption = null;
                string[] formats = null;
                // The caption and the export list are only read once the form is on screen, and
                // closing it there lets the preview call return.
                form.Shown += (sender, e) =>
                {
                    caption = form.Text;
                    // The viewer's toolbar has a single drop-down button, the export menu, and the
                    // texts of its items are the offered formats.
                    formats = viewer.Controls.OfType<ToolStrip>().Single().Items.OfType<ToolStripDropDownButton>().Single()
                        .DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
                    form.Close();
                };

                // The assertions below need the Shown handler to have run, so this call is
                // expected to return only after the form has been shown and closed.
                form.PreviewReport("Reports/Devices.rdlc", sources, "Devices: preview");

                Assert.Equal("Devices: preview", caption);
                Assert.Equal("Reports/Devices.rdlc", viewer.LocalReport.ReportPath);
                // Assert.Equal compares the two collections element by element, so both sources
                // must arrive in their original order.
                Assert.Equal(sources, viewer.LocalReport.DataSources);
                Assert.Equal(new[] { "PDF" }, formats);
            }
        }
    }
}
