using System.Collections.Generic;
using System.IO;
using DM2WebLib.Utils;

namespace Pelvevel.InfoRetrieval
{
    /// <summary>
    /// Stream of an export's results, with its counts and the files it wrote.
    /// </summary>
    public abstract class ExportStream : CVStream
    {
        protected Stream inStream;

        protected ExportStream(string name) : base(name)
        {
        }

        public ulong TotalHits { get; set; }

        public ulong TotalRecordsRead { get; set; }

        public ulong TotalGroupCount { get; set; }

        public virtual List<string> OutputFiles { get; set; }
    }
}
