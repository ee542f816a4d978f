// Stand-in for the GIS host's geodatabase library over a PostgreSQL database; not part of the
// product. Tables are the database's tables: shapes are stored as WKT text in SHAPE, the OID field
// is OBJECTID, a class is archiving when a <name>_H table exists, and each class's spatial
// reference, subtype field and coded value domains come from the table GDB_STUB_METADATA
// (CLASS_NAME, KIND, FIELD_NAME, SUBTYPE_CODE, CODE, NAME). Where clauses run as given.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using NetTopologySuite.IO;
using Npgsql;

namespace ESRI.ArcGIS.Geodatabase
{
  public enum esriConnectionDBMS
  {
    esriDBMS_Unknown = 0, esriDBMS_Oracle = 1, esriDBMS_Informix = 2, esriDBMS_SQLServer = 3,
    esriDBMS_DB2 = 4, esriDBMS_PostgreSQL = 5
  }
  public enum esriFieldType
  {
    esriFieldTypeSmallInteger = 0, esriFieldTypeInteger = 1, esriFieldTypeSingle = 2, esriFieldTypeDouble = 3,
    esriFieldTypeString = 4, esriFieldTypeDate = 5, esriFieldTypeOID = 6, esriFieldTypeGeometry = 7,
    esriFieldTypeGUID = 10
  }
  public enum esriDatasetType { esriDTAny = 1 }
  public enum esriSpatialRelEnum { esriSpatialRelIntersects = 1 }

  public interface IDomain { }
  public interface ICodedValueDomain : IDomain
  {
    int CodeCount { get; }
    object get_Value(int index);
    string get_Name(int index);
  }
  public interface IField
  {
    IDomain Domain { get; }
    bool Editable { get; }
    esriFieldType Type { get; }
  }
  public interface IFields
  {
    int FindField(string name);
    IField get_Field(int index);
  }

  public interface IRow
  {
    object get_Value(int index);
    void set_Value(int index, object value);
    void Store();
  }
  public interface IFeature : IRow
  {
    int OID { get; }
    IGeometry Shape { get; set; }
    IGeometry ShapeCopy { get; }
  }
  public interface IRowSubtypes { int SubtypeCode { get; } }
  public interface ICursor { int FindField(string name); IRow NextRow(); }
  public interface IFeatureCursor { IFeature NextFeature(); }

  public interface IQueryFilter { string WhereClause { get; set; } }
  public interface ISpatialFilter : IQueryFilter
  {
    IGeometry Geometry { get; set; }
    string GeometryField { get; set; }
    esriSpatialRelEnum SpatialRel { get; set; }
  }
  public class QueryFilterClass : IQueryFilter { public string WhereClause { get; set; } }
  public class SpatialFilterClass : QueryFilterClass, ISpatialFilter
  {
    public IGeometry Geometry { get; set; }
    public string GeometryField { get; set; }
    public esriSpatialRelEnum SpatialRel { get; set; }
  }

  public interface IClass
  {
    string OIDFieldName { get; }
    IFields Fields { get; }
    int FindField(string name);
  }
  public interface ITable : IClass
  {
    ICursor Search(IQueryFilter queryFilter, bool recycling);
    ICursor Update(IQueryFilter queryFilter, bool recycling);
    IRow CreateRow();
  }
  public interface IObjectClass : IClass { string AliasName { get; } }
  public interface IFeatureClass : IObjectClass
  {
    string ShapeFieldName { get; }
    IFeatureCursor Search(IQueryFilter queryFilter, bool recycling);
  }
  public interface IDataset { string Name { get; } IWorkspace Workspace { get; } }
  public interface IGeoDataset { ISpatialReference SpatialReference { get; } }
  public interface ISubtypes
  {
    bool HasSubtype { get; }
    IDomain get_Domain(int subtypeCode, string fieldName);
  }
  public interface IArchivableObject { bool IsArchiving { get; } }
  public interface IArchivableClass
  {
    ITable Archive { get; }
    IArchiveRegistrationInfo ArchiveRegistrationInfo { get; }
  }
  public interface IArchiveRegistrationInfo
  {
    string FromFieldName { get; }
    string ToFieldName { get; }
    string OIDFieldName { get; }
    string ArchiveTableName { get; }
  }

  public interface IQueryDef
  {
    string Tables { get; set; }
    string SubFields { get; set; }
    string WhereClause { get; set; }
    ICursor Evaluate();
  }
  public interface IDatasetName { string Name { get; } IEnumDatasetName SubsetNames { get; } }
  public interface IEnumDatasetName { void Reset(); IDatasetName Next(); }
  public interface IWorkspace { IEnumDatasetName get_DatasetNames(esriDatasetType datasetType); }
  public interface IFeatureWorkspace
  {
    ITable OpenTable(string name);
    IQueryDef CreateQueryDef();
  }
  public interface IWorkspaceEdit { void StartEditOperation(); void StopEditOperation(); void AbortEditOperation(); }
  public interface IDatabaseConnectionInfo2 { esriConnectionDBMS ConnectionDBMS { get; } }

  /// <summary>A geodatabase in a PostgreSQL database, reached through the connection string in
  /// GDBHISTORY_CONNECTION (by default the gdbhistory database on this machine).</summary>
  public class WorkspaceClass : IWorkspace, IFeatureWorkspace, IWorkspaceEdit, IDatabaseConnectionInfo2
  {
    public static string DefaultConnectionString =>
      Environment.GetEnvironmentVariable("GDBHISTORY_CONNECTION") ?? "Host=localhost;Username=gdbhistory;Password=gdbhistory;Database=gdbhistory";

    private readonly NpgsqlConnection m_connection;
    private NpgsqlTransaction m_transaction;

    public WorkspaceClass() : this(DefaultConnectionString) { }
    public WorkspaceClass(string connectionString) { m_connection = new NpgsqlConnection(connectionString); }

    public esriConnectionDBMS ConnectionDBMS => esriConnectionDBMS.esriDBMS_PostgreSQL;
    public ITable OpenTable(string name) { return new TableClass(this, name); }
    public IQueryDef CreateQueryDef() { return new QueryDefClass(this); }
    /// <summary>
    /// No edit session is needed here, because a database transaction simply starts; in ArcObjects
    /// StartEditOperation fails unless the workspace is already in an edit session.
    /// </summary>
    public void StartEditOperation() { m_transaction = Connection.BeginTransaction(); }
    public void StopEditOperation() { m_transaction.Commit(); m_transaction = null; }
    public void AbortEditOperation() { m_transaction.Rollback(); m_transaction = null; }

    public IEnumDatasetName get_DatasetNames(esriDatasetType datasetType)
    {
      // The dataset type is ignored, so every table of the current schema is listed; ArcObjects
      // lists only datasets of the requested type.
      var rows = Query("SELECT table_name FROM information_schema.tables WHERE table_schema = current_schema()", out _);
      return new EnumDatasetNameClass(rows.Select(r => new DatasetNameClass(this, ((string)r[0]).ToUpper())));
    }

    private NpgsqlConnection Connection
    {
      get
      {
        if (m_connection.State != System.Data.ConnectionState.Open)
          m_connection.Open();
        return m_connection;
      }
    }

    /// <summary>Runs the statement with its values as parameters @p0, @p1 ... and reads every row.</summary>
    internal List<object[]> Query(string sql, out string[] names, params object[] values)
    {
      return Query(sql, out names, out _, values);
    }

    /// <summary>Runs the statement with its values as parameters @p0, @p1 ... and reads every
    /// row, with the columns' names (in upper case) and types.</summary>
    internal List<object[]> Query(string sql, out string[] names, out Type[] types, params object[] values)
    {
      using (var command = Command(sql, values))
      using (var reader = command.ExecuteReader())
      {
        names = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i).ToUpper()).ToArray();
        types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToArray();
        var rows = new List<object[]>();
        while (reader.Read())
        {
          var row = new object[reader.FieldCount];
          reader.GetValues(row);
          rows.Add(row);
        }
        return rows;
      }
    }

    internal object Scalar(string sql, params object[] values)
    {
      using (var command = Command(sql, values))
        return command.ExecuteScalar();
    }

    private NpgsqlCommand Command(string sql, object[] values)
    {
      var command = new NpgsqlCommand(sql, Connection, m_transaction);
      for (int i = 0; i < values.Length; i++)
        command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
      return command;
    }
  }

  /// <summary>A table or feature class of the workspace, with its fields, domains and archive.</summary>
  public class TableClass : ITable, IFeatureClass, IDataset, IGeoDataset, ISubtypes, IArchivableObject, IArchivableClass
  {
    private readonly WorkspaceClass m_workspace;
    private readonly List<object[]> m_metadata;
    internal readonly FieldsClass m_fields;
    private readonly string m_subtypeField;
    private readonly ISpatialReference m_spatialReference;

    internal TableClass(WorkspaceClass workspace, string name)
    {
      m_workspace = workspace;
      Name = name;
      workspace.Query("SELECT * FROM " + name + " WHERE 1 = 0", out string[] columns, out Type[] types);
      m_metadata = workspace.Query("SELECT KIND, FIELD_NAME, SUBTYPE_CODE, CODE, NAME FROM GDB_STUB_METADATA WHERE UPPER(CLASS_NAME) = UPPER(@p0)", out _, name);
      m_subtypeField = m_metadata.Where(m => (string)m[0] == "SUBTYPES").Select(m => (string)m[1]).FirstOrDefault();
      m_spatialReference = new SpatialReferenceClass(m_metadata.Where(m => (string)m[0] == "SPATIALREF").Select(m => (string)m[4]).FirstOrDefault() ?? "Unknown");
      m_fields = new FieldsClass(columns.Select((c, i) => new FieldClass(c, FieldType(c, types[i]), DomainOf(c, DBNull.Value))));
    }

    public string Name { get; }
    /// <summary>
    /// Always the table name here; in ArcObjects a class's alias can be set apart from its name.
    /// </summary>
    public string AliasName => Name;
    public IWorkspace Workspace => m_workspace;
    public ISpatialReference SpatialReference => m_spatialReference;
    public string OIDFieldName => "OBJECTID";
    public string ShapeFieldName => "SHAPE";
    public IFields Fields => m_fields;
    public int FindField(string name) { return m_fields.FindField(name); }
    public bool HasSubtype => m_subtypeField != null;
    internal int SubtypeFieldIndex => m_subtypeField == null ? -1 : FindField(m_subtypeField);
    public IDomain get_Domain(int subtypeCode, string fieldName) { return DomainOf(fieldName, subtypeCode); }

    public bool IsArchiving => (bool)m_workspace.Scalar("SELECT to_regclass(@p0) IS NOT NULL", Name + "_H");
    public ITable Archive => m_workspace.OpenTable(Name + "_H");
    public IArchiveRegistrationInfo ArchiveRegistrationInfo => new ArchiveRegistrationInfoClass { ArchiveTableName = Name + "_H" };

    /// <summary>The rows that meet the where clause and, for a spatial filter, intersect its shape.</summary>
    public ICursor Search(IQueryFilter queryFilter, bool recycling)
    {
      string where = queryFilter?.WhereClause;
      // Every matching row is read before the cursor is returned, and recycling is ignored, so
      // each row is a new object; an ArcObjects cursor fetches rows as NextRow asks for them and,
      // when recycling, reuses one row object.
      var values = m_workspace.Query("SELECT * FROM " + Name + (string.IsNullOrEmpty(where) ? "" : " WHERE " + where), out string[] names);
      var rows = values.Select(v => NewRow(v)).ToList();
      // Only an intersects test is made, and the filter's SpatialRel and GeometryField are never
      // read; ArcObjects applies the named relation to the named field.
      if (queryFilter is ISpatialFilter filter && filter.Geometry != null)
      {
        var area = GeometryClass.ToNts(filter.Geometry);
        rows = rows.Where(r => ((IFeature)r).Shape is IGeometry shape && GeometryClass.ToNts(shape).Intersects(area)).ToList();
      }
      return new CursorClass(names, rows);
    }
    IFeatureCursor IFeatureClass.Search(IQueryFilter queryFilter, bool recycling) { return (IFeatureCursor)Search(queryFilter, recycling); }
    /// <summary>
    /// An update cursor is a plain search here; in ArcObjects an update cursor also lets rows be
    /// updated or deleted through it.
    /// </summary>
    public ICursor Update(IQueryFilter queryFilter, bool recycling) { return Search(queryFilter, recycling); }
    /// <summary>
    /// The new row has no OBJECTID until its first Store inserts it; in ArcObjects CreateRow
    /// already creates the row in the table with its object ID.
    /// </summary>
    public IRow CreateRow() { return NewRow(Enumerable.Repeat((object)DBNull.Value, m_fields.Fields.Count).ToArray()); }

    private RowClass NewRow(object[] values)
    {
      int shape = FindField(ShapeFieldName);
      if (shape < 0)
        return new RowClass(this, values);
      if (values[shape] is string wkt)
        values[shape] = GeometryClass.FromNts(new WKTReader().Read(wkt), m_spatialReference);
      return new FeatureClass(this, values);
    }

    /// <summary>Writes the row: a new one is inserted with the next OBJECTID, any other updated.</summary>
    internal void Store(RowClass row)
    {
      int oid = FindField(OIDFieldName);
      var columns = m_fields.Fields.Where((f, i) => i != oid).ToList();
      object[] values = row.Values.Where((v, i) => i != oid).Select(v => v is IGeometry g ? GeometryClass.ToNts(g).AsText() : v).ToArray();
      if (row.Values[oid] == DBNull.Value)
        row.Values[oid] = m_workspace.Scalar("INSERT INTO " + Name + " (" + OIDFieldName + string.Concat(columns.Select(f => ", " + f.Name)) +
          ") VALUES ((SELECT COALESCE(MAX(" + OIDFieldName + "), 0) + 1 FROM " + Name + ")" + string.Concat(columns.Select((f, i) => ", @p" + i)) +
          ") RETURNING " + OIDFieldName, values);
      else
        m_workspace.Scalar("UPDATE " + Name + " SET " + string.Join(", ", columns.Select((f, i) => f.Name + " = @p" + i)) +
          " WHERE " + OIDFieldName + " = @p" + columns.Count, values.Concat(new[] { row.Values[oid] }).ToArray());
    }

    private esriFieldType FieldType(string column, Type type)
    {
      if (column == OIDFieldName) return esriFieldType.esriFieldTypeOID;
      if (column == ShapeFieldName) return esriFieldType.esriFieldTypeGeometry;
      if (type == typeof(short)) return esriFieldType.esriFieldTypeSmallInteger;
      if (type == typeof(int) || type == typeof(long)) return esriFieldType.esriFieldTypeInteger;
      if (type == typeof(float)) return esriFieldType.esriFieldTypeSingle;
      if (type == typeof(double) || type == typeof(decimal)) return esriFieldType.esriFieldTypeDouble;
      if (type == typeof(DateTime)) return esriFieldType.esriFieldTypeDate;
      if (type == typeof(Guid)) return esriFieldType.esriFieldTypeGUID;
      return esriFieldType.esriFieldTypeString;
    }

    /// <summary>The coded value domain of the field, for all subtypes (DBNull) or for one subtype.</summary>
    private IDomain DomainOf(string fieldName, object subtypeCode)
    {
      var codes = m_metadata.Where(m => (string)m[0] == "DOMAIN" && string.Equals((string)m[1], fieldName, StringComparison.OrdinalIgnoreCase)
                                        && m[2].Equals(subtypeCode)).ToList();
      return codes.Count == 0 ? null : new CodedValueDomainClass(codes.Select(m => (m[3], (string)m[4])).ToList());
    }
  }

  internal class ArchiveRegistrationInfoClass : IArchiveRegistrationInfo
  {
    public string FromFieldName => "GDB_FROM_DATE";
    public string ToFieldName => "GDB_TO_DATE";
    public string OIDFieldName => "GDB_ARCHIVE_OID";
    public string ArchiveTableName { get; set; }
  }

  internal class CodedValueDomainClass : ICodedValueDomain
  {
    private readonly List<(object code, string name)> m_codes;
    public CodedValueDomainClass(List<(object, string)> codes) { m_codes = codes; }
    public int CodeCount => m_codes.Count;
    public object get_Value(int index) { return m_codes[index].code; }
    public string get_Name(int index) { return m_codes[index].name; }
  }

  internal class FieldClass : IField
  {
    public FieldClass(string name, esriFieldType type, IDomain domain) { Name = name; Type = type; Domain = domain; }
    public string Name { get; }
    public esriFieldType Type { get; }
    public IDomain Domain { get; }
    public bool Editable => Type != esriFieldType.esriFieldTypeOID;
  }

  internal class FieldsClass : IFields
  {
    internal readonly List<FieldClass> Fields;
    public FieldsClass(IEnumerable<FieldClass> fields) { Fields = fields.ToList(); }
    public int FindField(string name) { return Fields.FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)); }
    public IField get_Field(int index) { return Fields[index]; }
  }

  /// <summary>A row read from a table or a query; rows of a table can be written back.</summary>
  internal class RowClass : IRow, IRowSubtypes
  {
    internal readonly TableClass Table;
    internal readonly object[] Values;
    public RowClass(TableClass table, object[] values) { Table = table; Values = values; }
    public object get_Value(int index) { return Values[index]; }
    public void set_Value(int index, object value) { Values[index] = value ?? DBNull.Value; }
    public void Store() { Table.Store(this); }
    public int SubtypeCode => Table.SubtypeFieldIndex < 0 ? 0 : Convert.ToInt32(Values[Table.SubtypeFieldIndex]);
  }

  internal class FeatureClass : RowClass, IFeature
  {
    public FeatureClass(TableClass table, object[] values) : base(table, values) { }
    public int OID => (int)Values[Table.FindField(Table.OIDFieldName)];
    public IGeometry Shape
    {
      get { return Values[Table.FindField(Table.ShapeFieldName)] as IGeometry; }
      set { Values[Table.FindField(Table.ShapeFieldName)] = value; }
    }
    public IGeometry ShapeCopy => (IGeometry)((IClone)Shape).Clone();
  }

  /// <summary>The rows of one query, read in full when it ran.</summary>
  internal class CursorClass : ICursor, IFeatureCursor
  {
    private readonly string[] m_names;
    private readonly List<RowClass> m_rows;
    private int m_next;
    public CursorClass(string[] names, List<RowClass> rows) { m_names = names; m_rows = rows; }
    public IRow NextRow() { return m_next < m_rows.Count ? m_rows[m_next++] : null; }
    public IFeature NextFeature() { return (IFeature)NextRow(); }

    /// <summary>Matches without regard to case, and TABLE.FIELD by its field part.</summary>
    public int FindField(string name)
    {
      string field = name.Substring(name.LastIndexOf('.') + 1);
      return Array.FindIndex(m_names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
                                          || string.Equals(n, field, StringComparison.OrdinalIgnoreCase));
    }
  }

  internal class QueryDefClass : IQueryDef
  {
    private readonly WorkspaceClass m_workspace;
    public QueryDefClass(WorkspaceClass workspace) { m_workspace = workspace; }
    public string Tables { get; set; }
    public string SubFields { get; set; }
    public string WhereClause { get; set; }

    public ICursor Evaluate()
    {
      string sql = "SELECT " + (string.IsNullOrEmpty(SubFields) ? "*" : SubFields) + " FROM " + Tables
                 + (string.IsNullOrEmpty(WhereClause) ? "" : " WHERE " + WhereClause);
      var rows = m_workspace.Query(sql, out string[] names);
      return new CursorClass(names, rows.Select(v => new RowClass(null, v)).ToList());
    }
  }

  internal class DatasetNameClass : IDatasetName, IName
  {
    private readonly WorkspaceClass m_workspace;
    public DatasetNameClass(WorkspaceClass workspace, string name) { m_workspace = workspace; Name = name; }
    public string Name { get; }
    public IEnumDatasetName SubsetNames => null;
    public object Open() { return m_workspace.OpenTable(Name); }
  }

  internal class EnumDatasetNameClass : ListEnumerator<IDatasetName>, IEnumDatasetName
  {
    public EnumDatasetNameClass(IEnumerable<IDatasetName> names) : base(names) { }
  }
}
