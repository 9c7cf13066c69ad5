/*
 * Base class that keeps a symbol and the core client given at construction.
 */
using Lanralin.Core;

namespace Lanralin.CoreClient
{
	public class CoreObject
	{
		protected ICoreClient m_Core;

		internal CoreObject(string symbol, ICoreClient core)
		{
			m_Core = core;
			Symbol = symbol;
		}

		public string Symbol { get; internal set; }
	}
}
