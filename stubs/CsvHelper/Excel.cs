// Stand-in for CsvHelper.Excel (not served): ExcelParser/ExcelSerializer read and write the first worksheet of an
// Excel workbook with ClosedXML. The add-in's file dialogs also offer .csv names, so a file that is not a workbook
// is read, and a name without a workbook extension is written, as comma separated text.
using System;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using CsvHelper.Configuration;

namespace CsvHelper.Excel
{
    public class ExcelParser : ICsvParser
    {
        private readonly XLWorkbook _workbook;
        private readonly IXLRange _range;
        private readonly CsvParser _textParser;
        private int _row;

        public ExcelParser(string path, CsvConfiguration configuration = null)
        {
            Configuration = configuration ?? new CsvConfiguration();
            if (IsWorkbook(path))
            {
                _workbook = new XLWorkbook(path);
                _range = _workbook.Worksheet(1).RangeUsed();
            }
            else
            {
                _textParser = new CsvParser(new StreamReader(path, Encoding.UTF8, true), Configuration);
            }
        }

        public CsvConfiguration Configuration { get; }

        /// <summary>The next row of the used range (every row as wide as the range), or null after the last one.</summary>
        public string[] Read()
        {
            if (_textParser != null)
                return _textParser.Read();
            if (_range == null || _row >= _range.RowCount())
                return null;
            _row++;
            return Enumerable.Range(1, _range.ColumnCount())
                .Select(column => Convert.ToString(_range.Cell(_row, column).Value, Configuration.CultureInfo))
                .ToArray();
        }

        public void Dispose()
        {
            _workbook?.Dispose();
            _textParser?.Dispose();
        }

        // An xlsx workbook is a zip package: it starts with "PK\x03\x04".
        private static bool IsWorkbook(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var signature = new byte[4];
                return stream.Read(signature, 0, 4) == 4 && signature[0] == 0x50 && signature[1] == 0x4B && signature[2] == 3 && signature[3] == 4;
            }
        }
    }

    public class ExcelSerializer : ICsvSerializer
    {
        private static readonly string[] WorkbookExtensions = { ".xlsx", ".xlsm", ".xltx", ".xltm" };

        private readonly string _path;
        private readonly XLWorkbook _workbook;
        private readonly IXLWorksheet _worksheet;
        private readonly CsvSerializer _textSerializer;
        private int _row;

        /// <summary>Writes to a new worksheet "Export", saved to the path when disposed.</summary>
        public ExcelSerializer(string path, CsvConfiguration configuration = null)
        {
            _path = path;
            Configuration = configuration ?? new CsvConfiguration();
            if (WorkbookExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            {
                _workbook = new XLWorkbook();
                _worksheet = _workbook.Worksheets.Add("Export");
            }
            else
            {
                _textSerializer = new CsvSerializer(new StreamWriter(path, false, new UTF8Encoding(true)), Configuration);
            }
        }

        public CsvConfiguration Configuration { get; }

        public void Write(string[] record)
        {
            if (_textSerializer != null)
            {
                _textSerializer.Write(record);
                return;
            }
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
            if (_workbook != null)
            {
                _workbook.SaveAs(_path);
                _workbook.Dispose();
            }
            _textSerializer?.Dispose();
        }
    }
}
