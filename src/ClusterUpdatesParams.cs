/*
 * A cluster's requested row/column window, polling interval and last update time; -1 leaves a
 * bound unset.
 */
using System;
using Lanralin.Core;

namespace Lanralin.CoreClient
{
    public class ClusterUpdatesParams
    {
        public int RowStart = -1;
        public int RowEnd = -1;
        public int ColumnStart = -1;
        public int ColumnEnd = -1;

        public int UpdatesInterval = 200;
        public DateTime LastUpdate = DateTime.MinValue;
    }
}
