/*
 * WCF client for the real-time data service. Each method passes its arguments unchanged to the
 * channel and returns the reply as is, with no caching, retry or error handling. As a result,
 * faults from the service or the connection reach the caller. Every call except ProviderCommand
 * and GetHelp takes the session id first. The ClientBase instance owns its channel, so the caller
 * is responsible for closing or aborting it.
 */
using System;
using System.Xml.Linq;

using Lanralin.Core;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Lanralin.CoreClient.Services
{
  public class RTServiceClient : ClientBase<IRTService>, IRTService
  {
    public RTServiceClient(System.ServiceModel.Channels.Binding binding,
        EndpointAddress remoteAddress)
      : base(binding, remoteAddress)
    { }

    /// <summary>
    /// The returned string comes straight from the service; this client does no parsing or null
    /// check.
    /// </summary>
    public string GetData(string sid, string seccode, string field, string context)
    {
      return Channel.GetData(sid, seccode, field, context);
    }
    /// <summary>
    /// The new value travels as a string; any conversion is left to the service.
    /// </summary>
    public string UpdateData(string sid, string seccode, string field, string context, string value)
    {
      return Channel.UpdateData(sid, seccode, field, context, value);
    }

    /// <summary>
    /// Field names go as one fieldlist string, not as an array, and are forwarded without
    /// splitting.
    /// </summary>
    public ArrayResponse GetManyFields(string sid, string seccode, string fieldlist, string context)
    {
      return Channel.GetManyFields(sid, seccode, fieldlist, context);
    }

    public ChainNode GetChain(string sid, string chainId)
    {
      return Channel.GetChain(sid, chainId);
    }
    public string[] GetAllFields(string sid)
    {
      return Channel.GetAllFields(sid);
    }

    /// <summary>
    /// rate and capital are forwarded without any range check.
    /// </summary>
    public string GetIntegrateFlow(string sid, string symbol, double rate, double capital)
    {
      return Channel.GetIntegrateFlow(sid, symbol, rate, capital);
    }

    /// <summary>
    /// All eight arguments, including calcDate, are forwarded in the order received.
    /// </summary>
    public string GetBondCalcData(string sid, string symbol, string bondfield, double rate,
      DateTime calcDate, double nextMontInf, double couponPerYear, double nextVariableCoupon)
    {
      return Channel.GetBondCalcData(sid, symbol, bondfield, rate,
        calcDate, nextMontInf, couponPerYear, nextVariableCoupon);
    }

    public string GetClusterId(string sid, string cluster)
    {
      return Channel.GetClusterId(sid, cluster);
    }

    /// <summary>
    /// Batches cluster id lookups in a single MultiClusterIdRequest instead of one call per
    /// cluster.
    /// </summary>
    public string[] GetMultiClusterId(string sid, MultiClusterIdRequest req)
    {
      return Channel.GetMultiClusterId(sid, req);
    }

    public CellArrayResponse GetClusterUpdatesAll(string sid, string clusterId)
    {
      return Channel.GetClusterUpdatesAll(sid, clusterId);
    }

    /// <summary>
    /// The row bounds go through unchecked; this client does not verify that rowStart is at most
    /// rowEnd.
    /// </summary>
    public CellArrayResponse GetClusterUpdatesRows(string sid, string clusterId, int rowStart, int rowEnd)
    {
      return Channel.GetClusterUpdatesRows(sid, clusterId, rowStart, rowEnd);
    }

    /// <summary>
    /// Same as the row variant, plus a column range that is also forwarded unchecked.
    /// </summary>
    public CellArrayResponse GetClusterUpdates(string sid, string clusterId, int rowStart, int rowEnd,
      int colStart, int colEnd)
    {
      return Channel.GetClusterUpdates(sid, clusterId, rowStart, rowEnd, colStart, colEnd);
    }

    public CellArrayResponse GetClusterValues(string sid, string cluster)
    {
      return Channel.GetClusterValues(sid, cluster);
    }

    public int GetClusterRowsCount(string sid, string cluster)
    {
      return Channel.GetClusterRowsCount(sid, cluster);
    }

    public bool IsClusterFilterDone(string sid, string clusterId)
    {
      return Channel.IsClusterFilterDone(sid, clusterId);
    }

    public FieldInfo GetFieldInfo(string sid, string field)
    {
      return Channel.GetFieldInfo(sid, field);
    }

    public FieldChain GetFieldChain(string sid, string symbol)
    {
      return Channel.GetFieldChain(sid, symbol);
    }

    public FieldInfo[] GetClusterColumns(string sid, string clusterId)
    {
      return Channel.GetClusterColumns(sid, clusterId);
    }
    
    public ItemInfo GetItemInfo(string sid, string symbol)
    {
      return Channel.GetItemInfo(sid, symbol);
    }

    /// <summary>
    /// Takes a MultiSymbolRequest so that many symbols cost one round trip.
    /// </summary>
    public ItemInfo[] GetMultiItemInfo(string sid, MultiSymbolRequest symbols)
    {
      return Channel.GetMultiItemInfo(sid, symbols);
    }

    public FieldInfo[] GetMultiFieldInfo(string sid, MultiSymbolRequest symbols)
    {
      return Channel.GetMultiFieldInfo(sid, symbols);
    }

    /// <summary>
    /// The extended search adds options and type filters to the plain SearchItem call below; maxNo
    /// is forwarded as given.
    /// </summary>
    public ItemSearchInfo[] SearchItemEx(string sid, string searchPattern, ItemSearchOptions itemSearchOptions, string typesToSearch, int maxNo)
    {
      return Channel.SearchItemEx(sid, searchPattern, itemSearchOptions, typesToSearch, maxNo);
    }

    public ItemSearchInfo[] SearchItem(string sid, string searchPattern, int maxNo)
    {
      return Channel.SearchItem(sid, searchPattern, maxNo);
    }

    public FieldInfo[] SearchField(string sid, string searchPattern, FieldSearchOptions fieldSearchOption)
    {
      return Channel.SearchField(sid, searchPattern, fieldSearchOption);
    }

    /// <summary>
    /// Raw XML is returned; reading its structure is left to the caller.
    /// </summary>
    public XElement GetAllAccounts(string sid)
    {
      return Channel.GetAllAccounts(sid);
    } 

    public string GetAccountName(string sid, string context)
    {
      return Channel.GetAccountName(sid, context);
    }

    public ExecutionResponse GetItemSimulationTrades(string sid, string itemid, string context)
    {
      return Channel.GetItemSimulationTrades(sid, itemid, context);
    }
    
    public string AddSimulation(string sid, string itemid, decimal amount, decimal price, decimal commission, DateTime time, string context)
    {
      return Channel.AddSimulation(sid, itemid, amount, price , commission, time ,context);
    }
    
    public string DeleteSimulation(string sid, string tradeid, string context)
    {
      return Channel.DeleteSimulation(sid, tradeid, context);
    }

    public string DeleteSimulationsForItem(string sid, string itemid, string context)
    {
      return Channel.DeleteSimulationsForItem(sid, itemid, context);
    }

    /// <summary>
    /// actionType and kind are forwarded as given; the metadata comes back as XML.
    /// </summary>
    public XElement GetUserMetadata(string sid, string kind, string symbol, UserActionType actionType)
    {
      return Channel.GetUserMetadata(sid, kind, symbol, actionType);
    }

    public string SetUserMetadata(string sid, string kind, UserActionType action, string metadata)
    {
      return Channel.SetUserMetadata(sid, kind, action, metadata);
    }
    public string DeleteAllAccountSimulations(string sid, string context)
    {
      return Channel.DeleteAllAccountSimulations(sid, context);
    }
    public string GetParams(string sid)
    {
      return Channel.GetParams(sid);
    }
    public string SetParams(string sid, string xml)
    {
      return Channel.SetParams(sid, xml);
    }

    /// <summary>
    /// Typed as object, so the caller must check and cast the result.
    /// </summary>
    public object GetParamValue(string sid, string itemSymbol, string param)
    {
      return Channel.GetParamValue(sid, itemSymbol, param);
    }

    public object SetParamValue(string sid, string param, string selKind, string value)
    {
      return Channel.SetParamValue(sid, param, selKind, value);
    }

    public string[] GetInflationSets(string sid)
    {
      return Channel.GetInflationSets(sid);
    }

    public string InflationSetCmd(string sid, string id, string header, string cmd)
    {
      return Channel.InflationSetCmd(sid, id, header, cmd);
    }

    /// <summary>
    /// Returns nothing, so no result from the command reaches the caller through this method.
    /// </summary>
    public void ProviderCommand(string cmd)
    {
      Channel.ProviderCommand(cmd);
    }

    public string[] GetHelp()
    {
      return Channel.GetHelp();
    }

    public ItemInfo[] GetRelatedItems(string sid, string itemSymbol)
    {
      return Channel.GetRelatedItems(sid, itemSymbol);
    }

    /// <summary>
    /// Several clusters travel as one string argument.
    /// </summary>
    public ClusterSearchResponse FindItemInClusters(string sid, string clusters, string itemSymbol)
    {
      return Channel.FindItemInClusters(sid, clusters, itemSymbol);
    }

    /// <summary>
    /// Gets updates for several clusters in one request instead of per-cluster calls.
    /// </summary>
    public MultiClusterResponse GetMultiClustersUpdates(string sid, MultiClusterRequest clusters)
    {
      return Channel.GetMultiClustersUpdates(sid, clusters);
    }
  }
}
