// Stand-in for CsvHelper.Excel (not served): ExcelParser/ExcelSerializer read and write the first worksheet of an
// Excel workbook with ClosedXML.
using System;
using System.Linq;
using ClosedXML.Excel;
using CsvHelper.Configuration;

namespace CsvHelper.Excel
{
    public class ExcelParser : ICsvParser
    {
        private readonly XLWorkbook _workbook;
        private readonly IXLRange _range;
        private int _row;

        public ExcelParser(string path, CsvConfiguration configuration = null)
        {
            Configuration = configuration ?? new CsvConfiguration();
            _workbook = new XLWorkbook(path);
            _range = _workbook.Worksheet(1).RangeUsed();
        }

        public CsvConfiguration Configuration { get; }

        /// <summary>The next row of the used range (every row as wide as the range), or null after the last one.</summary>
        public string[] Read()
        {
            if (_range == null || _row >= _range.RowCount())
                return null;
            _row++;
            return Enumerable.Range(1, _range.ColumnCount())
                .Select(column => Convert.ToString(_range.Cell(_row, column).Value, Configuration.CultureInfo))
                .ToArray();
        }

        public void Dispose()
        {
            _workbook.Dispose();
        }
    }

    public class ExcelSerializer : ICsvSerializer
    {
        private readonly string _path;
        private readonly XLWorkbook _workbook;
        private readonly IXLWorksheet _worksheet;
        private int _row;

        /// <summary>Writes to a new worksheet "Export", saved to the path when disposed.</summary>
        public ExcelSerializer(string path, CsvConfiguration configuration = null)
        {
            _path = path;
            Configuration = configuration ?? new CsvConfiguration();
            Configuration.QuoteNoFields = true;
            _workbook = new XLWorkbook();
            _worksheet = _workbook.Worksheets.Add("Export");
        }

        public CsvConfiguration Configuration { get; }

        public void Write(string[] record)
        {
            _row++;
            for (int i = 0; i < record.Length; i++)
            {
                var cell = _worksheet.Cell(_row, i + 1);
                cell.Value = record[i];
                // A field read as a date gets a date format, so that the sheet shows the date and not its serial number.
                if (cell.DataType == XLDataType.DateTime)
                    cell.Style.DateFormat.Format = "yyyy-mm-dd hh:mm";
            }
        }

        public void Dispose()
        {
            _workbook.SaveAs(_path);
            _workbook.Dispose();
        }
    }
}
