/*
 * Checks GDBHistoryTransactionHelper against the sample geodatabase: how it writes date literals,
 * and how it rebuilds changes from session dates or a where clause. Each test reads through a
 * WorkspaceClass and a JTXDatabaseClass built over it. The changes the helper returns are compared
 * as text made by Describe, which TransactionLayerTests also uses, and single fields are read by
 * name with Value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.JTX;
using ESRI.ArcGIS.JTX.GDBHistoryTransactionTools;
using Xunit;
using static GDBHistoryTransactionTools.Tests.Ui;

namespace GDBHistoryTransactionTools.Tests
{
  public class HistoryHelperTests
  {
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so every test opens tables through
    /// its own workspace.
    /// </summary>
    private readonly WorkspaceClass m_workspace = new WorkspaceClass();
    /// <summary>
    /// Assigned in the constructor because it wraps m_workspace, which a field initializer cannot
    /// refer to.
    /// </summary>
    private readonly JTXDatabaseClass m_database;

    public HistoryHelperTests() { m_database = new JTXDatabaseClass(m_workspace); }

    /// <summary>
    /// The helper methods take an IObjectClass, so the opened table is cast to one.
    /// </summary>
    private IObjectClass Class(string name) { return (IObjectClass)m_workspace.OpenTable(name); }

    /// <summary>
    /// Renders a change as one line, for example "PARCELS 2 insert &lt;time&gt; job 101
    /// &lt;user&gt; GDBHISTORY", so that whole change sets can be compared as sorted string arrays.
    /// </summary>
    internal static string Describe(IJTXChange change)
    {
      var c = (IJTXChange2)change;
      // A delete has no AfterFeature (asserted below), so the GFID then comes from the before
      // state.
      IJTXFeature feature = c.AfterFeature ?? c.BeforeFeature;
      // Any change type other than add or update is printed as "delete".
      string type = c.ChangeType == jtxTransactionType.jtxTransactionTypeAdd ? "insert"
                  : c.ChangeType == jtxTransactionType.jtxTransactionTypeUpdate ? "update" : "delete";
      // Times are cut to minutes, so the expected strings do not depend on seconds.
      return $"{c.DatasetName} {feature.GFID} {type} {c.ChangeTime:yyyy-MM-dd HH:mm} job {c.JobID} {c.LoggedBy} {c.DatabaseID}";
    }

    private static object Value(IJTXFeature feature, string field)
    {
      // Single throws when the field is missing or appears twice, so a wrong field name fails the
      // test instead of yielding null.
      return Enumerable.Range(0, feature.FieldCount).Where(i => feature.get_FieldName(i) == field).Select(feature.get_Value).Single();
    }

    [Fact]
    public void GenerateDate_WritesEachDbmsLiteral_AndNothingForOneItDoesNotList()
    {
      // T3 is written as 'yyyy-MM-dd HH:mm:ss' with no fractional part, wrapped in TO_DATE for
      // Oracle, in date() for DB2 and left as a bare quoted literal for PostgreSQL.
      Assert.Equal("TO_DATE('2024-03-05 09:30:00', 'YYYY-MM-DD HH24:MI:SS')", GDBHistoryTransactionHelper.GenerateDate(esriConnectionDBMS.esriDBMS_Oracle, T3));
      Assert.Equal("date('2024-03-05 09:30:00')", GDBHistoryTransactionHelper.GenerateDate(esriConnectionDBMS.esriDBMS_DB2, T3));
      Assert.Equal("'2024-03-05 09:30:00'", GDBHistoryTransactionHelper.GenerateDate(esriConnectionDBMS.esriDBMS_PostgreSQL, T3));
      // A DBMS the helper has no case for yields an empty string, not an exception.
      Assert.Equal("", GDBHistoryTransactionHelper.GenerateDate(esriConnectionDBMS.esriDBMS_Unknown, T3));
    }

    [Fact]
    public void GetChangesFromDates_RebuildsTheWholeHistoryOfTheFeaturesTheJobTouched()
    {
      // Only T3 and T4, the job 102 sessions, are passed, yet the expected set holds changes from
      // T1 and T2 of job 101 as well. The history is widened to every session that touched a
      // feature edited in those dates.
      IJTXChangeSet set = GDBHistoryTransactionHelper.GetChangesFromDates(m_database, "GDBHISTORY", Class("PARCELS"),
                                                                           new List<DateTime> { T3, T4 }, out List<JobSessionRecord> records);
      // The change set is indexed by position, so it is copied into a list for LINQ.
      var changes = Enumerable.Range(0, set.Count).Select(i => set[i]).ToList();

      // Parcel 1 began before any session (no insert), was updated in both jobs (each update a
      // pair); parcel 2 was inserted in job 101 and updated in job 102; parcel 3 was deleted in job 102.
      Assert.Equal(new[]
      {
        "PARCELS 1 update 2024-03-01 10:00 job 101 alice GDBHISTORY",
        "PARCELS 1 update 2024-03-01 10:00 job 101 alice GDBHISTORY",
        "PARCELS 1 update 2024-03-05 09:30 job 102 bob GDBHISTORY",
        "PARCELS 1 update 2024-03-05 09:30 job 102 bob GDBHISTORY",
        "PARCELS 2 insert 2024-03-02 11:00 job 101 alice GDBHISTORY",
        "PARCELS 2 update 2024-03-06 14:15 job 102 bob GDBHISTORY",
        "PARCELS 2 update 2024-03-06 14:15 job 102 bob GDBHISTORY",
        "PARCELS 3 delete 2024-03-06 14:15 job 102 bob GDBHISTORY",
      }, changes.Select(Describe).OrderBy(s => s));
      // The records out parameter also lists all four sessions, not just the two dates asked for.
      Assert.Equal(new[] { T1, T2, T3, T4 }, records.Select(r => r.ArchiveTime).OrderBy(t => t));

      // Of the changes at T1, the first in set order is the one whose LANDUSE and STATUS both go
      // from 1 to 2.
      IJTXChange attributes = changes.First(c => c.ChangeTime == T1);
      Assert.Equal(new object[] { 1, 1, 2, 2 }, new[] { Value(attributes.BeforeFeature, "LANDUSE"), Value(attributes.BeforeFeature, "STATUS"),
                                                        Value(attributes.AfterFeature, "LANDUSE"), Value(attributes.AfterFeature, "STATUS") });
      // At T3 only the shape changed: the envelope top rises from 300 to 350.
      IJTXChange shape = changes.First(c => c.ChangeTime == T3);
      Assert.Equal(300.0, ((EnvelopeClass)shape.BeforeFeature.Shape.Envelope).YMax);
      Assert.Equal(350.0, ((EnvelopeClass)shape.AfterFeature.Shape.Envelope).YMax);
      // Exactly one delete is expected, parcel 3. Its before feature keeps the row's last values,
      // including OWNER.
      IJTXChange delete = changes.Single(c => c.ChangeType == jtxTransactionType.jtxTransactionTypeDelete);
      Assert.Null(delete.AfterFeature);
      Assert.Equal("Jones", Value(delete.BeforeFeature, "OWNER"));
    }

    [Fact]
    public void GetChangesFromWhereClause_GivesAnInsertForAFeatureThatBeganInASession()
    {
      // The where clause picks hydrant 2, and null is passed for the last argument.
      IJTXChangeSet set = GDBHistoryTransactionHelper.GetChangesFromWhereClause(m_database, "GDBHISTORY", Class("HYDRANTS"),
                                                                                 "OBJECTID = 2", null, out List<JobSessionRecord> records);

      // Hydrant 2 was created inside a session, so its history starts with an insert that has no
      // before feature.
      Assert.Equal("HYDRANTS 2 insert 2024-03-01 10:00 job 101 alice GDBHISTORY", Describe(set[0]));
      Assert.Equal(1, set.Count);
      Assert.Null(set[0].BeforeFeature);
      Assert.Equal(60, Value(set[0].AfterFeature, "PRESSURE"));
      Assert.Equal(esriGeometryType.esriGeometryPoint, set[0].AfterFeature.Shape.GeometryType);
    }

    [Fact]
    public void GetChangesFromDates_IsEmptyForAClassNotArchiving_AndForNoDates()
    {
      // A class that is not archiving yields no changes and leaves records null.
      Assert.Equal(0, GDBHistoryTransactionHelper.GetChangesFromDates(m_database, "", Class("JTX_LOGGED_TRANSACTIONS"),
                                                                      new List<DateTime> { T1 }, out List<JobSessionRecord> records).Count);
      Assert.Null(records);
      // An empty date list also yields no changes. Records is not checked for this call.
      Assert.Equal(0, GDBHistoryTransactionHelper.GetChangesFromDates(m_database, "", Class("PARCELS"), new List<DateTime>(), out records).Count);
    }
  }
}
