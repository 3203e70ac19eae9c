/*
 * Merges CSV files, each already sorted on one column, by repeatedly writing the smallest head
 * record among the open inputs. Callers add files, call BeginMerge to start a background task that
 * waits on an event, and call EndMerge to release it; Merge then snapshots the file list, so files
 * added later are not merged. When there are more files than the merge width, intermediate passes
 * write into DirPath and their files are deleted once merged; the final pass writes through
 * FinalWriter. MergeComplete reports the written files, or null after an exception or
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DM2WebLib.Utils;

namespace Utilities
{
    /// <summary>
    /// Merges CSV files, each sorted on a column, into one writer in sort order, comparing the column's values as DataType.
    /// With OnePassMerge false, files are merged in passes of at most MaxParallelMerges files.
    /// </summary>
    public class MergeSort
    {
        /// <summary>
        /// Guarded by a lock, as AddFile may run while the merge task reads the list.
        /// </summary>
        private readonly List<string> files = new List<string>();
        private readonly ManualResetEventSlim mergeEnded = new ManualResetEventSlim(false);
        private Task mergeTask;
        /// <summary>
        /// Written by CancelMerge and read by the merge task on another thread.
        /// </summary>
        private volatile bool cancelled;

        public int MaxParallelMerges { get; set; }

        public bool OnePassMerge { get; set; }

        /// <summary>Folder for the files of the intermediate passes</summary>
        public string DirPath { get; set; }

        public bool SortAsc { get; set; }

        public Type DataType { get; set; }

        public int Column { get; set; }

        public csvWriter FinalWriter { get; set; }

        /// <summary>
        /// Raised with the files written by FinalWriter, or null when the merge failed or was cancelled.
        /// </summary>
        public event Action<List<string>> MergeComplete;

        public void AddFile(List<string> files)
        {
            lock (this.files)
            {
                this.files.AddRange(files);
            }
        }

        /// <summary>
        /// Starts a background merge of the added files that runs once EndMerge() is called.
        /// </summary>
        public void BeginMerge()
        {
            mergeTask = Task.Run(() =>
            {
                // The merge does not start until EndMerge or CancelMerge sets the event.
                mergeEnded.Wait();
                Merge();
            });
        }

        public void EndMerge()
        {
            mergeEnded.Set();
        }

        public void CancelMerge()
        {
            cancelled = true;
            // With no task started, no merge will raise the event, so it is raised here with null.
            if (mergeTask == null)
            {
                MergeComplete?.Invoke(null);
            }
            // Releases a waiting task, whose first MergeFiles call then throws and ends the merge
            // with null.
            EndMerge();
        }

        public void Merge()
        {
            List<string> output = null;
            try
            {
                List<string> toMerge;
                lock (files)
                {
                    toMerge = files.ToList();
                }
                // A width below 2 would never shrink the list, so at least two files are merged
                // per group.
                int pass = 0, width = Math.Max(2, MaxParallelMerges);
                // Example: ten files with width 4 form groups of 4, 4 and 2; if each group writes
                // one file, the three results go straight to the final merge.
                while (!OnePassMerge && toMerge.Count > width)
                {
                    pass++;
                    var passFiles = new List<string>();
                    for (int i = 0; i * width < toMerge.Count; i++)
                    {
                        var writer = new csvWriter(DirPath, $"merge_{pass}_{i}");
                        MergeFiles(toMerge.Skip(i * width).Take(width).ToList(), writer);
                        passFiles.AddRange(writer.WrittenFiles);
                    }
                    // Pass one reads the caller's files, which are kept; later passes read the
                    // previous pass's files, which are deleted.
                    if (pass > 1)
                    {
                        CVFile.DeleteFileList(toMerge);
                    }
                    toMerge = passFiles;
                }
                MergeFiles(toMerge, FinalWriter);
                if (pass > 0)
                {
                    CVFile.DeleteFileList(toMerge);
                }
                output = FinalWriter.WrittenFiles;
            }
            catch (Exception ex)
            {
                LogUtil.getLogger().logException("MergeSort:Merge", ex);
            }
            // Raised whether the merge succeeded or not; output is null after any exception.
            MergeComplete?.Invoke(output);
        }

        private void MergeFiles(List<string> inputs, csvWriter writer)
        {
            var readers = new List<StreamReader>();
            try
            {
                readers.AddRange(inputs.Select(f => new StreamReader(new CVFileStream(f, null, false))));
                // Each reader's current head record; null marks an exhausted input.
                var heads = readers.Select(ReadRecord).ToList();
                while (true)
                {
                    if (cancelled)
                    {
                        throw new OperationCanceledException("Merge cancelled");
                    }
                    int next = -1;
                    for (int i = 0; i < heads.Count; i++)
                    {
                        // The strict comparison lets ties go to the lowest input index, so equal
                        // keys keep their input order.
                        if (heads[i] != null && (next == -1 || Compare(heads[i], heads[next]) < 0))
                        {
                            next = i;
                        }
                    }
                    if (next == -1)
                    {
                        break;
                    }
                    writer.WriteLine(heads[next]);
                    heads[next] = ReadRecord(readers[next]);
                }
            }
            finally
            {
                // Runs on cancellation as well, so inputs are closed and the writer is finished
                // either way.
                readers.ForEach(r => r.Dispose());
                writer.Close();
            }
        }

        /// <summary>
        /// Reads one CSV record: a line, with the following ones while a quoted value is open.
        /// </summary>
        private static string ReadRecord(StreamReader reader)
        {
            string line = reader.ReadLine();
            var record = new StringBuilder(line);
            // An odd count of quotes means a quoted value is still open. Example: a,"x followed by
            // y",b gives one record a,"x newline y",b; doubled quotes inside values keep the
            // parity.
            while (line != null && record.ToString().Count(c => c == '"') % 2 == 1 && (line = reader.ReadLine()) != null)
            {
                record.Append('\n').Append(line);
            }
            // Null only at the end of the stream; an empty line returns an empty record.
            return line == null && record.Length == 0 ? null : record.ToString();
        }

        private int Compare(string x, string y)
        {
            object a = Key(x), b = Key(y);
            // Keys of the same type compare by value, others as ordinal strings. Example: with
            // DataType long, 9 sorts before 10, whereas as strings 10 would sort first.
            int result = a.GetType() == b.GetType() ? ((IComparable)a).CompareTo(b) : string.CompareOrdinal(a.ToString(), b.ToString());
            return SortAsc ? result : -result;
        }

        private object Key(string record)
        {
            var values = ReportWriter.SplitLine(record);
            // A record with too few columns sorts on an empty value.
            string value = Column < values.Count ? values[Column] : string.Empty;
            try
            {
                return Convert.ChangeType(value, DataType ?? typeof(string), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // A value that fails to convert stays a string and compares as text against the
                // converted keys.
                return value;
            }
        }
    }
}
