// Stand-in for the LumenWorks.Framework.IO library (CSV reader): only the members this program uses.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;

namespace LumenWorks.Framework.IO.Csv
{
  /// <summary>
  /// Raised for a header name that an earlier column already has; the handler may set another name.
  /// </summary>
  public class DuplicateHeaderEventArgs : EventArgs
  {
    public DuplicateHeaderEventArgs(string headerName, int index)
    {
      HeaderName = headerName;
      Index = index;
    }

    public string HeaderName { get; set; }
    public int Index { get; }
  }

  /// <summary>
  /// Reads delimited text record by record as a forward-only data reader, so DataTable.Load takes it.
  /// Fields may be quoted with '"' (a doubled quote stands for one, and a quoted field may span lines);
  /// empty lines are skipped. Every field is a string.
  /// </summary>
  public class CsvReader : IDataReader
  {
    private const char Quote = '"';

    private readonly TextReader _reader;
    private readonly bool _hasHeaders;
    private readonly char _delimiter;
    private string[] _headers;
    private List<string> _firstRecord;
    private string[] _current;
    private long _recordIndex = -1;
    private bool _closed;

    public CsvReader(TextReader reader, bool hasHeaders, char delimiter)
    {
      _reader = reader ?? throw new ArgumentNullException(nameof(reader));
      _hasHeaders = hasHeaders;
      _delimiter = delimiter;
    }

    public event EventHandler<DuplicateHeaderEventArgs> DuplicateHeaderEncountered;

    /// <summary>What a record with fewer fields than the header gets in the missing ones.</summary>
    public MissingFieldAction MissingFieldAction { get; } = MissingFieldAction.ParseError;

    /// <summary>Which values lose their leading and trailing white space.</summary>
    public ValueTrimmingOptions ValueTrimmingOptions { get; } = ValueTrimmingOptions.UnquotedOnly;

    /// <summary>
    /// Reads the header (or, without one, the first record to count its fields) on first use, so a
    /// DuplicateHeaderEncountered handler added after construction still applies.
    /// </summary>
    private void EnsureInitialized()
    {
      if (_headers != null)
        return;
      if (_closed)
        throw new ObjectDisposedException(nameof(CsvReader));

      List<string> first = ReadRecord() ?? new List<string>();
      _headers = new string[first.Count];
      if (!_hasHeaders)
      {
        _firstRecord = first.Count > 0 ? first : null;
        for (int i = 0; i < _headers.Length; i++)
          _headers[i] = "Column" + (i + 1).ToString(CultureInfo.InvariantCulture);
        return;
      }

      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      for (int i = 0; i < first.Count; i++)
      {
        string name = first[i] ?? "";
        if (seen.Contains(name) && DuplicateHeaderEncountered != null)
        {
          var e = new DuplicateHeaderEventArgs(name, i);
          DuplicateHeaderEncountered(this, e);
          name = e.HeaderName;
        }
        seen.Add(name);
        _headers[i] = name;
      }
    }

    /// <summary>Reads the next record's fields, or returns null at the end of the text.</summary>
    private List<string> ReadRecord()
    {
      int c;
      while ((c = _reader.Peek()) == '\r' || c == '\n')
        _reader.Read();
      if (c == -1)
        return null;

      var fields = new List<string>();
      var sb = new StringBuilder();
      while (true)
      {
        sb.Clear();
        while ((c = _reader.Peek()) == ' ' || c == '\t')
          sb.Append((char)_reader.Read());

        string value;
        if (c == Quote)
        {
          sb.Clear();
          _reader.Read();
          while ((c = _reader.Read()) != -1)
          {
            if (c == Quote)
            {
              if (_reader.Peek() != Quote)
                break;
              _reader.Read();
            }
            sb.Append((char)c);
          }
          // Text between the closing quote and the delimiter is kept, without surrounding spaces.
          var rest = new StringBuilder();
          while ((c = _reader.Peek()) != -1 && c != _delimiter && c != '\r' && c != '\n')
            rest.Append((char)_reader.Read());
          sb.Append(rest.ToString().Trim());
          value = sb.ToString();
          if ((ValueTrimmingOptions & ValueTrimmingOptions.QuotedOnly) != 0)
            value = value.Trim();
        }
        else
        {
          while ((c = _reader.Peek()) != -1 && c != _delimiter && c != '\r' && c != '\n')
            sb.Append((char)_reader.Read());
          value = sb.ToString();
          if ((ValueTrimmingOptions & ValueTrimmingOptions.UnquotedOnly) != 0)
            value = value.Trim();
        }
        fields.Add(value);

        c = _reader.Read();
        if (c == _delimiter)
          continue;
        if (c == '\r' && _reader.Peek() == '\n')
          _reader.Read();
        return fields;
      }
    }

    public bool Read()
    {
      EnsureInitialized();
      List<string> record;
      if (_firstRecord != null)
      {
        record = _firstRecord;
        _firstRecord = null;
      }
      else
      {
        record = ReadRecord();
      }
      if (record == null)
      {
        _current = null;
        return false;
      }

      _recordIndex++;
      if (record.Count > _headers.Length)
        throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture,
          "Record {0} has {1} fields, more than the {2} expected.", _recordIndex, record.Count, _headers.Length));
      if (record.Count < _headers.Length)
      {
        if (MissingFieldAction == MissingFieldAction.ParseError)
          throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture,
            "Record {0} has {1} fields, fewer than the {2} expected.", _recordIndex, record.Count, _headers.Length));
        string filler = MissingFieldAction == MissingFieldAction.ReplaceByEmpty ? "" : null;
        while (record.Count < _headers.Length)
          record.Add(filler);
      }
      _current = record.ToArray();
      return true;
    }

    private string Field(int i)
    {
      if (_current == null)
        throw new InvalidOperationException("No current record: call Read first.");
      return _current[i];
    }

    public int FieldCount
    {
      get { EnsureInitialized(); return _headers.Length; }
    }

    public string GetName(int i)
    {
      EnsureInitialized();
      return _headers[i];
    }

    public int GetOrdinal(string name)
    {
      EnsureInitialized();
      int index = Array.IndexOf(_headers, name);
      if (index < 0)
        index = Array.FindIndex(_headers, h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));
      if (index < 0)
        throw new IndexOutOfRangeException(name);
      return index;
    }

    public DataTable GetSchemaTable()
    {
      EnsureInitialized();
      var schema = new DataTable("SchemaTable");
      schema.Locale = CultureInfo.InvariantCulture;
      schema.Columns.Add(SchemaTableColumn.ColumnName, typeof(string));
      schema.Columns.Add(SchemaTableColumn.BaseColumnName, typeof(string));
      schema.Columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(int));
      schema.Columns.Add(SchemaTableColumn.ColumnSize, typeof(int));
      schema.Columns.Add(SchemaTableColumn.DataType, typeof(Type));
      schema.Columns.Add(SchemaTableColumn.AllowDBNull, typeof(bool));
      schema.Columns.Add(SchemaTableColumn.IsKey, typeof(bool));
      schema.Columns.Add(SchemaTableColumn.IsUnique, typeof(bool));
      schema.Columns.Add(SchemaTableColumn.IsLong, typeof(bool));
      schema.Columns.Add(SchemaTableOptionalColumn.IsReadOnly, typeof(bool));
      schema.Columns.Add(SchemaTableOptionalColumn.IsAutoIncrement, typeof(bool));
      schema.Columns.Add(SchemaTableOptionalColumn.IsRowVersion, typeof(bool));
      schema.Columns.Add(SchemaTableOptionalColumn.IsHidden, typeof(bool));
      schema.Columns.Add(SchemaTableColumn.IsExpression, typeof(bool));
      for (int i = 0; i < _headers.Length; i++)
        schema.Rows.Add(_headers[i], _headers[i], i, -1, typeof(string), true, false, false, false, false, false, false, false, false);
      return schema;
    }

    public object GetValue(int i) => (object)Field(i) ?? DBNull.Value;

    public int GetValues(object[] values)
    {
      int count = Math.Min(values.Length, FieldCount);
      for (int i = 0; i < count; i++)
        values[i] = GetValue(i);
      return count;
    }

    public bool IsDBNull(int i) => Field(i) == null;
    public string GetString(int i) => Field(i);
    public object this[int i] => GetValue(i);
    public object this[string name] => GetValue(GetOrdinal(name));
    public Type GetFieldType(int i) => typeof(string);
    public string GetDataTypeName(int i) => typeof(string).Name;

    public bool GetBoolean(int i) => bool.Parse(Field(i));
    public byte GetByte(int i) => byte.Parse(Field(i), CultureInfo.CurrentCulture);
    public char GetChar(int i) => char.Parse(Field(i));
    public DateTime GetDateTime(int i) => DateTime.Parse(Field(i), CultureInfo.CurrentCulture);
    public decimal GetDecimal(int i) => decimal.Parse(Field(i), CultureInfo.CurrentCulture);
    public double GetDouble(int i) => double.Parse(Field(i), CultureInfo.CurrentCulture);
    public float GetFloat(int i) => float.Parse(Field(i), CultureInfo.CurrentCulture);
    public Guid GetGuid(int i) => Guid.Parse(Field(i));
    public short GetInt16(int i) => short.Parse(Field(i), CultureInfo.CurrentCulture);
    public int GetInt32(int i) => int.Parse(Field(i), CultureInfo.CurrentCulture);
    public long GetInt64(int i) => long.Parse(Field(i), CultureInfo.CurrentCulture);

    public long GetChars(int i, long fieldOffset, char[] buffer, int bufferOffset, int length)
    {
      string value = Field(i) ?? "";
      if (buffer == null)
        return value.Length;
      int count = (int)Math.Max(0, Math.Min(length, value.Length - fieldOffset));
      value.CopyTo((int)fieldOffset, buffer, bufferOffset, count);
      return count;
    }

    public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferOffset, int length)
    {
      throw new NotSupportedException("CSV fields are text.");
    }

    public IDataReader GetData(int i)
    {
      throw new NotSupportedException("CSV fields are text.");
    }

    public int Depth => 0;
    public bool IsClosed => _closed;
    public int RecordsAffected => -1;
    public bool NextResult() => false;

    public void Close()
    {
      if (_closed)
        return;
      _closed = true;
      _current = null;
      _reader.Dispose();
    }

    public void Dispose()
    {
      Close();
    }
  }
}
