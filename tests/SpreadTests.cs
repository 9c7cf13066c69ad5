/*
 * Tests the spreadsheet path. A Sheet registered with SpreadHelper hands over its functions
 * through FillRequest and collects each answer array in OnDataReceived. GetSpreadSheetData reads
 * the Core's cache for one cell. The Sheet returns itself as the data range and always reports
 * itself active.
 */
using System;
using System.Collections.Generic;
using Lanralin.Core;
using Xunit;

namespace Lanralin.CoreClient.Tests
{
    public class Sheet : ISpreadDataSupplier, IDataIndexRange
    {
        public SpreadFuncInfo[] Funcs;
        /// <summary>
        /// Answer arrays are kept in function order, under a lock because answers arrive on another
        /// thread.
        /// </summary>
        public readonly List<object[]> Received = new List<object[]>();

        public bool IsActive => true;
        public DateTime LastFullReqTime => DateTime.MinValue;
        public bool ReqDataPartFill => false;
        public bool IsEmpty => Funcs.Length == 0;

        public IDataIndexRange FillRequest(List<SpreadFuncInfo> funcs, int maxCount)
        {
            funcs.AddRange(Funcs);
            return this;
        }

        public void OnDataReceived(SpreadFuncInfo[] funcs, object[] values, IDataIndexRange range)
        {
            lock (Received)
                Received.Add(values);
        }
    }

    [Collection("Core")]
    public class SpreadTests
    {
        readonly CoreFixture f;

        public SpreadTests(CoreFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// A function not in the Core's cache yet comes as null and leaves the cache alone; a number
        /// comes as a double, other text as it is.
        /// </summary>
        [Fact]
        public void SheetHearsItsFunctionsAndTheCacheAnswers()
        {
            string[] args = { "TEVA", "change" };
            // Before any sheet has asked, the cached answer for this cell is #NotArrived.
            Assert.Equal("#NotArrived", f.Core.GetSpreadSheetData("RT", "A1", args));
            Sheet sheet = new Sheet { Funcs = new[] { new SpreadFuncInfo("RT", args, "A1"), new SpreadFuncInfo("RT", new[] { "TEVA", "name" }, "A2"), new SpreadFuncInfo("NOPE", args, "A3") } };
            f.Core.SpreadHelper.RegisterDataUser(sheet);
            f.Core.ForceGettingSpreadDataNow();
            Assert.True(CoreFixture.WaitFor(() => sheet.Received.Count > 0));
            Assert.Null(sheet.Received[0][0]);
            // The unknown function NOPE answers with an FNC error string.
            Assert.StartsWith("!error!FNC!", (string)sheet.Received[0][2]);
            // The null first answer was not written into the cache.
            Assert.Equal("#NotArrived", f.Core.GetSpreadSheetData("RT", "A1", args));

            // Waits for a later pass in which the change value has arrived.
            Assert.True(CoreFixture.WaitFor(() => sheet.Received[sheet.Received.Count - 1][0] != null));
            f.Core.SpreadHelper.UnRegisterDataUser(sheet);
            // The change value arrives as a double parsed from the Core's text. The name stays as
            // text, and the cache now holds the same double.
            Assert.Equal(double.Parse((string)f.Core.GetData("TEVA", "change")), sheet.Received[sheet.Received.Count - 1][0]);
            Assert.Equal("טבע", sheet.Received[sheet.Received.Count - 1][1]);
            Assert.Equal(sheet.Received[sheet.Received.Count - 1][0], f.Core.GetSpreadSheetData("RT", "A1", args));
        }
    }
}
