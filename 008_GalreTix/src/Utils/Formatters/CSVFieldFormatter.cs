using System;
using System.Collections.Generic;
using System.Text;

namespace GalreTix.Utils.Formatters
{
    /// <summary>
    /// A CSV report: the first line names the fields, each further line is a record; values may be
    /// quoted ("a, b"), with "" for a quote inside.
    /// </summary>
    class CSVFieldFormatter : IFieldFormatter
    {
        private List<string> header = new List<string>();
        private List<List<string>> records = new List<List<string>>();

        public CSVFieldFormatter(string csv)
        {
            string[] lines = csv.TrimStart('\uFEFF').Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                if (i == 0)
                {
                    header = SplitLine(lines[i]);
                }
                else
                {
                    records.Add(SplitLine(lines[i]));
                }
            }
        }

        public string[,] GetFields(int maxRows, string[] fieldNames)
        {
            int rows = (maxRows > 0) ? Math.Min(maxRows, records.Count) : records.Count;
            string[,] fields = new string[rows, fieldNames.Length];
            for (int column = 0; column < fieldNames.Length; column++)
            {
                int index = header.IndexOf(fieldNames[column]);
                for (int row = 0; row < rows && index >= 0; row++)
                {
                    fields[row, column] = (index < records[row].Count) ? records[row][index] : null;
                }
            }
            return fields;
        }

        private static List<string> SplitLine(string line)
        {
            List<string> values = new List<string>();
            StringBuilder value = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    value.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (c == ',' && !quoted)
                {
                    values.Add(value.ToString());
                    value.Length = 0;
                }
                else
                {
                    value.Append(c);
                }
            }
            values.Add(value.ToString());
            return values;
        }
    }
}
