using System.Collections.Generic;
using System.IO;

namespace DebugState;

// A table of text cells with a header row, printed as comma-separated lines.
public class CSVTable
{
    private readonly string[] header;
    private readonly List<string[]> rows = new List<string[]>();

    public CSVTable(int columns)
    {
        header = new string[columns];
    }

    public void SetHeader(int column, string text)
    {
        header[column] = text;
    }

    // Rows up to the index are created empty on first use.
    public string[] GetRow(int index)
    {
        while (rows.Count <= index)
        {
            rows.Add(new string[header.Length]);
        }
        return rows[index];
    }

    public void Print(StreamWriter writer)
    {
        PrintLine(writer, header);
        foreach (var row in rows)
        {
            PrintLine(writer, row);
        }
    }

    private static void PrintLine(StreamWriter writer, string[] cells)
    {
        for (int i = 0; i < cells.Length; i++)
        {
            if (i > 0)
                writer.Write(',');
            string cell = cells[i] ?? "";
            if (cell.IndexOfAny(new[] { ',', '"', '\n' }) >= 0)
                cell = "\"" + cell.Replace("\"", "\"\"") + "\"";
            writer.Write(cell);
        }
        writer.WriteLine();
    }
}
