// The library's short example: logs in to a Core, prints an item's value and the rows of one cluster
// as its user hears them, then leaves the Core.
// Run: dotnet run --project examples -- <core url> <user>
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Lanralin.Core;
using Lanralin.CoreClient;

class Example : IClusterUser
{
    /// <summary>
    /// Sorted by row index so the rows print in row order; each list collects that row's cell texts
    /// in the order they arrive.
    /// </summary>
    readonly SortedDictionary<int, List<string>> m_Rows = new SortedDictionary<int, List<string>>();
    public int Updates;

    public void OnClusterUpdate(ClusterUpdates updates)
    {
        // Updates for row 0 are dropped. Column 0 is kept as its bare value, and any other column
        // becomes "symbol=value", such as "last=12.5".
        foreach (ClusterCellUpdate cell in updates.Cells.Where(c => c.RowIndex > 0))
        {
            if (!m_Rows.ContainsKey(cell.RowIndex))
                m_Rows[cell.RowIndex] = new List<string>();
            m_Rows[cell.RowIndex].Add(cell.ColumnIndex == 0 ? cell.Value : cell.Field.Symbol + "=" + cell.Value);
        }
        // Counted after the cells are stored; Main polls this count to know the first update has
        // arrived.
        Updates++;
    }

    public void OnClusterId(string clusterId) { }
    public void OnClusterItemsChanged() { }
    public void OnClusterError(string err) { Console.WriteLine("cluster error: " + err); }
    public void OnHierarchyChanged() { }
    public void OnAccountName(string context) { }

    static int Main(string[] args)
    {
        // Exit code 2 when the two arguments are missing, 1 when the Core stays unreachable, 0
        // after a run.
        if (args.Length < 2)
        {
            Console.WriteLine("usage: Example <core url> <user>");
            return 2;
        }

        CoreClient core = CoreClient.Instance;
        core.Initialize(null, args[0], args[1], "", "example", "1.0", 200, "");
        // One stopwatch times both waits: up to 20 seconds to come online, then until 40 seconds
        // after start for the first cluster update, so a 5-second login leaves 35 seconds for that
        // update.
        Stopwatch sw = Stopwatch.StartNew();
        while (core.GetConnectionStatus() != ConnectionStatus.Online && sw.Elapsed.TotalSeconds < 20)
            Thread.Sleep(100);
        // The status is read again because the loop also ends on timeout.
        if (core.GetConnectionStatus() != ConnectionStatus.Online)
        {
            Console.WriteLine("Cannot reach the Core at {0} as {1}", args[0], args[1]);
            return 1;
        }

        Console.WriteLine("TEVA last = {0}", core.GetData("TEVA", "last"));

        Example user = new Example();
        ClientCluster cluster = core.CreateCluster("TEVA,bank;last,change", user);
        cluster.Enabled = true;
        core.RegisterCluster(cluster);
        // If no update arrives in time, the loop ends and no rows are printed.
        while (user.Updates == 0 && sw.Elapsed.TotalSeconds < 40)
            Thread.Sleep(100);
        foreach (KeyValuePair<int, List<string>> row in user.m_Rows)
            Console.WriteLine("row {0}: {1}", row.Key, string.Join(" ", row.Value));

        core.UnRegisterCluster(cluster);
        core.ExitCommand(false);
        return 0;
    }
}
