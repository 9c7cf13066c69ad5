/*
 * Plain data holders for a batch of changed cluster cells, each with its position, item, field,
 * new and previous value.
 */
using System.Collections.Generic;

using Lanralin.Core;

namespace Lanralin.CoreClient
{
	public class ClusterCellUpdate
	{
		public int RowIndex;
		public Item Item;
		public int ColumnIndex;
		public Field Field;
		public string Value;
		public string PrevValue;
		public StanceValue Stance;
	}
	public class ClusterUpdates
	{
		public List<ClusterCellUpdate> Cells;
		public int RowsCount;
	}
}
