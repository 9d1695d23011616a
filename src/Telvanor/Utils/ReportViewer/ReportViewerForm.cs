using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Reporting.WinForms;
using System.Reflection;

namespace Telvanor.Utils.ReportViewer
{
    public partial class ReportViewerForm : Form
    {
        public const string PrintWarning = " При печати шаблонов из файла PDF для обеспечения \r\n" +
                                           " правильного форматирования шаблонов\r\n" +
                                           " необходимо выставлять соответствующие режимы печати:\r\n" +
                                           "    - при печати из Acrobat Reader DC выставлять режим 'Реальный размер';\r\n" +
                                           "    - при печати из браузера Google Chrome убирать галочку из Checkbox 'По размеру страницы'.";
        public const string PrintWarningCaption = "Предупреждения о режимах печати шаблонов из PDF файлов";

        public ReportViewerForm()
        {
            InitializeComponent();
        }

        private void ReportViewerForm_Load(object sender, EventArgs e)
        {
            // Load fires inside ShowDialog, after PreviewReport has set the path and data sources,
            // so this refresh uses them.
            reportViewer.RefreshReport();
        }

        /// <summary>
        /// Вывести предварительный просмотр печати формы и данных
        /// </summary>
        /// <param name="reportPath">Путь к файлу .rdlc</param>
        /// <param name="reportDataSources">Набор источников данных для отчета</param>
        /// <param name="formCaption">Заголовок окна предварительного просмотра печати</param>
        public void PreviewReport(string reportPath,
            ICollection<ReportDataSource> reportDataSources,
            string formCaption)
        {
            Text = formCaption;
            reportViewer.LocalReport.ReportPath = reportPath;
            // Clearing first keeps only the supplied sources bound.
            reportViewer.LocalReport.DataSources.Clear();
            // Hidden here, before the report is refreshed and the window is shown.
            SetVisibilityOnRenderingExtension("Excel", false);
            SetVisibilityOnRenderingExtension("Word", false);

            // A null collection throws here; an empty one leaves the report with no data sources.
            foreach (var reportDataSource in reportDataSources)
            {
                reportViewer.LocalReport.DataSources.Add(reportDataSource);
            }
            reportViewer.RefreshReport();

            reportViewer.AutoScaleMode = AutoScaleMode.None;
            reportViewer.AutoSize = false;
            reportViewer.DocumentMapCollapsed = false;
            reportViewer.ProcessingMode = Microsoft.Reporting.WinForms.ProcessingMode.Local;
            reportViewer.SetDisplayMode(Microsoft.Reporting.WinForms.DisplayMode.PrintLayout);
            reportViewer.PerformLayout();
            // Modal: blocks the caller until the window is closed.
            ShowDialog();
        }

        /// <summary>
        /// Сообщить о предупреждении перед печатью шаблонов в PDF формате.
        /// </summary>
        private void reportViewer_ReportExport(object sender, ReportExportEventArgs e)
        {
            // если хотят экспортировать в PDF или Excel, то нужно вывести предупреждение о режимах печати в PDF
            if (e.Extension.LocalizedName == "Excel" || e.Extension.LocalizedName == "PDF")
            {
                // The OK/Cancel hint is added only here, so PrintWarning alone carries no button
                // text.
                var addendum = "\r\n" +
                               "  Если Вы намерены продолжить экспорт, нажмите 'ОК',\r\n" +
                               "  иначе, нажмите 'Отмена'.";

                // Only Cancel stops the export; closing the box also returns Cancel.
                if (MessageBox.Show(this, PrintWarning + addendum, PrintWarningCaption, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning)
                    == DialogResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Изменить парамеры печати или экспорта в файл форм и данных в конкретный формат
        /// </summary>
        /// <param name="extensionName">
        /// Название расширения документа:
        /// Excel, Word, Image, PDF, CSV, XML
        /// </param>
        /// <param name="visible">Видимо или нет</param>
        private void SetVisibilityOnRenderingExtension(string extensionName, bool visible)
        {
            // Matching is on LocalizedName; with no match nothing changes.
            var extension = reportViewer.LocalReport.ListRenderingExtensions()
                .FirstOrDefault(e => e.LocalizedName == extensionName);

            // если экстеншн был, то меняем доступность его для печати или экспорта
            if (extension != null)
            {
                // m_isVisible is a private field of the rendering extension, set through
                // reflection; if the field is absent, the format silently stays visible.
                var fieldInfo = extension.GetType().GetField("m_isVisible",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (fieldInfo != null)
                {
                    fieldInfo.SetValue(extension, visible);
                }
            }
        }
    }
}
