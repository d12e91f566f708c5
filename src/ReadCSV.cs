using System.Data;
using Microsoft.VisualBasic.FileIO;

namespace BRARETIA.SNMPToEWS
{
    /// <summary>
    /// Reads a CSV file into a table. The first row holds the column names, so rows are read by
    /// column name; fields may be double-quoted.
    /// </summary>
    public static class ReadCSV
    {
        public static DataTable OpenCSV(string path)
        {
            DataTable table = new DataTable();
            using (TextFieldParser parser = new TextFieldParser(path))
            {
                parser.SetDelimiters(",");
                parser.HasFieldsEnclosedInQuotes = true;
                parser.TrimWhiteSpace = true;
                if (parser.EndOfData)
                {
                    return table;
                }
                foreach (string column in parser.ReadFields())
                {
                    table.Columns.Add(column);
                }
                while (!parser.EndOfData)
                {
                    string[] fields = parser.ReadFields();
                    DataRow row = table.NewRow();
                    for (int i = 0; i < fields.Length && i < table.Columns.Count; i++)
                    {
                        row[i] = fields[i];
                    }
                    table.Rows.Add(row);
                }
            }
            return table;
        }
    }
}
