using System;
using System.Data;

namespace Pulse.Import
{
    public static class CsvData
    {
        /// <summary>
        /// Reads comma-separated values whose first line names the columns.
        /// </summary>
        public static DataTable ReadFrom(System.IO.Stream data)
        {
            throw new NotImplementedException();
        }
    }
}
