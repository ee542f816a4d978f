/*
 * Turns the archive table of an archive-enabled object class into a JTX change set of inserts,
 * updates and deletes, and tags each change with the job session whose archive time matches.
 * GetChangesFromDates builds a SQL subquery that selects every object with a version starting or
 * ending at one of the given dates, then hands it to GetChangesFromWhereClause. That method reads
 * the matching archive rows and groups them by object ID and start time. It looks up job sessions
 * in JTX_HISTORY_SESSIONS by those times unless the caller supplies a session map, then walks each
 * object's versions in time order to emit changes. GenerateDate formats date literals for each
 * DBMS.
 */
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.JTX;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.JTX.Utilities;

namespace ESRI.ArcGIS.JTX.GDBHistoryTransactionTools
{
    /// <summary>
    /// Holds only static members, so calls share no state; each call builds its own maps and
    /// cursors.
    /// </summary>
    class GDBHistoryTransactionHelper
    {
        /// <summary>
        /// The workspace must be backed by a database connection; one that doesn't implement
        /// IDatabaseConnectionInfo2 makes the cast throw InvalidCastException.
        /// </summary>
        public static esriConnectionDBMS GetDBType(IWorkspace ws)
        {
            IDatabaseConnectionInfo2 dbInfo = (IDatabaseConnectionInfo2)ws;
            return dbInfo.ConnectionDBMS;
        }

        /// <summary>
        /// One archived version of an object: its archive row and the from and to times of that
        /// version. active is set when to is at or above Globals.ROUGH_NULL_DATE_TIME.
        /// </summary>
        private class FeatureRecord
        {
            public IRow row;

            public Boolean active;

            public DateTime from;

            public DateTime to;
        }

        /// <summary>
        /// Versions of one object, keyed by their start time; a second version with the same start
        /// time makes Dictionary.Add throw.
        /// </summary>
        private class FeatureRecordMap : Dictionary<DateTime, FeatureRecord>
        {
        }

        /// <summary>
        /// All versions read from the archive, grouped by object ID.
        /// </summary>
        private class FeatureRecordsByOID : Dictionary<int, FeatureRecordMap>
        {
        }

        /// <summary>
        /// SQL Server gets a fixed literal; every other DBMS formats Globals.ROUGH_NULL_DATE_TIME
        /// through GenerateDate.
        /// </summary>
        private static string GenerateNullDate(esriConnectionDBMS dbType)
        {
            switch (dbType)
            {
                case esriConnectionDBMS.esriDBMS_SQLServer:
                    return "'9999-12-30'";
                default:
                    return GenerateDate(dbType, Globals.ROUGH_NULL_DATE_TIME);
            }
        }

        /// <summary>
        /// Formats dt with the query date and time formats, then wraps it for the DBMS: Oracle gets
        /// TO_DATE with Constants.OracleDateFormatString, Informix and DB2 a date(...) call, and
        /// SQL Server and PostgreSQL a quoted literal. Any other DBMS gets an empty string.
        /// </summary>
        public static String GenerateDate(esriConnectionDBMS dbType, DateTime dt)
        {
            string qShortDateTime = dt.ToString(Constants.QUERY_SHORT_DATE_FORMAT + " " + Constants.QUERY_SHORT_TIME_FORMAT);

            switch (dbType)
            {
                case esriConnectionDBMS.esriDBMS_Oracle:
                    return "TO_DATE('" + qShortDateTime + "', '" + Constants.OracleDateFormatString + "')";
                case esriConnectionDBMS.esriDBMS_Informix:
                case esriConnectionDBMS.esriDBMS_DB2:
                    return "date('" + qShortDateTime + "')";
                case esriConnectionDBMS.esriDBMS_SQLServer:
                case esriConnectionDBMS.esriDBMS_PostgreSQL:
                    return "'" + qShortDateTime + "'";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Builds a range test that excludes from and includes to, so adjacent ranges (a,b] and
        /// (b,c] never both match b. Example: field F with a and b gives "F &gt; &lt;a&gt; AND F
        /// &lt;= &lt;b&gt;".
        /// </summary>
        private static string GenerateBetweenClause(string field, DateTime from, DateTime to, esriConnectionDBMS dbType)
        {
            string retVal = field;
            retVal += " > ";
            retVal += GenerateDate(dbType, from);
            retVal += " AND ";
            retVal += field;
            retVal += " <= ";
            retVal += GenerateDate(dbType, to);
            return retVal;
        }

        /// <summary>
        /// Builds "field IN (d1,d2,...)" with commas only between items. An empty list yields
        /// "field IN (NULL)", which matches no row in SQL, instead of the invalid "IN ()".
        /// </summary>
        private static string GenerateDateClause(string field, List<DateTime> dates, esriConnectionDBMS dbType)
        {
            string retVal = field;
            retVal += " IN (";
            if (dates.Count == 0)
            {
                retVal += "NULL";
            }
            for (int i = 0; i < dates.Count; i++)
            {
                if (i != 0)
                {
                    retVal += ",";
                }
                retVal += GenerateDate(dbType, dates[i]);
            }
            retVal += ")";
            return retVal;
        }

        /// <summary>
        /// Selects every archive row of any object that has at least one version whose start or end
        /// time is in dates, not only the versions at those dates. This gives
        /// GetChangesFromWhereClause the neighbouring versions it pairs into updates. Example:
        /// OBJECTID with [d] gives "OBJECTID IN (SELECT OBJECTID FROM &lt;archive&gt; WHERE
        /// (&lt;from&gt; IN (d)) OR (&lt;to&gt; IN (d)))".
        /// </summary>
        private static string GenerateChangeWhereClause(String oidField, IArchiveRegistrationInfo regInfo, List<DateTime> dates, esriConnectionDBMS dbType)
        {
            string fromField = regInfo.FromFieldName;
            string toField = regInfo.ToFieldName;
            string retVal = oidField;

            retVal += " IN (SELECT ";
            retVal += oidField;
            retVal += " FROM ";
            retVal += regInfo.ArchiveTableName;
            retVal += " WHERE ";
            retVal += "(";
            retVal += GenerateDateClause(fromField, dates, dbType);
            retVal += ") OR (";
            retVal += GenerateDateClause(toField, dates, dbType);
            retVal += "))";
            return retVal;
        }

        /// <summary>
        /// Reads the archive rows that match whereClause and converts each object's version history
        /// into changes. jobDates maps archive times to session records, and a change is created
        /// only when its time is a key of that map. jobRecords returns the map's values.
        /// </summary>
        public static IJTXChangeSet GetChangesFromWhereClause(IJTXDatabase db, String databaseID, IObjectClass dataset, string whereClause, Dictionary<DateTime, JobSessionRecord> jobDates, out List<JobSessionRecord> jobRecords)
        {
            db.LogMessage(5, 500, "GetChangesFromWhereClause");

            jobRecords = null;
            IArchivableObject archObj = (IArchivableObject)dataset;
            IJTXChangeSet retVal = new JTXChangeSetClass();
            // A dataset that isn't archiving, or one without an archive table, yields an empty
            // change set and null jobRecords.
            if (!archObj.IsArchiving)
            {
                db.LogMessage(5, 500, "GetChangesFromWhereClause: Dataset " + dataset.AliasName + "is not registered for archiving");
                return retVal;
            }
            IArchivableClass archClass = (IArchivableClass)dataset;
            ITable table = archClass.Archive;
            if (table == null)
            {
                db.LogMessage(5, 500, "GetChangesFromWhereClause: Can not get archive table");
                return retVal;
            }
            IArchiveRegistrationInfo regInfo = archClass.ArchiveRegistrationInfo;
            IDataset currentDataset = (IDataset)dataset;
            IWorkspace ws = currentDataset.Workspace;
            esriConnectionDBMS dbType = GetDBType(ws);

            IQueryFilter boundsFilter = new QueryFilterClass();
            boundsFilter.WhereClause = whereClause;

            db.LogMessage(5, 500, "GetChangesFromWhereClause: Querying archive table for records");
            // The cursor is non-recycling (false), so each NextRow returns its own row object. The
            // rows are kept in FeatureRecord and read after the loop, and a recycled row would be
            // overwritten.
            ICursor archiveCursor = table.Search(boundsFilter, false);
            db.LogMessage(5, 500, "GetChangesFromWhereClause: Done executing query");
            FeatureRecordsByOID featureRecords = new FeatureRecordsByOID();

            string fromField = regInfo.FromFieldName;
            string toField = regInfo.ToFieldName;
            string objectClassOIDField = dataset.OIDFieldName;

            // Field indexes are looked up once on the cursor and reused for every row.
            int fromFieldIndex = archiveCursor.FindField(fromField);
            int toFieldIndex = archiveCursor.FindField(toField);
            int oidFieldIndex = archiveCursor.FindField(objectClassOIDField);

            // Every start and end time seen, without repeats, used to find matching sessions.
            // Contains on a List is a linear scan for each row.
            List<DateTime> distinctDates = new List<DateTime>();

            IRow row;
            while ((row = archiveCursor.NextRow()) != null)
            {
                // The casts require non-null dates; a DBNull value throws InvalidCastException.
                DateTime from = (DateTime)row.get_Value(fromFieldIndex);
                DateTime to = (DateTime)row.get_Value(toFieldIndex);
                if (!distinctDates.Contains(from))
                {
                    distinctDates.Add(from);
                }
                if (!distinctDates.Contains(to))
                {
                    distinctDates.Add(to);
                }


                int oid = (int)row.get_Value(oidFieldIndex);
                Boolean isActive = false;
                // A version whose end time reaches the bound is treated as still current.
                if (to >= Globals.ROUGH_NULL_DATE_TIME)
                {
                    isActive = true;
                }

                FeatureRecord rec = new FeatureRecord();
                rec.active = isActive;
                rec.row = row;
                rec.from = from;
                rec.to = to;

                if (!featureRecords.ContainsKey(oid))
                {
                    FeatureRecordMap newRecord = new FeatureRecordMap();
                    featureRecords.Add(oid, newRecord);
                }

                // Two archive rows for one object with the same start time make Add throw
                // ArgumentException.
                featureRecords[oid].Add(from, rec);
            }
            // Releases the COM cursor at once instead of waiting for garbage collection.
            if (Marshal.IsComObject(archiveCursor))
                Marshal.ReleaseComObject(archiveCursor);

            IJTXChangeFactory2 factory = new JTXChangeFactoryClass() as IJTXChangeFactory2;
            IWorkspace sessionsTableWorkspace = db.JTXWorkspace;

            db.LogMessage(5, 500, "GetChangesFromWhereClause: Querying JTX_HISTORY_SESSIONS tables for matching records");
            // Sessions are read from the JTX workspace, which can be a different database from the
            // data, so its own DBMS type formats the dates.
            IQueryDef def = ((IFeatureWorkspace)sessionsTableWorkspace).CreateQueryDef();
            def.Tables = db.QualifyDatasetName("JTX_HISTORY_SESSIONS");

            esriConnectionDBMS sessionsTableDBMSType = GetDBType(sessionsTableWorkspace);
            // Requests only sessions whose ARCHIVE_TIME equals a time seen in the archive rows.
            // With no archive rows the clause becomes ARCHIVE_TIME IN (NULL).
            def.WhereClause = GenerateDateClause("ARCHIVE_TIME", distinctDates, sessionsTableDBMSType);
            def.SubFields = "ARCHIVE_TIME,JTX_HISTORY_SESSIONS.JOB_ID,LOGGED_BY,DATA_WS_ID";
            db.LogMessage(6, 500, "GetChangesFromWhereClause: Where clause = " + def.WhereClause);

            // Session rows are queried and read only when the caller passes no jobDates. A
            // caller-supplied map is used as given.
            if (jobDates == null)
            {
                db.LogMessage(5, 500, "GetChangesFromWhereClause: Building JobSessionRecords");
                ICursor sessionsCursor = def.Evaluate();
                jobDates = new Dictionary<DateTime,JobSessionRecord>();
                int archiveTimeField = sessionsCursor.FindField("ARCHIVE_TIME");
                // The qualified name matches the qualified JOB_ID in SubFields.
                int jobIDField = sessionsCursor.FindField("JTX_HISTORY_SESSIONS.JOB_ID");
                int loggedByField = sessionsCursor.FindField("LOGGED_BY");
                int dataWSIDField = sessionsCursor.FindField("DATA_WS_ID");
                while ((row = sessionsCursor.NextRow()) != null)
                {
                    DateTime archTime = (DateTime)row.get_Value(archiveTimeField);
                    int jobID = (int)row.get_Value(jobIDField);
                    String loggedBy = (string)row.get_Value(loggedByField);
                    String databaseGUID = (string)row.get_Value(dataWSIDField);
                    JobSessionRecord jobRecord = new JobSessionRecord();
                    jobRecord.JobID = jobID;
                    jobRecord.ArchiveTime = archTime;
                    jobRecord.LoggedBy = loggedBy;
                    jobRecord.DatabaseID = databaseGUID;
                    // The map is keyed by time, so two sessions with the same ARCHIVE_TIME make
                    // Add throw.
                    jobDates.Add(archTime, jobRecord);
                }
                if (Marshal.IsComObject(sessionsCursor))
                    Marshal.ReleaseComObject(sessionsCursor);
            }
            db.LogMessage(5, 500, "GetChangesFromWhereClause: Done building JobSessionRecords");

            // Copies the session times into a list for the membership tests below.
            DateTime[] jobDateKeys = new DateTime[jobDates.Keys.Count];
            jobDates.Keys.CopyTo(jobDateKeys, 0);
            List<DateTime> jobDateList = new List<DateTime>(jobDateKeys);
    
            db.LogMessage(5, 500, "GetChangesFromWhereClause: Building Changes");
            foreach (int oid in featureRecords.Keys)
            {
                FeatureRecordMap currentRecord = featureRecords[oid];

                Boolean moreInFuture = false;
                Boolean moreInPast;
                // Start times are sorted so that index i+1 is the next version of the same object.
                DateTime[] dateKeys = new DateTime[currentRecord.Keys.Count];
                currentRecord.Keys.CopyTo(dateKeys, 0);
                SortedList<DateTime, DateTime> sortedDates = new SortedList<DateTime, DateTime>();
                for (int i = 0; i < dateKeys.Length; i++)
                {
                    sortedDates.Add(dateKeys[i], dateKeys[i]);
                }

                for (int i = 0; i < sortedDates.Count; i++)
                {
                    DateTime from = sortedDates.Keys[i];

                    // moreInPast is true for the earliest version and moreInFuture for the latest;
                    // an object with one version has both set.
                    moreInPast = (i == 0);
                    moreInFuture = (i == sortedDates.Count - 1);

                    DateTime to = currentRecord[from].to;

                    if (moreInPast)
                    {
                        // If the earliest version's start time is a session time, it becomes an
                        // insert at that time, with no old row and its own row as the new state.
                        if (jobDateList.Contains(from))
                        {
                            IRow toRow = currentRecord[from].row;

                            int jobID = -1;
                            String jobDatabaseID = "";
                            String loggedBy = "";

                            if (jobDateList.Contains(from))
                            {
                                jobID = jobDates[from].JobID;
                                jobDatabaseID = jobDates[from].DatabaseID;
                                loggedBy = jobDates[from].LoggedBy;
                            }
                            IJTXChange change = factory.CreateFromRows2(db, jobID, jobDatabaseID, currentDataset, objectClassOIDField, jtxTransactionType.jtxInsert, from, null, toRow, loggedBy);

                            retVal.Add(change);
                        }
                    }

                    // The current version's row serves as the old state for a delete or an update.
                    IRow fromRow = currentRecord[from].row;
                    // For the last version, a delete is produced only when its end time is at or
                    // below Globals.ROUGH_NULL_DATE_TIME. Reading the archive marks rows at or
                    // above that bound as active. A row whose end time equals the bound passes
                    // both checks.
                    if (moreInFuture && to <= Globals.ROUGH_NULL_DATE_TIME)
                    {
                        //The date that this version was archived exists in the session table list
                        //So a matching job record exists, so use its session id

                        if (jobDateList.Contains(to))
                        {
                            int jobID = -1;
                            String jobDatabaseID = "";
                            String loggedBy = "";

                            if (jobDates.ContainsKey(to))
                            {
                                jobID = jobDates[to].JobID;
                                jobDatabaseID = jobDates[to].DatabaseID;
                                loggedBy = jobDates[to].LoggedBy;
                            }
                            // The delete is stamped with the version's end time and has no new
                            // row.
                            IJTXChange change = factory.CreateFromRows2(db, jobID, jobDatabaseID, currentDataset, objectClassOIDField, jtxTransactionType.jtxDelete, to, fromRow, null, loggedBy);
                            retVal.Add(change);
                        }
                    }
                    else if (!moreInFuture)
                    {
                        // For a version with a successor, the successor's start time stamps the
                        // update; the current row is the old state and the successor's row the
                        // new. Example: versions starting at t1 and t2 give, at i = 0, an insert
                        // at t1 and an update pair at t2, if both are session times.
                        if (jobDateList.Contains(sortedDates.Keys[i + 1]))
                        {
                            IRow archFromRow = currentRecord[sortedDates.Keys[i + 1]].row;

                            int jobID = -1;
                            String jobDatabaseID = "";
                            String loggedBy = "";

                            if (jobDates.ContainsKey(sortedDates.Keys[i + 1]))
                            {
                                jobID = jobDates[sortedDates.Keys[i + 1]].JobID;
                                jobDatabaseID = jobDates[sortedDates.Keys[i + 1]].DatabaseID;
                                loggedBy = jobDates[sortedDates.Keys[i + 1]].LoggedBy;
                            }
                            // Each update is added as a pair, its update-to change followed by its
                            // update-from counterpart, and the callers read the two together.
                            IJTXChange updatedIn = factory.CreateFromRows2(db, jobID, jobDatabaseID, currentDataset, objectClassOIDField, jtxTransactionType.jtxUpdateTo, sortedDates.Keys[i + 1], fromRow, archFromRow, loggedBy);
                            retVal.Add(updatedIn);
                            IJTXChange updatedOut = factory.CreateFromRows2(db, jobID, jobDatabaseID, currentDataset, objectClassOIDField, jtxTransactionType.jtxUpdateFrom, sortedDates.Keys[i + 1], fromRow, archFromRow, loggedBy);
                            retVal.Add(updatedOut);
                        }
                    }
                }
            }

            // jobDates is set here, either by the caller or by the session query, so jobRecords
            // holds every session record used for matching, including ones that no change refers
            // to.
            if (jobDates != null)
            {
                jobRecords = new List<JobSessionRecord>(jobDates.Values);
            }
            db.LogMessage(5, 500, "~GetChangesFromWhereClause");
            return retVal;
        }

        /// <summary>
        /// Passes no session map, so sessions are read from JTX_HISTORY_SESSIONS.
        /// </summary>
        public static IJTXChangeSet GetChangesFromDates(IJTXDatabase db, String databaseID, IObjectClass dataset, List<DateTime> dates, out List<JobSessionRecord> jobRecords)
        {
            return GetChangesFromDates(db, databaseID, dataset, dates, null, out jobRecords);
        }

        /// <summary>
        /// Builds the object-ID subquery for dates, formatted for the data workspace's DBMS, and
        /// delegates. The same archiving checks run first and return an empty set with null
        /// jobRecords.
        /// </summary>
        public static IJTXChangeSet GetChangesFromDates(IJTXDatabase db, String databaseID, IObjectClass dataset, List<DateTime> dates, Dictionary<DateTime, JobSessionRecord> jobDates, out List<JobSessionRecord> jobRecords)
        {
            jobRecords = null;
            IJTXChangeSet retVal = new JTXChangeSetClass();
            IArchivableObject archObj = (IArchivableObject)dataset;
            if (!archObj.IsArchiving)
            {
                db.LogMessage(5, 500, "GetChangesFromDates: Dataset " + dataset.AliasName + "is not registered for archiving");
                return retVal;
            }
            IArchivableClass archClass = (IArchivableClass)dataset;
            ITable table = archClass.Archive;
            if (table == null)
            {
                db.LogMessage(5, 500, "GetChangesFromDates: Can not get archive table");
                return retVal;
            }
            IArchiveRegistrationInfo regInfo = archClass.ArchiveRegistrationInfo;
            IDataset currentDataset = (IDataset)dataset;
            IWorkspace ws = currentDataset.Workspace;
            esriConnectionDBMS dbType = GetDBType(ws);

            string clause = GenerateChangeWhereClause(dataset.OIDFieldName, regInfo, dates, dbType);
            db.LogMessage(6, 500, "GetChangesFromDates: Where clause = " + clause);

            return GetChangesFromWhereClause(db, databaseID, dataset, clause, jobDates, out jobRecords);
        }
    }

    /// <summary>
    /// One JTX_HISTORY_SESSIONS row: the job ID, LOGGED_BY and DATA_WS_ID logged at ArchiveTime.
    /// </summary>
    public class JobSessionRecord
    {
        public int JobID;
        public DateTime ArchiveTime;
        public String LoggedBy;
        public String DatabaseID;
    }
}
