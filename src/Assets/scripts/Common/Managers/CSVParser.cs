/*
 * Reads CSV text from a file, UTF-8 unless another encoding is given, or from a string, and splits
 * it into rows of cell strings. Parsing is one pass over the characters driven by three flags:
 * cellHead marks that a quote has opened quoted handling, quote tracks whether the last quote is
 * still unmatched, and prevQuote marks that the previous character was a quote. Within quoted
 * text, commas and newlines stay in the cell, a doubled quote yields one quote, and a quote
 * followed by another character ends quoted handling.
 */
using System.IO;
using System.Text;
using System.Collections.Generic;

/// <summary>
/// CSV parser
/// </summary>
public static class CSVParser
{
    public static List<List<string>> LoadFromPath(string path, Encoding encoding = null) {
        if( null == encoding)
        {
            encoding = Encoding.UTF8;
        }

        string text = File.ReadAllText(path, encoding);

        return CSVParser.Parse(text);
    }

    public static List<List<string>> LoadFromString(string data) {
        return CSVParser.Parse(data);
    }

    /// <summary>
    /// 与えられた文字列をCSV文字列として解釈します。
    /// </summary>
    private static List<List<string>> Parse(string data)
    {
        List<List<string>> sheet = new List<List<string>>();
        List<string> row = new List<string>();
        StringBuilder cell = new StringBuilder();
        bool quote = false;
        bool cellHead = false;
        bool prevQuote = false;

        foreach (char c in data) {
            // Inside quoted handling, quote true with prevQuote true means the last character was
            // a quote: a second quote is a literal, anything else closes the field.
            if (cellHead) {
                if (quote) {
                    if (prevQuote)
                    {
                        if (c == '\"') {
                            // "" -> "
                            cell.Append("\"");
                            quote = false; // "" -> " : one of cell
                        } else {
                            // should be head of cell
                            prevQuote = false; // ",： end of cell, "\n": end of cell and new line
                            cellHead = false;
                            if (c == ',') {
                                AddCell(row, cell);
                            } else if (c == '\n') {
                                AddCell(row, cell);
                                AddRow(sheet, ref row);
                            }
                        }
                    } else if (c == '\"') {
                        // 開きの直後の " : 空のcellの閉じか、"" の始まり
                        prevQuote = true;
                        continue;
                    } else {
                        cell.Append(c);
                        quote = false;
                    }
                    prevQuote = false;
                } else {
                    if (c == '\"') {
                        quote = true;
                        prevQuote = true;
                        continue; // dont resrt cellhead and prevQuote
                    } else {
                        cell.Append(c);
                    }
                }
            } else {
                if (c == ',') {
                    AddCell(row, cell);
                } else if (c == '\n') {
                    AddCell(row, cell);
                    AddRow(sheet, ref row);
                } else if (c == '\"') {
                    quote = true;
                    cellHead = true;
                } else if (c != '\r') { // CRLF の \r は捨てる
                    cell.Append(c);
                }
            }
        }

        // A trailing newline leaves row and cell empty, so no empty final row is added; empty
        // input gives an empty sheet.
        if (row.Count > 0 || cell.Length > 0) {
            AddCell(row, cell);
            AddRow(sheet, ref row);
        }

        return sheet;
    }
    /// <summary>
    /// cellに詰めた文字列をrowに格納します
    /// </summary>
    private static void AddCell(List<string> row, StringBuilder cell)
    {
        row.Add(cell.ToString());
        cell.Length = 0;
    }
    /// <summary>
    /// rowをsheetに詰めて、新しいrowを与えます
    /// </summary>
    private static void AddRow(List<List<string>> sheet, ref List<string> row)
    {
        // The row just stored is replaced through ref so later cells go to a new list instead of
        // changing the stored one.
        sheet.Add(row);
        row = new List<string>();
    }
}
