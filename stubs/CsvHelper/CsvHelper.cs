// Stand-in for CsvHelper 2.x (not served): CsvReader over an ICsvParser and CsvWriter over an ICsvSerializer, the called members only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CsvHelper.Configuration;

namespace CsvHelper.Configuration
{
    public class CsvConfiguration
    {
        /// <summary>When true, the writer never puts quotes around a field.</summary>
        public bool QuoteNoFields { get; set; }

        public string Delimiter { get; set; } = ",";

        public char Quote { get; set; } = '"';

        public bool HasHeaderRecord { get; set; } = true;

        public CultureInfo CultureInfo { get; set; } = CultureInfo.CurrentCulture;
    }
}

namespace CsvHelper
{
    /// <summary>Reads records, one array of fields at a time.</summary>
    public interface ICsvParser : IDisposable
    {
        CsvConfiguration Configuration { get; }

        /// <summary>The next record, or null at the end.</summary>
        string[] Read();
    }

    /// <summary>Writes records, one array of fields at a time.</summary>
    public interface ICsvSerializer : IDisposable
    {
        CsvConfiguration Configuration { get; }

        void Write(string[] record);
    }

    public class CsvReader : IDisposable
    {
        private readonly ICsvParser _parser;
        private string[] _headerRecord;
        private string[] _currentRecord;

        public CsvReader(ICsvParser parser)
        {
            _parser = parser;
        }

        public CsvConfiguration Configuration => _parser.Configuration;

        /// <summary>The header record, read by the first call to <see cref="Read"/>.</summary>
        public string[] FieldHeaders
        {
            get
            {
                if (_headerRecord == null)
                    throw new InvalidOperationException("You must call read before accessing the field headers.");
                return _headerRecord;
            }
        }

        /// <summary>Moves to the next record (reading the header record first); false at the end.</summary>
        public bool Read()
        {
            if (Configuration.HasHeaderRecord && _headerRecord == null)
            {
                _headerRecord = _parser.Read();
                if (_headerRecord == null)
                    return false;
            }
            _currentRecord = _parser.Read();
            return _currentRecord != null;
        }

        public string GetField(int index)
        {
            if (_currentRecord == null)
                throw new InvalidOperationException("You must call read before getting a field.");
            if (index < 0 || index >= _currentRecord.Length)
                throw new IndexOutOfRangeException(string.Format("Field at index '{0}' does not exist.", index));
            return _currentRecord[index];
        }

        public void Dispose()
        {
            _parser.Dispose();
        }
    }

    public class CsvWriter : IDisposable
    {
        private readonly ICsvSerializer _serializer;
        private readonly List<string> _currentRecord = new List<string>();
        private bool _hasHeaderBeenWritten;

        public CsvWriter(ICsvSerializer serializer)
        {
            _serializer = serializer;
        }

        public CsvConfiguration Configuration => _serializer.Configuration;

        /// <summary>Adds a field to the current record, quoted when it needs quotes (unless QuoteNoFields).</summary>
        public void WriteField(string field)
        {
            field = field ?? string.Empty;
            var quote = Configuration.Quote.ToString();
            bool shouldQuote = !Configuration.QuoteNoFields && field.Length > 0 &&
                (field.Contains(Configuration.Delimiter) || field.Contains(quote) || field.IndexOfAny(new[] { '\r', '\n' }) >= 0 ||
                 field[0] == ' ' || field[field.Length - 1] == ' ');
            if (shouldQuote)
                field = quote + field.Replace(quote, quote + quote) + quote;
            _currentRecord.Add(field);
        }

        public void WriteField<T>(T field)
        {
            WriteField(ConvertToString(field));
        }

        /// <summary>Ends the current record and hands it to the serializer.</summary>
        public void NextRecord()
        {
            _serializer.Write(_currentRecord.ToArray());
            _currentRecord.Clear();
        }

        /// <summary>Writes the header record: the names of the type's public properties.</summary>
        public void WriteHeader<T>()
        {
            foreach (var property in GetProperties(typeof(T)))
                WriteField(property.Name);
            NextRecord();
            _hasHeaderBeenWritten = true;
        }

        /// <summary>Writes one record holding the values of the type's public properties (the header first if none was written).</summary>
        public void WriteRecord<T>(T record)
        {
            var type = typeof(T) == typeof(object) ? record.GetType() : typeof(T);
            if (Configuration.HasHeaderRecord && !_hasHeaderBeenWritten)
            {
                foreach (var property in GetProperties(type))
                    WriteField(property.Name);
                NextRecord();
                _hasHeaderBeenWritten = true;
            }
            foreach (var property in GetProperties(type))
                WriteField(ConvertToString(property.GetValue(record, null)));
            NextRecord();
        }

        public void Dispose()
        {
            _serializer.Dispose();
        }

        private string ConvertToString(object value)
        {
            return Convert.ToString(value, Configuration.CultureInfo) ?? string.Empty;
        }

        // As the 2.x auto mapping: readable public instance properties, without indexers and collections.
        private static IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 &&
                            (p.PropertyType == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(p.PropertyType)));
        }
    }
}
