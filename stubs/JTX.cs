// Stand-in for the JTX job-tracking extension of the GIS host; not part of the product. Its
// database lives in a workspace of the stand-in geodatabase: logged transactions are the rows of
// JTX_LOGGED_TRANSACTIONS (GFID, JOB_ID, TRANSACTION_DATE), and changes are built from archive rows.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.JTX.Utilities
{
  public static class Constants
  {
    public const string QUERY_SHORT_DATE_FORMAT = "yyyy-MM-dd";
    public const string QUERY_SHORT_TIME_FORMAT = "HH:mm:ss";
    public const string OracleDateFormatString = "YYYY-MM-DD HH24:MI:SS";
  }
}

namespace ESRI.ArcGIS.JTX
{
  /// <summary>The three kinds of change, each under the names the callers use for it. Both halves of
  /// an update pair (to and from) read as an update.</summary>
  public enum jtxTransactionType
  {
    jtxTransactionTypeAdd = 1, jtxTransactionTypeInsert = 1, jtxInsert = 1,
    jtxTransactionTypeUpdate = 2, jtxTransactionTypeModify = 2, jtxUpdateTo = 2, jtxUpdateFrom = 2,
    jtxTransactionTypeDelete = 3, jtxDelete = 3
  }

  public interface IJTXConfiguration { }
  public interface IJTXTransaction { DateTime TransactionDate { get; } int JobID { get; } }
  public interface IJTXTransactionSet { int Count { get; } IJTXTransaction this[int index] { get; } }
  public interface IJTXTransactionManager { IJTXTransactionSet GetLoggedTransactions(IQueryFilter filter); }

  public interface IJTXDatabase
  {
    IJTXConfiguration ConfigurationManager { get; }
    IJTXTransactionManager TransactionManager { get; }
    IWorkspace JTXWorkspace { get; }
    void LogMessage(int level, int code, string message);
    string QualifyDatasetName(string name);
  }
  public interface IJTXDatabase2 : IJTXDatabase { IWorkspace GetDataWorkspace(string databaseID, string version); }

  public interface IJTXFeature
  {
    IGeometry Shape { get; }
    string GFID { get; }
    int FieldCount { get; }
    string get_FieldName(int index);
    object get_Value(int index);
  }
  public interface IJTXChange
  {
    jtxTransactionType ChangeType { get; }
    IJTXFeature BeforeFeature { get; }
    IJTXFeature AfterFeature { get; }
    string DatasetName { get; }
    DateTime ChangeTime { get; }
    int JobID { get; }
    string DatabaseID { get; }
  }
  public interface IJTXChange2 : IJTXChange { string LoggedBy { get; } }
  public interface IJTXChangeSet
  {
    int Count { get; }
    IJTXChange this[int index] { get; }
    void Add(IJTXChange change);
  }
  public interface IJTXChangeFactory2
  {
    IJTXChange CreateFromRows2(IJTXDatabase database, int jobID, string databaseID, IDataset dataset, string oidField,
                               jtxTransactionType type, DateTime changeTime, IRow beforeRow, IRow afterRow, string loggedBy);
  }

  public interface IJTXDataWorkspaceName { string DatabaseID { get; } string Version { get; } }
  public interface IJTXJob { int ID { get; } }
  public interface IJTXJob2 : IJTXJob { IJTXDataWorkspaceName ActiveDatabase { get; } }
  public interface IJTXExtension : IExtension { IJTXDatabase Database { get; } IJTXJob Job { get; } }

  public class JTXExtensionClass : IJTXExtension
  {
    public IJTXDatabase Database { get; set; }
    public IJTXJob Job { get; set; }
  }

  public class JTXJobClass : IJTXJob2
  {
    public int ID { get; set; }
    public IJTXDataWorkspaceName ActiveDatabase { get; set; }
  }

  public class JTXDataWorkspaceNameClass : IJTXDataWorkspaceName
  {
    public string DatabaseID { get; set; }
    public string Version { get; set; }
  }

  /// <summary>The JTX database: its own workspace, the data workspaces by database id, and its log,
  /// which writes messages up to level 4 to standard error (higher levels are debug output).</summary>
  public class JTXDatabaseClass : IJTXDatabase2, IJTXConfiguration, IJTXTransactionManager
  {
    public readonly Dictionary<string, IWorkspace> DataWorkspaces = new Dictionary<string, IWorkspace>();
    public JTXDatabaseClass(IWorkspace jtxWorkspace) { JTXWorkspace = jtxWorkspace; }
    public IWorkspace JTXWorkspace { get; }
    public IJTXConfiguration ConfigurationManager => this;
    public IJTXTransactionManager TransactionManager => this;
    /// <summary>
    /// This stub returns the name unchanged. The JTX database returns the fully qualified dataset
    /// name.
    /// </summary>
    public string QualifyDatasetName(string name) { return name; }

    public void LogMessage(int level, int code, string message)
    {
      if (level <= 4)
        Console.Error.WriteLine($"JTX log {level} {code}: {message}");
    }

    public IWorkspace GetDataWorkspace(string databaseID, string version)
    {
      DataWorkspaces.TryGetValue(databaseID, out IWorkspace workspace);
      return workspace;
    }

    /// <summary>The logged transactions that meet the filter, oldest first.</summary>
    public IJTXTransactionSet GetLoggedTransactions(IQueryFilter filter)
    {
      ICursor cursor = ((IFeatureWorkspace)JTXWorkspace).OpenTable("JTX_LOGGED_TRANSACTIONS").Search(filter, false);
      int job = cursor.FindField("JOB_ID"), date = cursor.FindField("TRANSACTION_DATE");
      var transactions = new List<IJTXTransaction>();
      for (IRow row = cursor.NextRow(); row != null; row = cursor.NextRow())
        transactions.Add(new JTXTransaction { JobID = (int)row.get_Value(job), TransactionDate = (DateTime)row.get_Value(date) });
      return new JTXTransactionSet(transactions.OrderBy(t => t.TransactionDate).ToList());
    }
  }

  internal class JTXTransaction : IJTXTransaction
  {
    public DateTime TransactionDate { get; set; }
    public int JobID { get; set; }
  }

  internal class JTXTransactionSet : IJTXTransactionSet
  {
    private readonly List<IJTXTransaction> m_transactions;
    public JTXTransactionSet(List<IJTXTransaction> transactions) { m_transactions = transactions; }
    public int Count => m_transactions.Count;
    public IJTXTransaction this[int index] => m_transactions[index];
  }

  public class JTXChangeSetClass : IJTXChangeSet
  {
    private readonly List<IJTXChange> m_changes = new List<IJTXChange>();
    public int Count => m_changes.Count;
    public IJTXChange this[int index] => m_changes[index];
    public void Add(IJTXChange change) { m_changes.Add(change); }
  }

  /// <summary>Builds a change whose before and after features are copies of the given rows.</summary>
  public class JTXChangeFactoryClass : IJTXChangeFactory2
  {
    public IJTXChange CreateFromRows2(IJTXDatabase database, int jobID, string databaseID, IDataset dataset, string oidField,
                                      jtxTransactionType type, DateTime changeTime, IRow beforeRow, IRow afterRow, string loggedBy)
    {
      return new JTXChange
      {
        JobID = jobID, DatabaseID = databaseID, DatasetName = dataset.Name, ChangeType = type, ChangeTime = changeTime,
        LoggedBy = loggedBy, BeforeFeature = JTXFeature.FromRow(beforeRow, oidField), AfterFeature = JTXFeature.FromRow(afterRow, oidField)
      };
    }
  }

  internal class JTXChange : IJTXChange2
  {
    public jtxTransactionType ChangeType { get; set; }
    public IJTXFeature BeforeFeature { get; set; }
    public IJTXFeature AfterFeature { get; set; }
    public string DatasetName { get; set; }
    public DateTime ChangeTime { get; set; }
    public int JobID { get; set; }
    public string DatabaseID { get; set; }
    public string LoggedBy { get; set; }
  }

  /// <summary>A feature as it was: its id from the OID field, its shape, and its other fields.</summary>
  internal class JTXFeature : IJTXFeature
  {
    private readonly List<(string name, object value)> m_fields = new List<(string, object)>();
    public IGeometry Shape { get; private set; }
    public string GFID { get; private set; }
    public int FieldCount => m_fields.Count;
    public string get_FieldName(int index) { return m_fields[index].name; }
    public object get_Value(int index) { return m_fields[index].value; }

    public static JTXFeature FromRow(IRow row, string oidField)
    {
      if (row == null)
        return null;
      var tableRow = (RowClass)row;
      var feature = new JTXFeature { Shape = (row as IFeature)?.Shape };
      var fields = tableRow.Table.m_fields.Fields;
      for (int i = 0; i < fields.Count; i++)
      {
        if (string.Equals(fields[i].Name, oidField, StringComparison.OrdinalIgnoreCase))
          feature.GFID = row.get_Value(i).ToString();
        else if (fields[i].Type != esriFieldType.esriFieldTypeGeometry)
          feature.m_fields.Add((fields[i].Name, row.get_Value(i)));
      }
      return feature;
    }
  }
}
