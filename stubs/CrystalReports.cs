// Stand-in for Crystal Reports, a renderer that can't be had here: the members that PDFGenerate calls.
// Export writes the data source's rows, one line each, to the disk file; no layout and no real PDF.
using System.Data;
using System.IO;
using System.Linq;
using CrystalDecisions.Shared;

namespace CrystalDecisions.Shared
{
    public enum ExportDestinationType { DiskFile }

    public enum ExportFormatType { PortableDocFormat }

    public class DiskFileDestinationOptions
    {
        public string DiskFileName { get; set; }
    }

    public class PdfRtfWordFormatOptions { }

    public class ExportOptions
    {
        public ExportDestinationType ExportDestinationType { get; set; }
        public ExportFormatType ExportFormatType { get; set; }
        public object DestinationOptions { get; set; }
        public object FormatOptions { get; set; }
    }
}

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument
    {
        private DataTable dataSource;

        public ExportOptions ExportOptions { get; } = new ExportOptions();

        public void Load(string fileName) { }

        public void SetDataSource(DataTable dataTable)
        {
            dataSource = dataTable;
        }

        public void Export()
        {
            string fileName = ((DiskFileDestinationOptions)ExportOptions.DestinationOptions).DiskFileName;
            File.WriteAllLines(fileName, dataSource.Rows.Cast<DataRow>().Select(row => string.Join("\t", row.ItemArray)));
        }
    }
}
