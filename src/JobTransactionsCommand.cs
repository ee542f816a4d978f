/*
 * Gathers the current job's archived edits into one transaction layer on the focus map. It
 * registers itself in the host's command category, and OnCreate must run before OnClick because it
 * stores the application that OnClick depends on. OnClick finds the JTX extension through that
 * application and reads the job's rows from JTX_HISTORY_SESSIONS. It then asks
 * GDBHistoryTransactionHelper for each feature layer's changes at those archive times, passes the
 * combined list to Globals.GenerateTransactionLayer, adds the result to the map and redraws the
 * geography.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.SystemUI;

namespace ESRI.ArcGIS.JTX.GDBHistoryTransactionTools
{
    /// <summary>
    /// Adds the current job's transaction layer to the focus map: the adds, modifies and deletes
    /// that the job's sessions archived in the map's feature layers.
    /// </summary>
    [Guid("6B3E2D1A-5C4F-4E8B-9A7D-2F1C0B3E4D5A")]
    [ClassInterface(ClassInterfaceType.None)]
    public class JobTransactionsCommand : ICommand
    {
        /// <summary>
        /// Null until OnCreate runs; OnClick uses it on its first line, so a click before OnCreate
        /// throws.
        /// </summary>
        private IApplication m_app;

        public string Caption
        {
            get { return Properties.Resources.ShowJobTransactions; }
        }

        public void OnCreate(object hook)
        {
            m_app = (IApplication)hook;
        }

        public void OnClick()
        {
            IJTXExtension jtxExtension = (IJTXExtension)m_app.FindExtensionByName(Properties.Resources.ExtensionName);
            IJTXDatabase db = jtxExtension.Database;
            IJTXJob2 job = (IJTXJob2)jtxExtension.Job;

            // The job's own sessions, keyed by archive time; the rows of other jobs are skipped here.
            Dictionary<DateTime, JobSessionRecord> jobDates = new Dictionary<DateTime, JobSessionRecord>();
            ITable sessionsTable = ((IFeatureWorkspace)db.JTXWorkspace).OpenTable(db.QualifyDatasetName("JTX_HISTORY_SESSIONS"));
            ICursor sessionsCursor = sessionsTable.Search(null, false);
            int archiveTimeField = sessionsCursor.FindField("ARCHIVE_TIME");
            int jobIDField = sessionsCursor.FindField("JOB_ID");
            int loggedByField = sessionsCursor.FindField("LOGGED_BY");
            int dataWSIDField = sessionsCursor.FindField("DATA_WS_ID");
            IRow row;
            while ((row = sessionsCursor.NextRow()) != null)
            {
                if ((int)row.get_Value(jobIDField) != job.ID)
                    continue;
                JobSessionRecord jobRecord = new JobSessionRecord();
                jobRecord.JobID = job.ID;
                jobRecord.ArchiveTime = (DateTime)row.get_Value(archiveTimeField);
                jobRecord.LoggedBy = (string)row.get_Value(loggedByField);
                jobRecord.DatabaseID = (string)row.get_Value(dataWSIDField);
                // The archive time is the key, so two sessions of the job with the same time make
                // Add throw ArgumentException.
                jobDates.Add(jobRecord.ArchiveTime, jobRecord);
            }
            // Frees the geodatabase cursor now instead of at garbage collection; the check skips a
            // managed cursor, on which ReleaseComObject would throw.
            if (Marshal.IsComObject(sessionsCursor))
                Marshal.ReleaseComObject(sessionsCursor);

            IMxDocument mxDoc = (IMxDocument)m_app.Document;
            IMap map = mxDoc.FocusMap;
            List<IJTXChange> changes = new List<IJTXChange>();
            // A null UID asks for layers of every kind, and recursive brings in feature layers
            // that sit inside group layers.
            IEnumLayer enumLayer = map.get_Layers(null, true);
            enumLayer.Reset();
            for (ILayer layer = enumLayer.Next(); layer != null; layer = enumLayer.Next())
            {
                IFeatureLayer featureLayer = layer as IFeatureLayer;
                if (featureLayer == null || featureLayer.FeatureClass == null)
                    continue;

                // Classes that are not archiving give an empty set.
                List<JobSessionRecord> jobRecords;
                // Every layer is queried with the same archive times, and the changes of all
                // layers go into one list in layer order.
                IJTXChangeSet changeSet = GDBHistoryTransactionHelper.GetChangesFromDates(db, job.ActiveDatabase.DatabaseID, featureLayer.FeatureClass,
                                                                                           new List<DateTime>(jobDates.Keys), jobDates, out jobRecords);
                for (int i = 0; i < changeSet.Count; i++)
                    changes.Add(changeSet[i]);
            }

            ILayer transactionLayer = Globals.GenerateTransactionLayer(Properties.Resources.Job + " " + job.ID, changes);
            // With no layer to add, the click ends with the map unchanged and no refresh.
            if (transactionLayer == null)
                return;
            map.AddLayer(transactionLayer);
            // A null envelope redraws the geography phase over the whole view, so the new layer is
            // drawn.
            mxDoc.ActiveView.PartialRefresh(esriViewDrawPhase.esriViewGeography, null, null);
        }

        [ComRegisterFunction]
        [ComVisible(false)]
        static void RegisterFunction(string regKey)
        {
            // Called at COM registration with the class's CLSID key; adding that key to the
            // command category is what makes the host offer the command.
            MxCommands.Register(regKey);
        }

        [ComVisible(false)]
        [ComUnregisterFunction]
        static void UnregisterFunction(string regKey)
        {
            MxCommands.Unregister(regKey);
        }
    }
}
