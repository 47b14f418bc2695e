using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace Pulse.Import
{
    public static class CsvData
    {
        /// <summary>
        /// Reads comma-separated values whose first line names the columns. A field in double quotes
        /// may hold commas, line breaks and doubled quotes; blank lines are skipped.
        /// </summary>
        public static DataTable ReadFrom(Stream data)
        {
            var table = new DataTable();
            var reader = new StreamReader(data);
            List<string> fields;
            int line = 0;
            // readRecord returns null only at the end of the stream.
            while ((fields = readRecord(reader)) != null)
            {
                // This counts records, not physical lines, so a quoted line break makes the
                // reported number lower than the file's line.
                line++;
                // A blank line reads as one empty field and is skipped, even before the header.
                if (fields.Count == 1 && fields[0] == "")
                    continue;
                // The first record that is not blank names the columns. Names are trimmed but
                // values are not, and a repeated name makes Columns.Add throw.
                if (table.Columns.Count == 0)
                {
                    foreach (string name in fields)
                        table.Columns.Add(name.Trim());
                    continue;
                }
                // Shorter rows are accepted, and the missing trailing columns get their default
                // value.
                if (fields.Count > table.Columns.Count)
                    throw new InvalidDataException("Line " + line + " has more values than there are columns.");
                table.Rows.Add(fields.ToArray());
            }
            return table;
        }

        static List<string> readRecord(TextReader reader)
        {
            if (reader.Peek() < 0)
                return null;
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            int c;
            // Outside quotes, \r is dropped so CRLF files read like LF files, and \n ends the
            // record. Inside quotes both are kept.
            while ((c = reader.Read()) >= 0)
            {
                if (quoted)
                {
                    // Inside quotes a doubled quote gives one quote and a single quote closes the
                    // quoting. A quote can also open in mid-field, so a"b,c"d reads as one field,
                    // ab,cd.
                    if (c != '"')
                        field.Append((char)c);
                    else if (reader.Peek() == '"')
                        field.Append((char)reader.Read());
                    else
                        quoted = false;
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\n')
                    break;
                else if (c != '\r')
                    field.Append((char)c);
            }
            // The last field is always added, so "a," gives two fields, the second empty.
            fields.Add(field.ToString());
            return fields;
        }
    }
}
