/*
 * Writes CSV report lines to numbered files in one folder, opening the first file on the first
 * write and starting a new one once MaxLines is reached. When ConvertFields is set, each line is
 * split into values, the listed columns are converted, and the values are quoted again and joined.
 * Every file path goes into WrittenFiles as soon as it is opened; Close releases the current file.
 * An IOException is logged and makes WriteLine return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DM2WebLib.ValueConverter;
using Newtonsoft.Json.Linq;

namespace DM2WebLib.Utils
{
    /// <summary>
    /// Writes report lines to dirPath/filePrefix_N.csv, a new file after MaxLines lines when MaxLines > 0.
    /// </summary>
    public class ReportWriter
    {
        private readonly string dirPath;
        private readonly string filePrefix;
        private StreamWriter writer;
        /// <summary>
        /// Counts the lines in the current file and is reset to zero when a new file opens.
        /// </summary>
        private int linesInFile;

        protected ReportWriter(string dirPath, string filePrefix)
        {
            this.dirPath = dirPath;
            this.filePrefix = filePrefix;
            // Starts empty; its count plus one numbers the next file.
            WrittenFiles = new List<string>();
        }

        public int MaxLines { get; set; }

        public List<string> WrittenFiles { get; set; }

        /// <summary>
        /// Converter of the value of each column index.
        /// </summary>
        public Dictionary<int, ValueConverterInput> ConvertFields { get; set; }

        public bool WriteLine(string line)
        {
            // A null ConvertFields makes the lifted comparison false, so the line is written as it
            // is.
            if (ConvertFields?.Count > 0)
            {
                var values = SplitLine(line);
                // Converters for columns past the end of the line are skipped; with converters for
                // columns 0 and 5, "a,b" converts only column 0.
                foreach (var field in ConvertFields.Where(f => f.Key < values.Count))
                {
                    // A converter that returns null leaves null, which joins as an empty value.
                    values[field.Key] = field.Value.convert(field.Value.converterInput, values[field.Key])?.ToString();
                }
                // Joining quotes any converted value that now holds a comma or quote; ["x", "1,2"]
                // becomes x,"1,2".
                line = string.Join(",", values.Select(v => HandleSpecialChars(v, true)));
            }
            try
            {
                if (writer == null || (MaxLines > 0 && linesInFile >= MaxLines))
                {
                    Close();
                    Directory.CreateDirectory(dirPath);
                    // Files are named prefix_1.csv, prefix_2.csv and so on; after Close, the next
                    // write opens a new number instead of reopening the last file.
                    string path = Path.Combine(dirPath, $"{filePrefix}_{WrittenFiles.Count + 1}.csv");
                    // Create empties a file of the same name, and AutoFlush puts each line on disk
                    // before WriteLine returns, which readers sharing the file can see.
                    writer = new StreamWriter(new CVFileStream(path, null, true)) { AutoFlush = true };
                    WrittenFiles.Add(path);
                    linesInFile = 0;
                }
                writer.WriteLine(line);
                // The counter grows only after a successful write.
                linesInFile++;
                return true;
            }
            catch (IOException ex)
            {
                LogUtil.getLogger().logException("ReportWriter:WriteLine", ex);
                return false;
            }
        }

        /// <summary>
        /// Writes the values of the object's properties as one line; an array's values joined by commas.
        /// </summary>
        public bool WriteLine(JObject doc)
        {
            // Properties are written in their order, and an array's elements are joined first, so
            // the array becomes one quoted column: {"id":"7","tags":["a","b"]} gives 7,"a,b".
            return WriteLine(string.Join(",", doc.Properties().Select(p =>
                HandleSpecialChars(p.Value is JArray ? string.Join(",", p.Value) : p.Value.ToString(), true))));
        }

        /// <summary>
        /// Quotes a value holding a comma, a quote or a line break, doubling its quotes.
        /// </summary>
        public string HandleSpecialChars(string data, bool quote)
        {
            // Null, and any value when quote is false, come back unchanged; he said "hi" becomes
            // "he said ""hi""".
            if (quote && data != null && data.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
            {
                return "\"" + data.Replace("\"", "\"\"") + "\"";
            }
            return data;
        }

        public void Close()
        {
            // Safe to call more than once, because the writer is set to null.
            writer?.Dispose();
            writer = null;
        }

        /// <summary>
        /// Splits a CSV line into its unquoted values.
        /// </summary>
        public static List<string> SplitLine(string line)
        {
            var values = new List<string>();
            var value = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // Inside quotes a doubled quote stands for one quote character, and the second one
                // is skipped.
                if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    value.Append(c);
                    i++;
                }
                else if (c == '"')
                {
                    // A lone quote only switches the quoted state and is not kept.
                    quoted = !quoted;
                }
                else if (c == ',' && !quoted)
                {
                    values.Add(value.ToString());
                    value.Clear();
                }
                else
                {
                    value.Append(c);
                }
            }
            // The last value is always added, so "" gives one empty value and "a," gives "a" and
            // "".
            values.Add(value.ToString());
            return values;
        }
    }

    /// <summary>
    /// Makes the protected base constructor public.
    /// </summary>
    public class csvWriter : ReportWriter
    {
        public csvWriter(string dirPath, string filePrefix) : base(dirPath, filePrefix)
        {
        }
    }
}
