/*
 * Shows a report preview over two data sources: a devices DataTable and a one-row anonymous
 * summary. Given a number of seconds, PickPdfAfter starts a WinForms timer before PreviewReport is
 * called, and its ticks run while the preview window is open. The first tick clicks the PDF export
 * item. Later ticks close any other open form, and once the ReportExport handler has run they
 * dispose the timer and close the window, so Run returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Reporting.WinForms;
using Telvanor.Utils.ReportViewer;

namespace Examples
{
    /// <summary>
    /// report [seconds]: opens the preview of a small report with two data sources; picking PDF
    /// in its Export menu shows the print warning. With seconds, the example picks PDF itself after
    /// that time, answers the warning with Cancel and closes the window.
    /// </summary>
    public static class ReportExample
    {
        public static int Run(string[] args)
        {
            var devices = new DataTable("Devices");
            devices.Columns.Add("Address");
            devices.Columns.Add("Name");
            devices.Rows.Add("1/1/1", "RR-PRO");
            devices.Rows.Add("1/1/2", "Tablo-RR-PRO");
            var sources = new List<ReportDataSource>
            {
                new ReportDataSource("Devices", devices),
                new ReportDataSource("Summary", new[] { new { Devices = devices.Rows.Count, Date = DateTime.Today.ToShortDateString() } })
            };
            if (args.Length > 0)
            {
                // int.Parse throws on a non-numeric argument; for example, 3 gives a first tick
                // after 3000 ms.
                PickPdfAfter(int.Parse(args[0]));
            }
            new Telvanor.Utils.ReportViewer.ReportViewer().PreviewReport("Reports/Devices.rdlc", sources, "Devices: preview");
            Console.WriteLine("preview closed");
            return 0;
        }

        private static void PickPdfAfter(int seconds)
        {
            var timer = new Timer { Interval = seconds * 1000 };
            var exported = false;
            ToolStripItem pdf = null;
            timer.Tick += (sender, e) =>
            {
                // After the first tick, the timer polls every 500 ms for the warning and the
                // export.
                timer.Interval = 500;
                var form = Application.OpenForms.OfType<ReportViewerForm>().Single();
                // Any open form other than the preview window is taken to be the warning.
                var warning = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                if (warning != null)
                {
                    Console.WriteLine($"warning shown: {warning.Text}; answering Cancel");
                    warning.Close();
                }
                else if (pdf == null)
                {
                    var viewer = form.Controls.OfType<Microsoft.Reporting.WinForms.ReportViewer>().Single();
                    // The handler is attached before the click, so it sees whether the export was
                    // cancelled.
                    viewer.ReportExport += (s, x) =>
                    {
                        Console.WriteLine($"{x.Extension.LocalizedName} export cancelled: {x.Cancel}");
                        exported = true;
                    };
                    // Single throws unless the toolbar has exactly one drop-down button with
                    // exactly one item named PDF.
                    pdf = viewer.Controls.OfType<ToolStrip>().Single().Items.OfType<ToolStripDropDownButton>().Single()
                        .DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "PDF");
                    Console.WriteLine($"window \"{form.Text}\" open; picking {pdf.Text}");
                    // Posted, so that this tick returns and the timer goes on during the warning.
                    form.BeginInvoke((Action)pdf.PerformClick);
                }
                else if (exported)
                {
                    // Disposing stops the timer, so no tick runs after the form is closed.
                    timer.Dispose();
                    form.Close();
                }
            };
            timer.Start();
        }
    }
}
