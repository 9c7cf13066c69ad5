/*
 * A background thread gathers spreadsheet function requests from registered active suppliers,
 * sends each batch to the core in one call, caches the parsed results and passes them back to the
 * suppliers. GetData answers only from that cache and returns "#NotArrived" when a result is
 * missing or older than 30 seconds. The loop aims for a 500 ms cycle, drops to 50 ms when a
 * supplier wants partial fill, and WakeupGettingData cuts any wait short. The supplier set is
 * locked, while the cache is a concurrent dictionary that the worker writes and callers read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;
using System.Diagnostics;

using Lanralin.Core;
using Lanralin.Misc;


namespace Lanralin.CoreClient
{
	public class SpreadValue
	{
		public SpreadValue()
		{
			// Uses the same placeholder that GetData returns for a missing result.
			Value = "#NotArrived";
			RecalcNum = 0;
		}
		public object Value {get;set;}
		public int RecalcNum {get;set;}
	}

	

	public class GetSpreadDataHelper
	{
		private class SpreadFillInfo
		{
			public SpreadFillInfo(ISpreadDataSupplier spread, IDataIndexRange idxRange)
			{
				Spread = spread;
				IdxRange = idxRange;
			}
			public ISpreadDataSupplier Spread { get; private set; }
			public IDataIndexRange IdxRange { get; private set; }
		}

		/// <summary>
		/// Auto-reset, so one Set releases a single wait and then the event closes again.
		/// </summary>
		AutoResetEvent m_GetDataEvent = new AutoResetEvent(false);
		Thread m_Thread;
		DateTime m_LastCleanTime;

		/// <summary>
		/// Written only by the worker thread, read by GetData, and pruned by CleanDataCache after
		/// 30 seconds.
		/// </summary>
		ConcurrentDictionary<SpreadFuncInfo, SpreadResult> m_DataCache = new ConcurrentDictionary<SpreadFuncInfo, SpreadResult>();
		HashSet<ISpreadDataSupplier> m_DataSpreads = new HashSet<ISpreadDataSupplier>();

		/// <summary>
		/// The cap on how many requests go into one batch.
		/// </summary>
		int m_ReqFromCoreCount = 1000;
		int m_Idle = 500;

		internal GetSpreadDataHelper()
		{
			// Runs for the life of the process; as a background thread it does not keep the
			// process alive.
			m_Thread = new Thread(new ThreadStart(DoWork));
			m_Thread.IsBackground = true;
			m_Thread.Name = "GetSpreadDataThread";
			m_Thread.Start();
		}

		public void RegisterDataUser(ISpreadDataSupplier user)
		{
			lock (m_DataSpreads)
			{
				m_DataSpreads.Add(user);
			}
		}

		public void UnRegisterDataUser(ISpreadDataSupplier user)
		{
			lock (m_DataSpreads)
			{
				m_DataSpreads.Remove(user);
			}
		}

		internal object GetData(string func, string cellContext, string[] args)
		{
			var key = new SpreadFuncInfo(func, args, cellContext);
			SpreadResult res;
			if (m_DataCache.TryGetValue(key, out res))
			{
				// In this class, LastAccess is set only when the worker stores a result, not when
				// GetData reads it. So the 30 seconds count from arrival.
				if ((DateTime.Now - res.LastAccess).TotalSeconds <= 30)
				{
					return res.Result;
				}
			}

			return "#NotArrived";

		}

		void CleanDataCache()
		{
			SpreadResult res;
			// Removes entries whose last stored result is 30 seconds old or older.
			m_DataCache.Keys.Where(k => (DateTime.Now - m_DataCache[k].LastAccess).TotalSeconds >= 30).ToList().ForEach(k =>
				{
					m_DataCache.TryRemove(k, out res);
				});
		}

		public int ReqFromCoreCount
		{
			get { return this.m_ReqFromCoreCount; }
			// Values below 100 are raised to 100; for example, 50 becomes 100.
			set { m_ReqFromCoreCount = Math.Max(100, value); }
		}
		void DoWork()
		{
			Stopwatch sw = Stopwatch.StartNew();

			m_LastCleanTime = DateTime.Now;

			while (true)
			{
				sw.Restart();

				// Read on each pass, so a change of ReqFromCoreCount takes effect on the next batch.
				int cnt = ReqFromCoreCount;

				List<ISpreadDataSupplier> spreads = new List<ISpreadDataSupplier>();
				lock (m_DataSpreads)
				{
					// Only active suppliers are included, in ascending LastFullReqTime order.
					spreads.AddRange(m_DataSpreads.Where(x => x.IsActive).OrderBy(x => x.LastFullReqTime));
				}


				List<SpreadFuncInfo> strFuncs = new List<SpreadFuncInfo>();
				List<SpreadFillInfo> spreadFeeds = new List<SpreadFillInfo>();
				bool bPartFill = false;

				int ich;
				for (ich = 0; ich < spreads.Count; ++ich)
				{
					// Each supplier appends its requests to strFuncs and returns the index range
					// it added. The loop stops once the batch reaches cnt. For example, with cnt
					// 1000, 600 plus 500 requests gives 1100, so the remaining suppliers wait for
					// a later pass.
					var idxRange = spreads[ich].FillRequest(strFuncs, cnt);
					bPartFill = bPartFill || spreads[ich].ReqDataPartFill;

					if (!idxRange.IsEmpty)
					{
						spreadFeeds.Add(new SpreadFillInfo(spreads[ich], idxRange));
					}

					if (strFuncs.Count >= cnt)
					{
						break;
					}
				}

				// All exceptions in this block are swallowed, so the worker thread keeps looping.
				try
				{
					var strFuncsArray = strFuncs.ToArray();

					var res = CoreClient.Instance.GetSpreadSheetDataInternal(strFuncsArray);
					// Results are used only when there is exactly one per request; otherwise the
					// whole batch is discarded.
					if ((res != null) && (res.Length == strFuncsArray.Length))
					{
						string notInCache = CoreResult.NotInCache.ToString();
						object[] spreadRes = new object[res.Length];
						for (int i = 0; i < res.Length; ++i)
						{
							// A NotInCache entry leaves its slot null and leaves any cached value
							// untouched.
							if (res[i] != notInCache)
							{
								object obj = null;
								// Tries to convert the text into a typed value and keeps the raw
								// string when that fails.
								if (!Misc.Misc.TryParseBlind(res[i], ref obj))
									obj = res[i];
								spreadRes[i] = obj;

								var fif = strFuncsArray[i];

								SpreadResult sr;
								if (!m_DataCache.TryGetValue(fif, out sr))
								{
									sr = new SpreadResult();
									m_DataCache[fif] = sr;
								}
								sr.Result = spreadRes[i];
								sr.LastAccess = DateTime.Now;
							}
						}

						for (int i = 0; i < spreadFeeds.Count; ++i)
						{
							// Every supplier receives the full arrays together with its own index
							// range.
							spreadFeeds[i].Spread.OnDataReceived(strFuncsArray, spreadRes, spreadFeeds[i].IdxRange);
						}
					}
				}
				catch { }

				// The cache is pruned at most once every 20 seconds.
				if ((DateTime.Now - m_LastCleanTime).TotalSeconds >= 20)
				{
					CleanDataCache();
					m_LastCleanTime = DateTime.Now;
				}

				// Example: a pass that took 120 ms waits 380 ms, while one that took 480 ms would
				// wait 20 ms and is raised to 50. Partial fill always waits 50 ms.
				int waitms = m_Idle - (int)sw.ElapsedMilliseconds;
				if (waitms < 50 || bPartFill)
					waitms = 50;
				m_GetDataEvent.WaitOne(waitms);
			}
		}

		public void WakeupGettingData()
		{
			try
			{
				// Set makes the worker's WaitOne return early, so the next batch starts at once.
				if (m_GetDataEvent != null)
					m_GetDataEvent.Set();
			}
			catch { }
		}


	}
}
