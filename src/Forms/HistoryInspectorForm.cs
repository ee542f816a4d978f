/*
 * Shows, in a dockable window, the logged edit history of the features or transaction graphics
 * under a clicked map point. OnCreate takes the application, listens for active-view changes, and
 * caches the JTX database and the focus map. PopulateTreeView receives a screen point and fills
 * the tree in one of two ways. In feature mode it queries visible feature layers and their logged
 * changes. In graphics mode it reads change graphics from transaction layers. Selecting a change
 * node fills the grid and loads before/after shapes into m_geomCol and m_drawSymCol, which
 * AfterDraw paints on each foreground refresh. A right-click menu can write a change's before or
 * after values back into the edit workspace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Editor;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.JTX;
using ESRI.ArcGIS.JTX.Utilities;

namespace ESRI.ArcGIS.JTX.GDBHistoryTransactionTools.Forms
{
  /// <summary>
  /// The fixed COM GUID is how the host identifies this window class once it is registered.
  /// ClassInterfaceType.None exposes only the interfaces the class implements.
  /// </summary>
  [System.Runtime.InteropServices.Guid("EA219042-90C5-42d4-A94F-AEDD3A33EF3C")]
  [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
  public class HistoryInspectorForm : UserControl, IDockableWindowDef, IDockableWindowImageDef
  {
    #region Fields

    private IContainer components;
    private ComboBox cboLayerSelection;
    private Label lblLayerSelection;
    private Panel pnlTop;
    private Label label1;
    private CheckBox chkShowAfterGeometry;
    private CheckBox chkShowBeforeGeometry;
    private CheckBox chkHighlight;
    private FlowLayoutPanel flowLayoutPanel1;
    private TreeView treeView1;

    /// <summary>
    /// Symbols that run parallel to m_geomCol: AfterDraw draws geometry i with symbol i, so both
    /// lists must gain entries together and in the same order.
    /// </summary>
    private ArrayList m_drawSymCol;
    /// <summary>
    /// A geometry bag rebuilt on every selection. Null means AfterDraw has nothing to draw;
    /// ClearDrawing sets it that way.
    /// </summary>
    private IGeometryCollection m_geomCol;
    /// <summary>
    /// Elements that AfterDraw draws after the geometries. In this code it is only ever created
    /// empty.
    /// </summary>
    private IElementCollection m_elementCol;
    private long m_sortOrder;
    /// <summary>
    /// The view whose AfterDraw event carries m_afterDraw. OnActiveViewChanged keeps it in step
    /// with the document, and the drawing code refreshes and draws on it.
    /// </summary>
    private IActiveView m_activeView;
    /// <summary>
    /// The focus map's spatial reference, captured in OnCreate. SetCorrectSpatRef projects change
    /// shapes into it; while it is null, shapes are drawn unprojected.
    /// </summary>
    private ISpatialReference m_spatRefMap;
    private IJTXDatabase m_database;
    /// <summary>
    /// Cached by the Database setter together with m_transMan; the BeforeExpand lazy load uses
    /// m_transMan.
    /// </summary>
    private IJTXConfiguration m_configMan;
    private IJTXTransactionManager m_transMan;
    /// <summary>
    /// The inverse of the "show before" checkbox. It is read only when a change has both a before
    /// and an after shape.
    /// </summary>
    private bool m_hideBefore;
    private bool m_hideAfter;
    private IApplication m_app;
    private IMap m_activeMap;
    /// <summary>
    /// The node last right-clicked on a change. ApplyChanges reads its change, so the menu acts on
    /// the right-clicked node, not on the selected one.
    /// </summary>
    private TreeNode m_clickedNode;
    /// <summary>
    /// Graphics mode only. Keys are either a dataset name (the layer node) or a dataset name plus
    /// an upper-case OID (the feature node), so graphics of one feature share one node. It is
    /// cleared on each PopulateClosestGraphics.
    /// </summary>
    private Hashtable m_treeNodes = null;
    /// <summary>
    /// Graphics mode only. Maps each change node to its graphic's geometry, which FeatureSelected
    /// flashes when that node is selected.
    /// </summary>
    private Hashtable m_nodeGeometries = null;
    /// <summary>
    /// The delegate instances are kept in fields so that the same instance can later be removed
    /// with -=; a new delegate would not match the one already subscribed.
    /// </summary>
    private IActiveViewEvents_AfterDrawEventHandler m_afterDraw;
    private IDocumentEvents_ActiveViewChangedEventHandler m_AVCDocument;
    /// <summary>
    /// Field names left out of the change grid. Entries are upper-case because
    /// PopulateGridFromChange compares them against fieldName.ToUpper().
    /// </summary>
    private static string[] fields = new string[] { "GDB_FROM_DATE", "GDB_TO_DATE", "GDB_ARCHIVE_OID", "SHAPE.LEN", "SHAPE.AREA" };
    /// <summary>
    /// Built from fields in OnCreate; it stays null until then.
    /// </summary>
    private ArrayList NON_DISPLAY_FIELDS;
    /// <summary>
    /// Screen coordinates of the last click. A combo change rebuilds the tree for this same point.
    /// </summary>
    private int m_x;
    private int m_y;
    /// <summary>
    /// Feature mode is the default until the combo picks the other one.
    /// </summary>
    private LayerSelection m_layerSelection = LayerSelection.FeatureLayers;
    private enum LayerSelection
    {
      GraphicLayers = 0,
      FeatureLayers = 1
    };

    private Splitter splitter1;
    private ContextMenu contextMenu1;
    private MenuItem mnuItemApplyBeforeVals;
    private MenuItem mnuItemApplyAfterVals;
    private Panel panel2;
    private Label lblTransTypeValue;
    private Label lblDateValue;
    private Label lblLoggedByValue;
    private Label lblJobIDValue;
    private Label lblClassValue;
    private Label lblTransType;
    private Label lblDate;
    private Label lblLoggedBy;
    private Label lblJobID;
    private DataGrid dataGrid1;
    private Label lblClass;
    private Panel pnlTransactionInfo;
    private Button bannerNoLinkProps;

    #endregion
    #region Constructor

    public HistoryInspectorForm()
    {
      // This call is required by the Windows Form Designer.
      InitializeComponent();
    }

    #endregion
    #region Public Properties

    public long SortOrder
    {
      get { return m_sortOrder; }
      set { m_sortOrder = value; }
    }

    public IActiveView ActiveView
    {
      get { return m_activeView; }
    }
    /// <summary>
    /// The value must be non-null, because both managers are read from it at once. OnCreate sets it
    /// from the JTX extension.
    /// </summary>
    public IJTXDatabase Database
    {
      get { return m_database; }
      set
      {
        m_database = value;
        m_configMan = m_database.ConfigurationManager;
        m_transMan = m_database.TransactionManager;
      }
    }

    public IMap Map
    {
      get { return m_activeMap; }
      set { m_activeMap = value; }
    }
    #endregion
    #region Protected/Private Methods


    /// <summary>
    /// Also detaches the AfterDraw handler from the current view. The empty catch absorbs the
    /// NullReferenceException raised when m_activeView was never set.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }

      if (disposing)
      {
        try
        {
          ((IActiveViewEvents_Event)m_activeView).AfterDraw -= m_afterDraw;
        }
        catch
        { }
      }
      base.Dispose(disposing);
    }
    #region Event Handlers

    private void OnActiveViewChanged()
    {
      // The AfterDraw handler moves from the previous view to the new one before m_activeView is
      // updated. Dispose later removes it from m_activeView.
      IMxDocument mxDoc = (IMxDocument)m_app.Document;
      // Null on the first call, which comes from OnCreate, so there is nothing to detach yet.
      if (m_activeView != null)
        ((IActiveViewEvents_Event)m_activeView).AfterDraw -= m_afterDraw;
      ((IActiveViewEvents_Event)mxDoc.ActiveView).AfterDraw += m_afterDraw;
      m_activeView = mxDoc.ActiveView;
    }

    /// <summary>
    /// Redraws the current selection so the new visibility takes effect at once. FeatureSelected
    /// returns early when no node is selected.
    /// </summary>
    private void chkShowBeforeGeometry_CheckedChanged(object sender, EventArgs e)
    {
      m_hideBefore = !chkShowBeforeGeometry.Checked;
      FeatureSelected(treeView1.SelectedNode);
    }

    private void chkShowAfterGeometry_CheckedChanged(object sender, EventArgs e)
    {
      m_hideAfter = !chkShowAfterGeometry.Checked;
      FeatureSelected(treeView1.SelectedNode);
    }

    /// <summary>
    /// Only the repaint is needed here, because FeatureSelected reads chkHighlight.Checked
    /// directly.
    /// </summary>
    private void chkHighlight_CheckedChanged(object sender, EventArgs e)
    {
      FeatureSelected(treeView1.SelectedNode);
    }

    /// <summary>
    /// Both menu items route to ApplyChanges; the flag picks the before (true) or after (false)
    /// values of m_clickedNode's change.
    /// </summary>
    private void mnuItemApplyBeforeVals_Click(object sender, EventArgs e)
    {
      ApplyChanges(true);
    }

    private void mnuItemApplyAfterVals_Click(object sender, EventArgs e)
    {
      ApplyChanges(false);
    }

    private void HistoryInspectorForm_Load(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Every selection change, whether by mouse, keyboard or code, goes through FeatureSelected.
    /// </summary>
    private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
    {
      FeatureSelected(e.Node);
    }

    /// <summary>
    /// The item text is compared with two fixed strings. If neither matches, the mode keeps its
    /// previous value. The tree is then rebuilt for the last clicked point, and any exception
    /// becomes one generic error box.
    /// </summary>
    private void cboLayerSelection_SelectedIndexChanged(object sender, EventArgs e)
    {
      if (cboLayerSelection.SelectedItem.Equals("Feature History"))
        m_layerSelection = LayerSelection.FeatureLayers;
      else if (cboLayerSelection.SelectedItem.Equals("Transaction History"))
        m_layerSelection = LayerSelection.GraphicLayers;

      try
      {
        PopulateTreeView(m_app, m_activeMap, m_x, m_y);
      }
      catch (Exception)
      {
        MessageBox.Show(Properties.Resources.HistInspectorError, Properties.Resources.Error,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    /// <summary>
    /// Lazy load for feature nodes tagged "GFID" by LoadInspector. A node with no children, or
    /// whose first child has empty text (the placeholder), is filled from the transaction manager
    /// on first expansion. Later expansions find real children and skip the query.
    /// </summary>
    private void treeView1_BeforeExpand(object sender, TreeViewCancelEventArgs e)
    {
      if (e.Node.Tag.ToString() == "GFID")
      {
        if (e.Node.Nodes.Count == 0 || e.Node.Nodes[0].Text == "")
        {
          string gfid = e.Node.Text;
          // Quotes in the node text are doubled so that the value stays one SQL string literal;
          // for example O'1 becomes GFID = 'O''1'.
          string whereClause = "GFID = '" + gfid.Replace("'", "''") + "'";
          IQueryFilter qf = new QueryFilterClass();
          qf.WhereClause = whereClause;
          IJTXTransactionSet transactions = m_transMan.GetLoggedTransactions(qf);
          // Clearing drops the empty placeholder before the real transaction nodes are added.
          e.Node.Nodes.Clear();
          for (int i = 0; i < transactions.Count; i++)
          {
            IJTXTransaction transaction = transactions[i];
            string txt = transaction.TransactionDate + " - Job " + transaction.JobID.ToString();
            TreeNode transNode = e.Node.Nodes.Add(txt);
            // The transaction object is kept as the tag, so the node text is only for display.
            transNode.Tag = transaction;
          }
        }
      }
    }

    private void treeView1_Click(object sender, EventArgs e)
    {
    }

    private void treeView1_KeyUp(object sender, KeyEventArgs e)
    {
    }

    #endregion

    /// <param name="pFeatures">A hashtable of features, where the key is the name of the layer and the value is the feature itself.</param>
    /// <param name="closestIndex">The index, in the above hashtable, of the "closest" feature.</param>
    /// <param name="pApp"></param>
    public void LoadInspector(Hashtable pFeatures, int closestIndex, IApplication pApp)
    {
      treeView1.Nodes.Clear();

      // Each feature node holds an empty placeholder, so that expanding it loads the feature's
      // logged transactions (treeView1_BeforeExpand).
      int index = 0;
      foreach (DictionaryEntry entry in pFeatures)
      {
        TreeNode layerNode = treeView1.Nodes.Add(entry.Key.ToString());
        // The layer node's tag is the hashtable key itself.
        layerNode.Tag = entry.Key;
        TreeNode featureNode = layerNode.Nodes.Add(((IFeature)entry.Value).OID.ToString());
        featureNode.Tag = "GFID";
        // An empty child gives the node an expand box; treeView1_BeforeExpand sees it as the
        // placeholder and replaces it.
        featureNode.Nodes.Add("");
        // Setting SelectedNode fires AfterSelect. The feature node's tag is a string, so
        // FeatureSelected neither draws nor fills the grid for it.
        if (index == closestIndex)
          treeView1.SelectedNode = featureNode;
        index++;
      }
    }

    /// <summary>
    /// Returns envelopes around the parts of pGeom1 that pGeom2 does not share. Points intersect in
    /// zero dimensions and polylines in one. Any other type is turned into its ring outlines, so a
    /// polygon compares by boundary. For example, if a square moves right by half its width, the
    /// left edge and the left halves of its top and bottom edges are no longer shared, and each
    /// remaining path gets its own envelope. Parts found only in pGeom2 are not reported.
    /// </summary>
    public static IList<IEnvelope> GetChangeArea(IGeometry pGeom1, IGeometry pGeom2)
    {
      esriGeometryDimension dimension;
      if (pGeom1.GeometryType == esriGeometryType.esriGeometryPoint)
        dimension = esriGeometryDimension.esriGeometry0Dimension;
      else if (pGeom1.GeometryType == esriGeometryType.esriGeometryPolyline)
        dimension = esriGeometryDimension.esriGeometry1Dimension;
      else
      {
        dimension = esriGeometryDimension.esriGeometry1Dimension;
        pGeom1 = PolyToLine(pGeom1);
        pGeom2 = PolyToLine(pGeom2);
      }

      ITopologicalOperator topoOp = (ITopologicalOperator)pGeom1;
      // The dimension must match the inputs: for lines, a one-dimensional intersection keeps the
      // overlapping segments rather than their crossing points.
      IGeometry intersection = topoOp.Intersect(pGeom2, dimension);
      IGeometry difference = topoOp.Difference(intersection);

      IList<IEnvelope> envList = new List<IEnvelope>();
      // Results that are not geometry collections yield an empty list, so the caller draws no
      // highlight rectangles.
      if (difference == null || !(difference is IGeometryCollection))
        return envList;

      IGeometryCollection diffCol = (IGeometryCollection)difference;
      for (int i = 0; i < diffCol.GeometryCount; i++)
      {
        IEnvelope env = diffCol.get_Geometry(i).Envelope;
        // The envelopes carry pGeom1's spatial reference so that FeatureSelected can give the same
        // reference to the rectangles it builds.
        env.SpatialReference = pGeom1.SpatialReference;
        envList.Add(env);
      }
      return envList;
    }

    /// <summary>
    /// Copies each ring's vertices into a new path of a new polyline. The input must be a geometry
    /// collection whose parts are point collections, as a polygon's rings are.
    /// </summary>
    public static IPolyline PolyToLine(IGeometry pPolygon)
    {
      IGeometryCollection rings = (IGeometryCollection)pPolygon;
      IPolyline polyline = new PolylineClass();
      IGeometryCollection paths = (IGeometryCollection)polyline;
      for (int i = 0; i < rings.GeometryCount; i++)
      {
        IPath path = new PathClass();
        IPointCollection pathPoints = (IPointCollection)path;
        pathPoints.AddPointCollection((IPointCollection)rings.get_Geometry(i));
        object missing = System.Type.Missing;
        paths.AddGeometry(path, ref missing, ref missing);
      }
      return polyline;
    }

    /// <summary>
    /// Collects one where clause per feature layer that has features inside the search geometry.
    /// Layers already listed are skipped, because the recursive layer walk can reach the same layer
    /// twice. Layers are also skipped when the data source is broken, there is no OID field, the
    /// layer is hidden, or the spatial reference is named "unknown". The two ref lists grow in
    /// step: layer i pairs with clause i.
    /// </summary>
    private void PopulateFeaturesInLayer(ILayer layer, IGeometry searchGeometry, 
                                                       ref List<IFeatureLayer> layersWithFeatures, ref List<string> whereClauseList)
    {
      if (layer is IFeatureLayer)
      {
        IFeatureLayer featureLayer = (IFeatureLayer)layer;
        if (layersWithFeatures.Contains(featureLayer))
          return;

        IFeatureClass featureClass = featureLayer.FeatureClass;
        if (featureClass == null)
        {
          m_database.LogMessage(4, 1000,
                                "Feature layer " + featureLayer.Name + " has a broken data source.  Ignoring this layer");
          return;
        }
        IDataset dataset = (IDataset)featureClass;
        IGeoDataset geoDataset = dataset as IGeoDataset;

        string oidColumn = GetOIDColumn(featureClass);

        if (!string.IsNullOrEmpty(oidColumn) && featureLayer.Visible && featureClass != null
            && geoDataset.SpatialReference.Name.ToLower() != "unknown")
        {
          ISpatialFilter spFilter = new SpatialFilterClass();
          spFilter.SpatialRel = ESRI.ArcGIS.Geodatabase.esriSpatialRelEnum.esriSpatialRelIntersects;
          spFilter.GeometryField = featureClass.ShapeFieldName;

          // Spatial references are compared by name, case-insensitively. On a mismatch a clone is
          // projected, so the caller's search geometry stays in map coordinates for the next
          // layer.
          if (geoDataset.SpatialReference.Name.ToLower() != searchGeometry.SpatialReference.Name.ToLower())
          {
            IClone pClone = searchGeometry as IClone;
            IGeometry pGeometry = pClone.Clone() as IGeometry;
            pGeometry.Project(geoDataset.SpatialReference);
            spFilter.Geometry = pGeometry;
          }
          else
            spFilter.Geometry = searchGeometry;

          // Get all features in layer that match filter
          IFeatureCursor featCursor = featureClass.Search(spFilter, false);
          IFeature feature = featCursor.NextFeature();
          // A layer node is created only when the cursor yields at least one feature, so empty
          // layers leave no node in the tree.
          TreeNode layerNode = null;
          if (feature != null)
          {
            layerNode = treeView1.Nodes.Add(layer.Name);
            // The tag holds the dataset name; PopulateClosestFeatures matches it, upper-cased,
            // against each change's DatasetName.
            layerNode.Tag = dataset.Name;
          }

          string whereClause = null;
          while (feature != null)
          {
            string fid = feature.OID.ToString().ToUpper();

            if (!string.IsNullOrEmpty(whereClause))
              whereClause += " OR ";
            // Each OID is added as a quoted term joined by OR; for example, OIDs 12 and 40 give
            // OBJECTID = '12' OR OBJECTID = '40' when the OID field is OBJECTID.
            whereClause += oidColumn + " = '" + fid + "'";

            // The node text is the upper-cased OID, which is the text PopulateClosestFeatures
            // matches against a change's GFID.
            TreeNode fidNode = layerNode.Nodes.Add(fid);
            // The shape copy lets FeatureSelected flash the feature when this node is selected.
            fidNode.Tag = feature.ShapeCopy;
            
            feature = featCursor.NextFeature();
          }
          // The cursor is released as soon as the loop ends rather than waiting for garbage
          // collection.
          if (System.Runtime.InteropServices.Marshal.IsComObject(featCursor))
            System.Runtime.InteropServices.Marshal.ReleaseComObject(featCursor);
          
          if (!string.IsNullOrEmpty(whereClause))
          {
            layersWithFeatures.Add(featureLayer);
            whereClauseList.Add(whereClause);
          }
        }
      }
    }

    /// <summary>
    /// Graphics mode: looks at transaction layers only and lists the change graphics near the
    /// click. searchGeometry must be an envelope; PopulateClosestGraphics supplies the buffered
    /// click box. Nodes are shared through m_treeNodes, and change nodes are recorded in
    /// m_nodeGeometries.
    /// </summary>
    private void PopulateGraphicsInLayer(ILayer layer, IGeometry searchGeometry, ref string whereClause)
    {
      if (layer is ITransactionLayer)
      {
        LogDebugMessage("PopulateGraphicsInLayer: Found ITransactionLayer");
        IGraphicsContainer graphicsLayer = ((ITransactionLayer)layer).GraphicsLayer as IGraphicsContainer;
        graphicsLayer.Reset();

        IEnvelope searchEnvelope = (IEnvelope)searchGeometry;
        IClone c1 = (IClone)searchEnvelope.UpperLeft;
        // The upper-left corner is cloned so the center point inherits its spatial reference
        // without moving the envelope's own corner.
        IPoint center = (IPoint)c1.Clone();
        center.X = (searchEnvelope.UpperLeft.X + searchEnvelope.LowerRight.X) / 2.0;
        center.Y = (searchEnvelope.UpperLeft.Y + searchEnvelope.LowerRight.Y) / 2.0;

        // The tolerance is half the box width, so the located area is about the same size as the
        // click box.
        IEnumElement graphics = graphicsLayer.LocateElements(center, searchEnvelope.Width / 2.0);

        if (graphics == null)
          return;

        graphics.Reset();
        IElement graphic = graphics.Next();
        TreeNode layerNode = null;
        TreeNode changeNode = null;

        LogDebugMessage("PopulateGraphicsInLayer: Finding points within search geometry and displaying the info");
        IRelationalOperator relOp = (IRelationalOperator)searchEnvelope;
        while (graphic != null)
        {
          IElementProperties props = (IElementProperties)graphic;
          // Point graphics must also fall inside the box; other geometry types are accepted as
          // located.
          if (graphic.Geometry.GeometryType == esriGeometryType.esriGeometryPoint)
          {
            if (!relOp.Contains(graphic.Geometry))
            {
              graphic = graphics.Next();
              continue;
            }
          }

          // Each transaction graphic carries its IJTXChange in the custom property, and that
          // change supplies the dataset, OID, time and job.
          IJTXChange change = props.CustomProperty as IJTXChange;

          // Add or retrieve a parent node
          if (m_treeNodes.ContainsKey(change.DatasetName))
            layerNode = (TreeNode)m_treeNodes[change.DatasetName];
          else
          {
            layerNode = treeView1.Nodes.Add(change.DatasetName);
            layerNode.Tag = change.DatasetName;
            m_treeNodes.Add(change.DatasetName, layerNode);
          }

          string oid = GetGFIDFromChangeObject(change).ToUpper();
          // The dataset name plus the OID form the key, so the same OID in two datasets gets two
          // separate nodes.
          string nodeKey = change.DatasetName + oid;
          TreeNode oidNode = null;

          // Add or retrieve a child node for this OID
          if (m_treeNodes.ContainsKey(nodeKey))
            oidNode = (TreeNode)m_treeNodes[nodeKey];
          else
          {
            oidNode = layerNode.Nodes.Add(oid);
            // The OID node keeps the first graphic's geometry, which is flashed when that node is
            // selected.
            oidNode.Tag = graphic.Geometry;
            m_treeNodes.Add(nodeKey, oidNode);
          }

          string txt = change.ChangeTime + " - " + Properties.Resources.Job + " " + change.JobID.ToString();

          // A change whose time equals that of a change already listed under this OID node is
          // treated as a duplicate graphic and is not added again.
          bool alreadyExists = false;
          for (int i = 0; i < oidNode.Nodes.Count; i++)
          {
            TreeNode node = oidNode.Nodes[i];
            IJTXChange changeObj = node.Tag as IJTXChange;
            DateTime dt = changeObj.ChangeTime;
            if (changeObj != null && dt == change.ChangeTime)
            {
              alreadyExists = true;
              break;
            }
          }

          if (!alreadyExists)
          {
            TreeNode newNode = oidNode.Nodes.Add(txt);
            newNode.Tag = change;
            // The graphic's geometry is recorded for the change node; FeatureSelected flashes it
            // after drawing the before/after shapes.
            m_nodeGeometries.Add(newNode, graphic.Geometry);
            if (newNode != null)
              changeNode = newNode;
          }

          graphic = graphics.Next();
        }

        LogDebugMessage("PopulateGraphicsInLayer: Done populating tree");
        // The last change node added is selected, which draws its details. The details panel is
        // hidden only when no change node of this click is selected.
        if (changeNode != null)
          treeView1.SelectedNode = changeNode;
        else if (treeView1.SelectedNode == null || !m_nodeGeometries.ContainsKey(treeView1.SelectedNode))
          pnlTransactionInfo.Visible = false;

        LogDebugMessage("~PopulateGraphicsInLayer");
      }
    }

    /// <summary>
    /// Fills the summary labels and a three-column grid (field, previous, new) for one change. The
    /// dataset's table is opened from the change's database when it names one, otherwise from the
    /// active data workspace. If that table has subtypes, the feature's row is read to learn its
    /// subtype code, which lets subtype-level domains be decoded. The grid is bound only when the
    /// table was opened.
    /// </summary>
    private void PopulateGridFromChange(IJTXChange change)
    {
      LogDebugMessage("PopulateGridFromChange");
      string gfid = GetGFIDFromChangeObject(change).ToUpper();

      System.Data.DataTable changeTable = new System.Data.DataTable("Change Info");
      // Clearing first means that an early return leaves an empty grid instead of the previous
      // change's values.
      ClearGrid();

      if (change == null)
        return;

      // enable before/after shape comparisons
      bool bChangedShape = false;
      if (change.BeforeFeature != null && change.AfterFeature != null)
      {
        LogDebugMessage("PopulateGridFromChange: Determining whether geometry changed");
        IRelationalOperator rop = change.BeforeFeature.Shape as IRelationalOperator;
        // A spatial equality test on the two shapes. When they differ, a placeholder "Shape" row
        // is shown, since geometry has no text form here.
        bChangedShape = !rop.Equals(change.AfterFeature.Shape);
      }

      LogDebugMessage("PopulateGridFromChange: Creating columns");
      DataColumn column = new DataColumn();
      column.DataType = System.Type.GetType("System.String");
      column.ColumnName = Properties.Resources.FIELD;
      column.ReadOnly = true;
      column.Unique = false;
      // Add the Column to the DataColumnCollection.
      changeTable.Columns.Add(column);

      // Create second column.
      column = new DataColumn();
      column.DataType = System.Type.GetType("System.String");
      column.ColumnName = Properties.Resources.PREVIOUS;
      column.AutoIncrement = false;
      column.ReadOnly = true;
      column.Unique = false;
      // Add the column to the table.
      changeTable.Columns.Add(column);

      // Create third column.
      column = new DataColumn();
      column.DataType = System.Type.GetType("System.String");
      column.ColumnName = Properties.Resources.NEW;
      column.ReadOnly = true;
      column.Unique = false;
      // Add the column to the table.
      changeTable.Columns.Add(column);

      IFeatureWorkspace db = null;

      string databaseID = change.DatabaseID;
      if (!string.IsNullOrEmpty(databaseID))
        db = (IFeatureWorkspace)((IJTXDatabase2)m_database).GetDataWorkspace(databaseID, "");
      else
      {
        IWorkspace ws = GetActiveDataWorkspace();
        if (ws != null)
          db = ws as IFeatureWorkspace;
      }
      ITable inTable = null;
      ISubtypes subTypes = null;

      // -1 means that no subtype code is known; SetDomainValue then looks only at field-level
      // domains.
      int subtypeCode = -1;
      if (db != null)
      {
        inTable = db.OpenTable(change.DatasetName);
        subTypes = (ISubtypes)inTable;

        if (subTypes.HasSubtype)
        {
          LogDebugMessage("PopulateGridFromChange: Determining subtype");
          IQueryFilter qf = new QueryFilterClass();
          // The OID is used unquoted here, so this query expects a numeric OID.
          qf.WhereClause = inTable.OIDFieldName + " = " + gfid;
          ICursor cursor = inTable.Search(qf, true);
          IRow row = cursor.NextRow();
          if (row != null)
          {
            IRowSubtypes rowSt = (IRowSubtypes)row;
            subtypeCode = rowSt.SubtypeCode;
          }
          if (System.Runtime.InteropServices.Marshal.IsComObject(cursor))
            System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);
        }
      }

      LogDebugMessage("PopulateGridFromChange: Populating values");
      lblClassValue.Text = change.DatasetName;
      if (change.ChangeTime != Globals.ROUGH_NULL_DATE_TIME)
        lblDateValue.Text = change.ChangeTime.ToString();
      else
        lblDateValue.Text = "";
      if (change.JobID != 0)
        lblJobIDValue.Text = change.JobID.ToString();
      else
        lblJobIDValue.Text = "";
      if (lblLoggedBy.Text != "")
        lblLoggedByValue.Text = ((IJTXChange2)change).LoggedBy;
      else
        lblLoggedByValue.Text = "";
      lblTransTypeValue.Text = GetTransactionName(change.ChangeType);

      if (bChangedShape)
      {
        DataRow shapeRow = changeTable.NewRow();
        shapeRow[Properties.Resources.FIELD] = "Shape";
        shapeRow[Properties.Resources.PREVIOUS] = "...";
        shapeRow[Properties.Resources.NEW] = "...";
        changeTable.Rows.Add(shapeRow);
      }

      IJTXFeature beforeFeat = change.BeforeFeature;
      IJTXFeature afterFeat = change.AfterFeature;
      // The field count and field names come from the after feature for adds and updates and from
      // the before feature for deletes, so index i addresses the same field in both calls.
      int cnt = GetFieldCount(change);
      string previous = "";
      string current = "";
      object previousVal = null;
      object currentVal = null;

      if (inTable != null && subTypes != null)
      {
        for (int i = 0; i < cnt; i++)
        {
          bool dontSkip = false;

          string fieldName = GetFieldName(change, i);
          if (fieldName == null)
            return;

          // Archive dates, archive OID and shape length/area are hidden, with case ignored.
          if (!NON_DISPLAY_FIELDS.Contains(fieldName.ToUpper()))
          {
            switch (change.ChangeType)
            {
              case jtxTransactionType.jtxTransactionTypeAdd:
                currentVal = afterFeat.get_Value(i);
                if (currentVal != null)
                  current = currentVal.ToString();
                else
                  current = "";
                SetDomainValue(inTable, subTypes, subtypeCode, fieldName, ref current);
                // An insert has no previous value, so that column shows the INSERT resource text
                // instead.
                previous = Properties.Resources.INSERT;
                dontSkip = true;
                break;
              case jtxTransactionType.jtxTransactionTypeDelete:
                previousVal = beforeFeat.get_Value(i);
                if (previousVal != null)
                  previous = previousVal.ToString();
                else
                  previous = "";
                SetDomainValue(inTable, subTypes, subtypeCode, fieldName, ref previous);
                current = Properties.Resources.DELETE;
                dontSkip = true;
                break;
              case jtxTransactionType.jtxTransactionTypeUpdate:
                previousVal = beforeFeat.get_Value(i);
                if (previousVal != null)
                  previous = previousVal.ToString();
                else
                  previous = "";
                currentVal = afterFeat.get_Value(i);
                if (currentVal != null)
                  current = currentVal.ToString();
                else
                  current = "";
                // Raw values are compared before domain decoding, so only fields whose stored
                // value changed get a row. For example, NAME "Elm" becoming "Oak" gives the row
                // NAME | Elm | Oak, while fields that did not change give no row.
                if (!previous.Equals(current))
                {
                  SetDomainValue(inTable, subTypes, subtypeCode, fieldName, ref previous);
                  SetDomainValue(inTable, subTypes, subtypeCode, fieldName, ref current);
                  dontSkip = true;
                }
                break;
              default:
                // Unknown transaction type.
                break;
            }

            if (dontSkip)
            {
              DataRow nextRow = changeTable.NewRow();
              nextRow[Properties.Resources.FIELD] = fieldName;
              nextRow[Properties.Resources.PREVIOUS] = previous;
              nextRow[Properties.Resources.NEW] = current;
              changeTable.Rows.Add(nextRow);
            }
          }
        }
        pnlTransactionInfo.Visible = true;
        dataGrid1.DataSource = changeTable;
      }
      LogDebugMessage("~PopulateGridFromChange");
    }

    /// <summary>
    /// Replaces a coded value with its domain name. The field's own domain is used first; only when
    /// it has none and a subtype code is known does the subtype's domain apply. Values that do not
    /// convert to Int32, or that have no coded domain, are left unchanged. For example, "2" in a
    /// domain whose code 2 is named "Paved" becomes "Paved".
    /// </summary>
    private void SetDomainValue(ITable table, ISubtypes subTypes, int subTypeCode, string fieldName, ref string value)
    {
      int j = table.Fields.FindField(fieldName);
      if (j != -1)
      {
        IField field = table.Fields.get_Field(j);
        IDomain domain = field.Domain;
        if (domain == null)
        {
          if (subTypeCode >= 0)
            domain = subTypes.get_Domain(subTypeCode, fieldName);
        }

        if (domain != null && domain is ICodedValueDomain)
        {
          ICodedValueDomain coded = (ICodedValueDomain)domain;
          try
          {
            int ivalue = Convert.ToInt32(value);
            value = DomainValue(coded, ivalue);
          }
          catch (Exception)
          { }
        }
      }
    }

    /// <summary>
    /// Returns the after feature's GFID for adds and updates and the before feature's for deletes.
    /// An unknown change type gives null.
    /// </summary>
    private string GetGFIDFromChangeObject(IJTXChange change)
    {
      switch (change.ChangeType)
      {
        case jtxTransactionType.jtxTransactionTypeAdd:
          return change.AfterFeature.GFID;
        case jtxTransactionType.jtxTransactionTypeDelete:
          return change.BeforeFeature.GFID;
        case jtxTransactionType.jtxTransactionTypeUpdate:
          return change.AfterFeature.GFID;
        default:
          return null;
      }
    }

    /// <summary>
    /// -1 for an unknown change type makes callers' field loops run zero times.
    /// </summary>
    private int GetFieldCount(IJTXChange change)
    {
      switch (change.ChangeType)
      {
        case jtxTransactionType.jtxTransactionTypeAdd:
          return change.AfterFeature.FieldCount;
        case jtxTransactionType.jtxTransactionTypeDelete:
          return change.BeforeFeature.FieldCount;
        case jtxTransactionType.jtxTransactionTypeUpdate:
          return change.AfterFeature.FieldCount;
        default:
          return -1;
      }
    }

    private string GetFieldName(IJTXChange change, int index)
    {
      switch (change.ChangeType)
      {
        case jtxTransactionType.jtxTransactionTypeAdd:
          return change.AfterFeature.get_FieldName(index);
        case jtxTransactionType.jtxTransactionTypeDelete:
          return change.BeforeFeature.get_FieldName(index);
        case jtxTransactionType.jtxTransactionTypeUpdate:
          return change.AfterFeature.get_FieldName(index);
        default:
          return null;
      }
    }

    private void ClearGrid()
    {
      LogDebugMessage("Clearing history inspector grid");
      dataGrid1.DataSource = null;
    }

    /// <summary>
    /// Writes the right-clicked change's before (true) or after (false) values onto the matching
    /// row in the editor's workspace, inside one edit operation. The menu enables these items only
    /// while an edit session is active.
    /// </summary>
    private void ApplyChanges(bool before)
    {
      if (m_clickedNode == null)
        return;

      if (!(m_clickedNode.Tag is IJTXChange))
        return;
      

      IJTXChange change = (IJTXChange)m_clickedNode.Tag;

      // first find the layer and then find the proper value
      IEditor editor = (IEditor)m_app.FindExtensionByName("ESRI Object Editor");
      IWorkspace ws = editor.EditWorkspace;
      IEnumDatasetName enumName = ws.get_DatasetNames(esriDatasetType.esriDTAny);
      enumName.Reset();

      bool found = false;
      ITable editTable = null;

      // Searches top-level datasets and one level of subset names, such as feature classes inside
      // a feature dataset, and matches the dataset name case-insensitively.
      IDatasetName name = enumName.Next();
      while (name != null)
      {
        if (name.Name.ToUpper() == change.DatasetName.ToUpper())
        {
          found = true;
          IName iName = (IName)name;
          editTable = (ITable)iName.Open();
          break;
        }

        IEnumDatasetName enumDS = name.SubsetNames;
        if (enumDS != null)
        {
          IDatasetName subName = enumDS.Next();
          while (subName != null)
          {
            if (subName.Name.ToUpper() == change.DatasetName.ToUpper())
            {
              found = true;
              IName iName = (IName)subName;
              editTable = (ITable)iName.Open();
              break;
            }
            subName = enumDS.Next();
          }
        }

        if (found)
          break;

        name = enumName.Next();
      }

      if (found)
      {
        IQueryFilter qf = new QueryFilterClass();
        // The row is found by its OID equal to the change's GFID, used unquoted, so the ID must be
        // numeric.
        qf.WhereClause = GetOIDColumn(editTable) + " = " + GetGFIDFromChangeObject(change);

        IWorkspaceEdit wsEdit = (IWorkspaceEdit)ws;
        wsEdit.StartEditOperation();

        ICursor cursor = null;
        try
        {
          cursor = editTable.Update(qf, false);
          IRow row = cursor.NextRow();

          if (row == null)
          {
            // With no row left (for example, after a delete) only the before values can be
            // restored, so a new row is created for them. Applying after values then does nothing
            // and shows no message.
            if (before)
              row = editTable.CreateRow();
          }
        
          if (row != null)
          {
            // Set the shape
            if (row is IFeature)
            {
              IFeature feat = (IFeature)row;

              IGeometry bShape = null;
              IGeometry aShape = null;

              if (change.BeforeFeature != null)
                bShape = change.BeforeFeature.Shape;

              if (change.AfterFeature != null)
                aShape = change.AfterFeature.Shape;

              bool bOneNull = bShape == null || aShape == null;

              // When only one side has a shape (an add or a delete), that shape is used whichever
              // side was asked for.
              if (bOneNull)
              {
                if (bShape != null)
                  feat.Shape = bShape;
                else
                  feat.Shape = aShape;
              }
              else if (before)
                feat.Shape = change.BeforeFeature.Shape;
              else
                feat.Shape = change.AfterFeature.Shape;
            }
            // The shape is stored first; the attribute loop then stores the same row a second
            // time. Both stores fall within the one edit operation.
            row.Store();

            int cnt = GetFieldCount(change);
            for (int i = 0; i < cnt; i++)
            {
              string fieldName = GetFieldName(change, i);
              if (fieldName == null)
                continue;

              int idx = editTable.FindField(fieldName);

              if (idx != -1)
              {
                IField f = editTable.Fields.get_Field(idx);
                // Only editable, non-geometry fields whose names exist in the edit table are
                // copied. Field index i is read from the change, while idx is the edit table's own
                // position.
                if (f != null && f.Editable && f.Type != esriFieldType.esriFieldTypeGeometry)
                {
                  if (before && change.BeforeFeature != null)
                    row.set_Value(idx, change.BeforeFeature.get_Value(i));
                  else if (!before && change.AfterFeature != null)
                    row.set_Value(idx, change.AfterFeature.get_Value(i));
                }
              }
            }
            row.Store();

            MessageBox.Show(Properties.Resources.ChangesApplied,
                            Properties.Resources.ApplyChanges,
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
          }

          wsEdit.StopEditOperation();
        }
        catch (Exception ex)
        {
          // A store that fails undoes the whole edit operation, so no value is half applied.
          wsEdit.AbortEditOperation();
          MessageBox.Show(this, ex.Message, Properties.Resources.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
          if (cursor != null && System.Runtime.InteropServices.Marshal.IsComObject(cursor))
            System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);
        }
      }
    }

    /// <summary>
    /// Reacts to a tree selection. For a change node it fills the grid and rebuilds the shapes
    /// drawn on the map. For a node tagged with a geometry (a feature or a graphic) it empties the
    /// drawing and flashes that geometry. Any other node, such as a layer node, changes nothing.
    /// Errors are logged and shown to the user.
    /// </summary>
    private void FeatureSelected(TreeNode node)
    {
      try
      {
        LogDebugMessage("FeatureSelected");

        if (node == null)
          return;

        if (node.Tag is IJTXChange)
        {
          LogDebugMessage("FeatureSelected: The selected node contains a change");
          ClearDrawing();

          IJTXChange change = (IJTXChange)node.Tag;

          // The grid is hidden while PopulateGridFromChange rebinds it and is shown again
          // afterwards.
          if (dataGrid1.Visible == true)
            dataGrid1.Visible = false;

          // this method populates the grid based upon the current tree node
          PopulateGridFromChange(change);

          dataGrid1.Visible = true;
          pnlTransactionInfo.Visible = true;

          if (change == null)
            return;

          LogDebugMessage("FeatureSelected: Drawing before and after features");
          // The bag and both lists are replaced, not cleared, so AfterDraw never sees a half-built
          // set from the previous selection.
          m_geomCol = new GeometryBagClass();
          IGeometryBag geomBag = (IGeometryBag)m_geomCol;
          geomBag.SpatialReference = Map.SpatialReference;
          m_drawSymCol = new ArrayList();
          m_elementCol = new ElementCollectionClass();

          IGeometry beforeShape = null;
          IGeometry afterShape = null;

          if (change.BeforeFeature != null)
            beforeShape = change.BeforeFeature.Shape;

          if (change.AfterFeature != null)
            afterShape = change.AfterFeature.Shape;

          bool oneIsNull = (beforeShape == null || afterShape == null);

          IGeometry beforeShapeCopy = null, afterShapeCopy = null;
          // Position 0 inserts at the front of the bag, which is the only slot while the bag is
          // still empty.
          object addPos = 0;
          object addObj = System.Type.Missing;

          // An add or a delete has only one shape. It is drawn unfaded, and the show/hide
          // checkboxes do not apply to it.
          if (oneIsNull)
          {
            if (beforeShape != null)
              beforeShapeCopy = SetCorrectSpatRef(beforeShape, beforeShape.SpatialReference);
            else
              beforeShapeCopy = SetCorrectSpatRef(afterShape, afterShape.SpatialReference);
            m_geomCol.AddGeometry(beforeShapeCopy, ref addPos, ref addObj);
            m_drawSymCol.Add(GetDrawSym(beforeShapeCopy.GeometryType, change.ChangeType, false));
          }
          else
          {
            beforeShapeCopy = SetCorrectSpatRef(beforeShape, beforeShape.SpatialReference);
            if (!m_hideBefore)
            {
              m_geomCol.AddGeometry(beforeShapeCopy, ref addPos, ref addObj);
              // The before shape of an update is drawn in the faded color, so it stays distinct
              // from the after shape.
              m_drawSymCol.Add(GetDrawSym(beforeShapeCopy.GeometryType, change.ChangeType, true));
            }

            afterShapeCopy = SetCorrectSpatRef(afterShape, afterShape.SpatialReference);

            if (!m_hideAfter)
            {
              // The position is the bag's count, so the after shape goes at the end: after the
              // before shape when that is shown, or alone in the empty bag when it is hidden.
              addPos = m_geomCol.GeometryCount;
              m_geomCol.AddGeometry(afterShapeCopy, ref addPos, ref addObj);
              m_drawSymCol.Add(GetDrawSym(afterShapeCopy.GeometryType, change.ChangeType, false));
            }

            if (chkHighlight.Checked)
            {
              LogDebugMessage("FeatureSelected: Drawing difference box");
              IList<IEnvelope> envList = GetChangeArea(beforeShapeCopy, afterShapeCopy);

              foreach (var env in envList)
              {
                IPolygon poly = new PolygonClass();
                ISegmentCollection ps = poly as ISegmentCollection;
                ps.SetRectangle(env);
                poly.SpatialReference = env.SpatialReference;

                // Add the new square
                m_geomCol.AddGeometry(ps as IGeometry, ref addObj, ref addObj);
                m_drawSymCol.Add(GetChangeSym());
              }
            }
          }

          LogDebugMessage("FeatureSelected: Refreshing");
          // The foreground refresh triggers AfterDraw, which paints the geometries collected
          // above.
          m_activeView.PartialRefresh(esriViewDrawPhase.esriViewForeground, null, null);

          // Only change nodes created in graphics mode have an entry here; feature-mode change
          // nodes are drawn but not flashed.
          if (m_nodeGeometries != null && m_nodeGeometries.Contains(node))
          {
            Globals.FlashGeometry(m_activeView.ScreenDisplay, (IGeometry)m_nodeGeometries[node]);
          }
        }
        else if (node.Tag is IGeometry)
        {
          LogDebugMessage("FeatureSelected: Node contains a geometry, so draw and flash the geometry");
          // Every time a graphics node gets clicked, clear the drawing array
          m_geomCol = new GeometryBagClass();
          IGeometryBag geomBag = (IGeometryBag)m_geomCol;
          geomBag.SpatialReference = Map.SpatialReference;
          m_drawSymCol = new ArrayList();
          m_elementCol = new ElementCollectionClass();

          m_activeView.PartialRefresh(esriViewDrawPhase.esriViewForeground, null, null);
          pnlTransactionInfo.Visible = false;

          Globals.FlashGeometry(m_activeView.ScreenDisplay, (IGeometry)node.Tag);
        }
      }
      catch (Exception ex)
      {
        LogDebugMessage("FeatureSelected: An error occured " + ex.Message);
        MessageBox.Show(ex.ToString());
      }
    }

    /// <summary>
    /// A hollow fill (its color is set to null color) with a red, dashed cartographic outline 2
    /// units wide. The template alternates 5 units of dash with 5 units of gap.
    /// </summary>
    private ISymbol GetChangeSym()
    {
      ISimpleFillSymbol simpleFill = new SimpleFillSymbolClass();
      ICartographicLineSymbol cartoLine = new CartographicLineSymbolClass();
      IRgbColor red = new RgbColor();
      ILineProperties lineProps = cartoLine as ILineProperties;
      ITemplate dasharray = new TemplateClass();

      red.Red = 255;
      red.Green = red.Blue = 80;

      cartoLine.Color = red;

      dasharray.AddPatternElement(5.0, 5.0);
      dasharray.Interval = 1;
      lineProps.Offset = 0;
      lineProps.Template = dasharray;

      cartoLine.Width = 2;

      IColor clr = new RgbColor();
      clr.NullColor = true;
      simpleFill.Color = clr;
      simpleFill.Outline = cartoLine;

      return simpleFill as ISymbol;
    }

    /// <summary>
    /// Picks the color by change type: green for add, red for delete, and blue-tinted for update,
    /// lighter when faded for the before shape. An unknown type keeps a new RgbColor's default. The
    /// symbol kind follows the geometry type; types other than point, polyline or polygon give
    /// null.
    /// </summary>
    private ISymbol GetDrawSym(esriGeometryType lGeomType, jtxTransactionType lTransType, bool bFaded)
    {
      IRgbColor rgbCol;
      ISymbol sym = null;

      rgbCol = new RgbColor();

      switch (lTransType)
      {
        case jtxTransactionType.jtxTransactionTypeAdd:
          {
            rgbCol.Green = 255;
            break;
          }
        case jtxTransactionType.jtxTransactionTypeDelete:
          {
            rgbCol.Red = 255;
            break;
          }
        case jtxTransactionType.jtxTransactionTypeUpdate:
          {
            if (bFaded)
            {
              rgbCol.Red = 180;
              rgbCol.Blue = 250;
              rgbCol.Green = 230;
            }
            else
            {
              rgbCol.Blue = 255;
              rgbCol.Red = 100;
              rgbCol.Green = 180;
            }
            break;
          }
      }

      switch (lGeomType)
      {
        case esriGeometryType.esriGeometryPoint:
          {
            sym = GetPointSymbol(rgbCol);
            break;
          }
        case esriGeometryType.esriGeometryPolyline:
          {
            sym = GetLineSymbol(rgbCol);
            break;
          }
        case esriGeometryType.esriGeometryPolygon:
          {
            sym = GetPolySymbol(rgbCol);
            break;
          }
      }

      return sym;
    }

    /// <summary>
    /// A solid fill in the given color with a default simple outline.
    /// </summary>
    private ISymbol GetPolySymbol(IColor pColor)
    {
      ISimpleFillSymbol polySymbol;
      ISimpleLineSymbol outLineSymbol = new SimpleLineSymbolClass();

      polySymbol = new SimpleFillSymbolClass();
      polySymbol.Color = pColor;
      polySymbol.Outline = outLineSymbol;
      return (ISymbol)polySymbol;
    }

    private ISymbol GetPointSymbol(IColor pColor)
    {
      ISimpleMarkerSymbol simpleMarkSym = new SimpleMarkerSymbolClass();

      simpleMarkSym.Color = pColor;
      simpleMarkSym.Size = 5;
      return (ISymbol)simpleMarkSym;
    }

    private ISymbol GetLineSymbol(IColor pColor)
    {
      ISimpleLineSymbol simpleLineSymbol = new SimpleLineSymbolClass();

      simpleLineSymbol.Color = pColor;
      simpleLineSymbol.Width = 2;
      return (ISymbol)simpleLineSymbol;
    }

    /// <summary>
    /// Picks the workspace for reading a change's table. It is the editor's workspace while an edit
    /// session is active; otherwise it is the current JTX job's active data workspace at that job's
    /// version. It returns null when there is no application or extension, or when any step throws.
    /// </summary>
    private IWorkspace GetActiveDataWorkspace()
    {
      try
      {
        IExtension pExtension;
        IEditor pEditor;

        if (this.m_app != null)
        {
          pExtension = m_app.FindExtensionByName("ESRI Object Editor");
          if (pExtension != null)
          {
            pEditor = pExtension as IEditor;
            if (pEditor.EditState != esriEditState.esriStateNotEditing)
            {
              return pEditor.EditWorkspace;
            }
          }
        }
        if (m_app != null)
        {
          IExtension pJTXExtension = m_app.FindExtensionByName(Properties.Resources.ExtensionName);

          if (pJTXExtension != null)
          {
            IJTXExtension jtxExtension = pJTXExtension as IJTXExtension;
            IJTXJob2 job = jtxExtension.Job as IJTXJob2;
            IJTXDatabase2 database2 = m_database as IJTXDatabase2;

            IJTXDataWorkspaceName ws = job.ActiveDatabase;
            return database2.GetDataWorkspace(ws.DatabaseID, ws.Version);
          }
        }

        return null;
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// Scans the codes in order and returns the name of the first one that converts to Int32 and
    /// equals domainValue. Codes that do not convert are skipped. With no match, the number itself
    /// comes back as text; for example, 3 in a domain holding only codes 1 and 2 returns "3".
    /// </summary>
    private string DomainValue(ICodedValueDomain pDomain, long domainValue)
    {
      for (int i = 0; i < pDomain.CodeCount; i++)
      {
        try
        {
          int iValue = Convert.ToInt32(pDomain.get_Value(i));
          if (iValue == domainValue)
            return pDomain.get_Name(i);
        }
        catch (Exception)
        { }
      }

      return domainValue.ToString();
    }

    private static bool IsNumeric(string sString)
    {
      try
      {
        Convert.ToInt32(sString);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// The empty string for a null class makes PopulateFeaturesInLayer skip the layer.
    /// </summary>
    private string GetOIDColumn(IClass objectClass)
    {
      if (objectClass != null)
        return objectClass.OIDFieldName;

      return "";
    }

    private string GetTransactionName(jtxTransactionType transType)
    {
      switch (transType)
      {
        case jtxTransactionType.jtxTransactionTypeAdd:
          {
            return Properties.Resources.TransTypeAdd;
          }
        case jtxTransactionType.jtxTransactionTypeUpdate:
          {
            return Properties.Resources.TransTypeModify;
          }
        case jtxTransactionType.jtxTransactionTypeDelete:
          {
            return Properties.Resources.TransTypeDelete;
          }
        default:
          return "";
      }
    }

    private object ConvertValueToType(IField pField, string sValue)
    {
      if (pField.Type == esriFieldType.esriFieldTypeString || pField.Type == esriFieldType.esriFieldTypeGUID)
        return sValue;

      if (pField.Type == esriFieldType.esriFieldTypeDouble || pField.Type == esriFieldType.esriFieldTypeSingle)
      {
        try
        {
          double dValue = Convert.ToDouble(sValue);
          return dValue;
        }
        catch (Exception)
        { }
      }

      if (pField.Type == esriFieldType.esriFieldTypeSmallInteger || pField.Type == esriFieldType.esriFieldTypeInteger)
      {
        try
        {
          long iValue = Convert.ToInt32(sValue);
          return iValue;
        }
        catch (Exception)
        { }
      }

      if (pField.Type == esriFieldType.esriFieldTypeDate)
        return DateTime.Parse(sValue);

      return null;
    }

    /// <summary>
    /// Divides the visible map width by the device frame's pixel width to get map units per pixel.
    /// For example, a 1000-pixel frame showing 5000 m gives 5 m per pixel, so 16 pixels become 80
    /// m.
    /// </summary>
    private double ConvertPixelsToMapUnits(IActiveView pActiveView, double pixelUnits)
    {
      double realWorldDisplayExtent;
      int pixelExtent = pActiveView.ScreenDisplay.DisplayTransformation.DeviceFrame.right - pActiveView.ScreenDisplay.DisplayTransformation.DeviceFrame.left;
      realWorldDisplayExtent = pActiveView.ScreenDisplay.DisplayTransformation.VisibleBounds.Width;
      double sizeOfOnePixel = realWorldDisplayExtent / pixelExtent;
      return pixelUnits * sizeOfOnePixel;
    }

    /// <summary>
    /// Runs one change query per layer with that layer's where clause and flattens the results, in
    /// layer order, into a single list. layers and whereClauseList must be parallel and of equal
    /// length.
    /// </summary>
    private List<IJTXChange> GetChanges(IJTXDatabase db, List<IFeatureLayer> layers, List<string> whereClauseList)
    {
      List<IJTXChange> changesList = new List<IJTXChange>();
      for (int i = 0; i < layers.Count; i++)
      {
        LogDebugMessage("GetChanges: Layer = " + ((IDataset)layers[i].FeatureClass).Name);
        LogDebugMessage("GetChanges: Where clause = " + whereClauseList[i]);

        List<JobSessionRecord> jobSessionList;
        IJTXChangeSet ipJTXChangeSet = GDBHistoryTransactionHelper.GetChangesFromWhereClause(m_database, "", layers[i].FeatureClass, whereClauseList[i], null, out jobSessionList);

        for (int j = 0; j < ipJTXChangeSet.Count; j++)
        {
          changesList.Add(ipJTXChangeSet[j]);
        }
      }
      return changesList;
    }

    /// <summary>
    /// Does nothing until Database is set, so early calls during setup are safe to make.
    /// </summary>
    private void LogDebugMessage(string msg)
    {
      if (m_database != null)
        m_database.LogMessage(5, 500, msg);
    }

    /// <summary>
    /// Paints the current change's shapes on every foreground redraw of the active view. Geometry i
    /// is drawn with symbol i. Types other than point, polyline or polygon are skipped, and the
    /// elements are drawn after the geometries.
    /// </summary>
    private void AfterDraw(IDisplay pDisplay, esriViewDrawPhase pPhase)
    {
      if (m_geomCol == null)
        return;

      if (m_geomCol.GeometryCount == 0 && m_elementCol.Count == 0)
        return;

      // Drawing with no screen cache puts the shapes directly on the window, on top of what the
      // view has just drawn.
      m_activeView.ScreenDisplay.StartDrawing(0, (short)(esriScreenCache.esriNoScreenCache));

      for (int i = 0; i < m_geomCol.GeometryCount; i++)
      {
        IGeometry geom = m_geomCol.get_Geometry(i);
        m_activeView.ScreenDisplay.SetSymbol((ISymbol)m_drawSymCol[i]);

        switch (geom.GeometryType)
        {
          case esriGeometryType.esriGeometryPoint:
            m_activeView.ScreenDisplay.DrawPoint(geom);
            break;
          case esriGeometryType.esriGeometryPolyline:
            m_activeView.ScreenDisplay.DrawPolyline(geom);
            break;
          case esriGeometryType.esriGeometryPolygon:
            m_activeView.ScreenDisplay.DrawPolygon(geom);
            break;
          default:
            continue;
        }
      }

      for (int i = 0; i < m_elementCol.Count; i++)
      {
        IElement elem;
        int index;
        m_elementCol.QueryItem(i, out elem, out index);
        elem.Draw(pDisplay, null);
      }
      m_activeView.ScreenDisplay.FinishDrawing();
    }

    /// <summary>
    /// Drops the shapes and symbols, then refreshes the foreground so that AfterDraw finds nothing
    /// to paint and the old shapes disappear.
    /// </summary>
    public void ClearDrawing()
    {
      if (m_database != null)
        LogDebugMessage("Clearing history before/after graphics");

      m_geomCol = null;
      m_drawSymCol = null;

      if (m_activeView == null)
        return;

      m_activeView.PartialRefresh(esriViewDrawPhase.esriViewForeground, null, null);
    }

    /// <summary>
    /// Returns pGeom unchanged when either spatial reference is missing or the names match,
    /// ignoring case. Otherwise it projects a clone, first tagged with pSpatRef, into the map's
    /// reference, so the change's own shape is never altered.
    /// </summary>
    private IGeometry SetCorrectSpatRef(IGeometry pGeom, ISpatialReference pSpatRef)
    {
      if (pSpatRef == null)
        return pGeom;

      if (m_spatRefMap == null)
        return pGeom;

      if (pSpatRef.Name.ToLower() != m_spatRefMap.Name.ToLower())
      {
        LogDebugMessage("Spatial References do not match, projecting from " + pSpatRef.Name + " to " + m_spatRefMap.Name);
        IClone pClone = (IClone)pGeom;
        pGeom = (IGeometry)pClone.Clone();
        pGeom.SpatialReference = pSpatRef;
        pGeom.Project(m_spatRefMap);
        LogDebugMessage("Done projecting geometry to correct spatial reference");
      }
      return pGeom;
    }

    /// <summary>
    /// On a right-click over a change node, opens the apply menu. Before values exist for deletes
    /// and updates, and after values for adds and updates, and each item is enabled only during an
    /// edit session. The node is remembered in m_clickedNode for ApplyChanges.
    /// </summary>
    private void treeView1_MouseDown(object sender, MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Right)
      {
        TreeNode node = treeView1.GetNodeAt(e.X, e.Y);
        if (node != null)
        {
          if (node.Tag is IJTXChange)
          {
            IJTXChange change = (IJTXChange)node.Tag;
            bool bHasBeforeValues = (change.ChangeType == jtxTransactionType.jtxTransactionTypeDelete ||
                                     change.ChangeType == jtxTransactionType.jtxTransactionTypeUpdate);
            bool bHasAfterValues = (change.ChangeType == jtxTransactionType.jtxTransactionTypeAdd ||
                                    change.ChangeType == jtxTransactionType.jtxTransactionTypeUpdate);

            IEditor pEditor = (IEditor)m_app.FindExtensionByName("ESRI Object Editor");
            mnuItemApplyBeforeVals.Enabled = pEditor.EditState == esriEditState.esriStateEditing ? bHasBeforeValues : false;
            mnuItemApplyAfterVals.Enabled = pEditor.EditState == esriEditState.esriStateEditing ? bHasAfterValues : false;

            System.Drawing.Point pt = new System.Drawing.Point(e.X, e.Y);
            m_clickedNode = node;
            contextMenu1.Show(sender as Control, pt);
          }
        }
      }
    }

    /// <summary>
    /// The entry point for a click: x and y are screen (device) coordinates. The grid, the drawing
    /// and the details panel are reset, the arguments are stored for later rebuilds from the combo,
    /// and the work passes to the routine for the current mode.
    /// </summary>
    public void PopulateTreeView(IApplication application, IMap map, int x, int y)
    {
      ClearGrid();
      ClearDrawing();

      pnlTransactionInfo.Visible = false;

      m_app = application;
      m_activeMap = map;
      m_x = x;
      m_y = y;

      if (m_layerSelection == LayerSelection.FeatureLayers)
      {
        PopulateClosestFeatures(application, map);
      }
      else if (m_layerSelection == LayerSelection.GraphicLayers)
      {
        PopulateClosestGraphics(application, map);
      }
    }

    /// <summary>
    /// Feature mode. Buffers the click into a 16-pixel square, collects matching features per layer
    /// as OID nodes, fetches their logged changes, and inserts each change under its OID node in
    /// time order. The latest change of the first matched feature is then selected.
    /// </summary>
    public void PopulateClosestFeatures(IApplication application, IMap map)
    {
      if (ActiveView == null)
        return;
      
      LogDebugMessage("PopulateClosestFeatures");

      m_app = application;
      treeView1.Nodes.Clear();

      LogDebugMessage("PopulateClosestFeatures: Building search geometry");
      // ToMapPoint turns the stored device coordinates into a map point; the map's spatial
      // reference is then assigned to it.
      IGeometry layerClickGeom = ActiveView.ScreenDisplay.DisplayTransformation.ToMapPoint(m_x, m_y);
      layerClickGeom.SpatialReference = map.SpatialReference;

      IPoint pt = null;
      double bufferSize16Pix = ConvertPixelsToMapUnits(ActiveView, 16);
      if (layerClickGeom is IPoint)
      {
        LogDebugMessage("PopulateClosestFeatures: Buffering point search geometry");
        pt = (IPoint)layerClickGeom;
        IEnvelope pEnv = pt.Envelope;
        pEnv.Width = bufferSize16Pix;
        pEnv.Height = bufferSize16Pix;
        // Width and height are set first and CenterAt then moves the box, so the click point ends
        // up at the middle of the 16-pixel square.
        pEnv.CenterAt(pt);
        layerClickGeom = pEnv;
      }

      // The recursive enumeration also yields layers inside group layers. Together with the
      // composite branch below, a layer can be visited twice, which is why PopulateFeaturesInLayer
      // checks its list first.
      IEnumLayer enumLayer = map.get_Layers(null, true);
      enumLayer.Reset();

      LogDebugMessage("PopulateClosestFeatures: Building where clause");
      List<string> whereClauseList = new List<string>();
      List<IFeatureLayer> fLayerList = new List<IFeatureLayer>();

      ILayer layer = enumLayer.Next();
      while (layer != null)
      {
        // Annotation layers are checked before the composite test, so they are searched as one
        // layer and not through their sublayers.
        if (layer is IAnnotationLayer)
          PopulateFeaturesInLayer(layer, layerClickGeom, ref fLayerList, ref whereClauseList);
        else if (layer is ICompositeLayer)
        {
          ICompositeLayer compLayer = (ICompositeLayer)layer;
          for (int j = 0; j < compLayer.Count; j++)
          {
            layer = compLayer.get_Layer(j);
            PopulateFeaturesInLayer(layer, layerClickGeom, ref fLayerList, ref whereClauseList);
          }
        }
        else
          PopulateFeaturesInLayer(layer, layerClickGeom, ref fLayerList, ref whereClauseList);

        layer = enumLayer.Next();
      }

      // No layer had features in the box, so there are no changes to fetch and the tree stays as
      // built.
      if (whereClauseList.Count == 0)
      {
        LogDebugMessage("Empty where clause, so nothing to display");
        return;
      }

      List<IJTXChange> changeList = GetChanges(m_database, fLayerList, whereClauseList);

      TreeNode layerNode = null;

      // Caches the message's content so the same message won't be shown multiple times
      List<string> exceptionMessages = new List<string>();
      for (int i = 0; i < changeList.Count; i++)
      {
        try
        {
          IJTXChange change = changeList[i];
          
          if (change.ChangeType == jtxTransactionType.jtxTransactionTypeUpdate)
            i++;
          
          string layerName = change.DatasetName.ToUpper();
          string gfid = GetGFIDFromChangeObject(change).ToUpper();
          if (gfid == null)
            return;

          // Search through all the tree views for the GFID to find matches
          for (int iPar = 0; iPar < treeView1.Nodes.Count; iPar++)
          {
            TreeNode parentNode = treeView1.Nodes[iPar];
            for (int iChild = 0; iChild < parentNode.Nodes.Count; iChild++)
            {
              TreeNode childNode = parentNode.Nodes[iChild];

              // A change belongs under a node whose text equals its upper-cased GFID and whose
              // parent's tag equals its upper-cased dataset name, so equal OIDs in different
              // datasets stay apart.
              if (childNode.Text.ToUpper() == gfid && childNode.Parent.Tag.ToString().ToUpper() == layerName)
              {
                // you need to insert the change node into the tree in sequential order
                int addIndex;
                // Finds the first existing change that is later than this one; for example, with
                // 9:00 and 11:00 already listed, a 10:00 change gets index 1, so children stay in
                // ascending time order.
                for (addIndex = 0; addIndex < childNode.Nodes.Count; addIndex++)
                {
                  IJTXChange childChange = (IJTXChange)childNode.Nodes[addIndex].Tag;
                  if (change.ChangeTime < childChange.ChangeTime)
                    break;
                }
                
                string changeText = change.ChangeTime + " - " + Properties.Resources.Job + " " + change.JobID.ToString();
                TreeNode changeNode = new TreeNode(changeText);
                changeNode.Tag = change;

                // select the first node that we add
                if (layerNode == null)
                  layerNode = childNode;

                childNode.Nodes.Insert(addIndex, changeNode);
              }
            }
          }
        }
        catch (Exception ex)
        {
          // Each distinct error message is shown once, so a fault repeated across many changes
          // does not open many dialogs.
          if (!exceptionMessages.Contains(ex.Message))
          {
            LogDebugMessage("PopulateClosestFeatures: Error adding changes to tree view " + ex.Message);
            exceptionMessages.Add(ex.Message);
            MessageBox.Show(this, ex.Message, Properties.Resources.Error, MessageBoxButtons.OK, MessageBoxIcon.Information);
          }
        }
      }
      if (layerNode != null)
      {
        if (layerNode.Nodes.Count > 0)
        {
          // The last child is the latest change, because of the ordered insert above.
          treeView1.SelectedNode = layerNode.Nodes[layerNode.Nodes.Count - 1];
        }
      }
      else
      {
        pnlTransactionInfo.Visible = false;
      }

      LogDebugMessage("~PopulateClosestFeatures");
    }

    /// <summary>
    /// Graphics mode. Resets the node caches, buffers the click into a 16-pixel square, and passes
    /// the direct children of each composite layer to PopulateGraphicsInLayer. Layers that are not
    /// composite are not searched here.
    /// </summary>
    public void PopulateClosestGraphics(IApplication application, IMap map)
    {
      if (ActiveView == null)
        return;

      LogDebugMessage("PopulateClosestGraphics");

      m_app = application;

      treeView1.Nodes.Clear();
      if (m_treeNodes == null)
        m_treeNodes = new Hashtable();
      else
        m_treeNodes.Clear();

      if (m_nodeGeometries == null)
        m_nodeGeometries = new Hashtable();
      else
        m_nodeGeometries.Clear();

      LogDebugMessage("PopulateClosestGraphics: Building search geometry");
      IGeometry layerClickGeom = ActiveView.ScreenDisplay.DisplayTransformation.ToMapPoint(m_x, m_y);
      layerClickGeom.SpatialReference = map.SpatialReference;

      IPoint pt = null;
      double bufferSize16Pix = ConvertPixelsToMapUnits(ActiveView, 16);
      if (layerClickGeom is IPoint)
      {
        LogDebugMessage("PopulateClosestGraphics: Buffering point search geometry");
        pt = (IPoint)layerClickGeom;
        IEnvelope pEnv = pt.Envelope;
        pEnv.Width = bufferSize16Pix;
        pEnv.Height = bufferSize16Pix;
        pEnv.CenterAt(pt);
        layerClickGeom = pEnv;
      }

      IEnumLayer enumLayer = map.get_Layers(null, true);
      enumLayer.Reset();

      LogDebugMessage("PopulateClosestGraphics: Building where clause");
      string whereClause = "";
      ILayer layer = enumLayer.Next();
      while (layer != null)
      {
        if (layer is ICompositeLayer)
        {
          ICompositeLayer compLayer = (ICompositeLayer)layer;
          for (int j = 0; j < compLayer.Count; j++)
          {
            layer = compLayer.get_Layer(j);
            PopulateGraphicsInLayer(layer, layerClickGeom, ref whereClause);
          }
        }
        layer = enumLayer.Next();
      }
      LogDebugMessage("~PopulateClosestGraphics");
    }

    #endregion

    #region Component Designer generated code

    /// <summary>
    /// Builds the child controls, places them from the resource file, and wires every event handler
    /// used above. The Before and After checkboxes start checked.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HistoryInspectorForm));
      this.treeView1 = new System.Windows.Forms.TreeView();
      this.contextMenu1 = new System.Windows.Forms.ContextMenu();
      this.mnuItemApplyBeforeVals = new System.Windows.Forms.MenuItem();
      this.mnuItemApplyAfterVals = new System.Windows.Forms.MenuItem();
      this.splitter1 = new System.Windows.Forms.Splitter();
      this.pnlTransactionInfo = new System.Windows.Forms.Panel();
      this.dataGrid1 = new System.Windows.Forms.DataGrid();
      this.panel2 = new System.Windows.Forms.Panel();
      this.lblTransTypeValue = new System.Windows.Forms.Label();
      this.lblDateValue = new System.Windows.Forms.Label();
      this.lblLoggedByValue = new System.Windows.Forms.Label();
      this.lblJobIDValue = new System.Windows.Forms.Label();
      this.lblClassValue = new System.Windows.Forms.Label();
      this.lblTransType = new System.Windows.Forms.Label();
      this.lblDate = new System.Windows.Forms.Label();
      this.lblLoggedBy = new System.Windows.Forms.Label();
      this.lblJobID = new System.Windows.Forms.Label();
      this.lblClass = new System.Windows.Forms.Label();
      this.lblLayerSelection = new System.Windows.Forms.Label();
      this.cboLayerSelection = new System.Windows.Forms.ComboBox();
      this.bannerNoLinkProps = new System.Windows.Forms.Button();
      this.pnlTop = new System.Windows.Forms.Panel();
      this.chkHighlight = new System.Windows.Forms.CheckBox();
      this.label1 = new System.Windows.Forms.Label();
      this.chkShowAfterGeometry = new System.Windows.Forms.CheckBox();
      this.chkShowBeforeGeometry = new System.Windows.Forms.CheckBox();
      this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
      this.pnlTransactionInfo.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.dataGrid1)).BeginInit();
      this.panel2.SuspendLayout();
      this.pnlTop.SuspendLayout();
      this.flowLayoutPanel1.SuspendLayout();
      this.SuspendLayout();
      // 
      // treeView1
      // 
      resources.ApplyResources(this.treeView1, "treeView1");
      this.treeView1.HideSelection = false;
      this.treeView1.ItemHeight = 16;
      this.treeView1.Name = "treeView1";
      this.treeView1.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeView1_BeforeExpand);
      this.treeView1.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterSelect);
      this.treeView1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.treeView1_MouseDown);
      this.treeView1.KeyUp += new System.Windows.Forms.KeyEventHandler(this.treeView1_KeyUp);
      this.treeView1.Click += new System.EventHandler(this.treeView1_Click);
      // 
      // contextMenu1
      // 
      this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mnuItemApplyBeforeVals,
            this.mnuItemApplyAfterVals});
      // 
      // mnuItemApplyBeforeVals
      // 
      this.mnuItemApplyBeforeVals.Index = 0;
      resources.ApplyResources(this.mnuItemApplyBeforeVals, "mnuItemApplyBeforeVals");
      this.mnuItemApplyBeforeVals.Click += new System.EventHandler(this.mnuItemApplyBeforeVals_Click);
      // 
      // mnuItemApplyAfterVals
      // 
      this.mnuItemApplyAfterVals.Index = 1;
      resources.ApplyResources(this.mnuItemApplyAfterVals, "mnuItemApplyAfterVals");
      this.mnuItemApplyAfterVals.Click += new System.EventHandler(this.mnuItemApplyAfterVals_Click);
      // 
      // splitter1
      // 
      this.splitter1.BackColor = System.Drawing.SystemColors.ActiveBorder;
      this.splitter1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      resources.ApplyResources(this.splitter1, "splitter1");
      this.splitter1.Name = "splitter1";
      this.splitter1.TabStop = false;
      // 
      // pnlTransactionInfo
      // 
      this.pnlTransactionInfo.Controls.Add(this.dataGrid1);
      this.pnlTransactionInfo.Controls.Add(this.panel2);
      resources.ApplyResources(this.pnlTransactionInfo, "pnlTransactionInfo");
      this.pnlTransactionInfo.Name = "pnlTransactionInfo";
      // 
      // dataGrid1
      // 
      this.dataGrid1.AllowNavigation = false;
      this.dataGrid1.AllowSorting = false;
      resources.ApplyResources(this.dataGrid1, "dataGrid1");
      this.dataGrid1.BackgroundColor = System.Drawing.SystemColors.Window;
      this.dataGrid1.CaptionBackColor = System.Drawing.SystemColors.Window;
      this.dataGrid1.CaptionForeColor = System.Drawing.SystemColors.ControlText;
      this.dataGrid1.CaptionVisible = false;
      this.dataGrid1.DataMember = "";
      this.dataGrid1.GridLineColor = System.Drawing.SystemColors.ControlText;
      this.dataGrid1.HeaderForeColor = System.Drawing.SystemColors.ControlText;
      this.dataGrid1.Name = "dataGrid1";
      this.dataGrid1.ParentRowsVisible = false;
      this.dataGrid1.ReadOnly = true;
      this.dataGrid1.RowHeadersVisible = false;
      // 
      // panel2
      // 
      this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.panel2.Controls.Add(this.lblTransTypeValue);
      this.panel2.Controls.Add(this.lblDateValue);
      this.panel2.Controls.Add(this.lblLoggedByValue);
      this.panel2.Controls.Add(this.lblJobIDValue);
      this.panel2.Controls.Add(this.lblClassValue);
      this.panel2.Controls.Add(this.lblTransType);
      this.panel2.Controls.Add(this.lblDate);
      this.panel2.Controls.Add(this.lblLoggedBy);
      this.panel2.Controls.Add(this.lblJobID);
      this.panel2.Controls.Add(this.lblClass);
      resources.ApplyResources(this.panel2, "panel2");
      this.panel2.Name = "panel2";
      // 
      // lblTransTypeValue
      // 
      resources.ApplyResources(this.lblTransTypeValue, "lblTransTypeValue");
      this.lblTransTypeValue.Name = "lblTransTypeValue";
      // 
      // lblDateValue
      // 
      resources.ApplyResources(this.lblDateValue, "lblDateValue");
      this.lblDateValue.Name = "lblDateValue";
      // 
      // lblLoggedByValue
      // 
      resources.ApplyResources(this.lblLoggedByValue, "lblLoggedByValue");
      this.lblLoggedByValue.Name = "lblLoggedByValue";
      // 
      // lblJobIDValue
      // 
      resources.ApplyResources(this.lblJobIDValue, "lblJobIDValue");
      this.lblJobIDValue.Name = "lblJobIDValue";
      // 
      // lblClassValue
      // 
      resources.ApplyResources(this.lblClassValue, "lblClassValue");
      this.lblClassValue.Name = "lblClassValue";
      // 
      // lblTransType
      // 
      resources.ApplyResources(this.lblTransType, "lblTransType");
      this.lblTransType.Name = "lblTransType";
      // 
      // lblDate
      // 
      resources.ApplyResources(this.lblDate, "lblDate");
      this.lblDate.Name = "lblDate";
      // 
      // lblLoggedBy
      // 
      resources.ApplyResources(this.lblLoggedBy, "lblLoggedBy");
      this.lblLoggedBy.Name = "lblLoggedBy";
      // 
      // lblJobID
      // 
      resources.ApplyResources(this.lblJobID, "lblJobID");
      this.lblJobID.Name = "lblJobID";
      // 
      // lblClass
      // 
      resources.ApplyResources(this.lblClass, "lblClass");
      this.lblClass.Name = "lblClass";
      // 
      // lblLayerSelection
      // 
      resources.ApplyResources(this.lblLayerSelection, "lblLayerSelection");
      this.lblLayerSelection.Name = "lblLayerSelection";
      // 
      // cboLayerSelection
      // 
      this.cboLayerSelection.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cboLayerSelection.FormattingEnabled = true;
      this.cboLayerSelection.Items.AddRange(new object[] {
            resources.GetString("cboLayerSelection.Items"),
            resources.GetString("cboLayerSelection.Items1")});
      resources.ApplyResources(this.cboLayerSelection, "cboLayerSelection");
      this.cboLayerSelection.Name = "cboLayerSelection";
      this.cboLayerSelection.SelectedIndexChanged += new System.EventHandler(this.cboLayerSelection_SelectedIndexChanged);
      // 
      // bannerNoLinkProps
      // 
      this.bannerNoLinkProps.BackColor = System.Drawing.Color.Beige;
      resources.ApplyResources(this.bannerNoLinkProps, "bannerNoLinkProps");
      this.bannerNoLinkProps.Name = "bannerNoLinkProps";
      this.bannerNoLinkProps.UseVisualStyleBackColor = false;
      // 
      // pnlTop
      // 
      this.pnlTop.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.pnlTop.Controls.Add(this.flowLayoutPanel1);
      this.pnlTop.Controls.Add(this.lblLayerSelection);
      this.pnlTop.Controls.Add(this.cboLayerSelection);
      resources.ApplyResources(this.pnlTop, "pnlTop");
      this.pnlTop.Name = "pnlTop";
      // 
      // chkHighlight
      // 
      resources.ApplyResources(this.chkHighlight, "chkHighlight");
      this.chkHighlight.Name = "chkHighlight";
      this.chkHighlight.UseVisualStyleBackColor = true;
      this.chkHighlight.CheckedChanged += new System.EventHandler(this.chkHighlight_CheckedChanged);
      // 
      // label1
      // 
      resources.ApplyResources(this.label1, "label1");
      this.label1.Name = "label1";
      // 
      // chkShowAfterGeometry
      // 
      resources.ApplyResources(this.chkShowAfterGeometry, "chkShowAfterGeometry");
      this.chkShowAfterGeometry.Checked = true;
      this.chkShowAfterGeometry.CheckState = System.Windows.Forms.CheckState.Checked;
      this.chkShowAfterGeometry.Name = "chkShowAfterGeometry";
      this.chkShowAfterGeometry.UseVisualStyleBackColor = true;
      this.chkShowAfterGeometry.CheckedChanged += new System.EventHandler(this.chkShowAfterGeometry_CheckedChanged);
      // 
      // chkShowBeforeGeometry
      // 
      resources.ApplyResources(this.chkShowBeforeGeometry, "chkShowBeforeGeometry");
      this.chkShowBeforeGeometry.Checked = true;
      this.chkShowBeforeGeometry.CheckState = System.Windows.Forms.CheckState.Checked;
      this.chkShowBeforeGeometry.Name = "chkShowBeforeGeometry";
      this.chkShowBeforeGeometry.UseVisualStyleBackColor = true;
      this.chkShowBeforeGeometry.CheckedChanged += new System.EventHandler(this.chkShowBeforeGeometry_CheckedChanged);
      // 
      // flowLayoutPanel1
      // 
      this.flowLayoutPanel1.Controls.Add(this.label1);
      this.flowLayoutPanel1.Controls.Add(this.chkShowBeforeGeometry);
      this.flowLayoutPanel1.Controls.Add(this.chkShowAfterGeometry);
      this.flowLayoutPanel1.Controls.Add(this.chkHighlight);
      resources.ApplyResources(this.flowLayoutPanel1, "flowLayoutPanel1");
      this.flowLayoutPanel1.Name = "flowLayoutPanel1";
      // 
      // HistoryInspectorForm
      // 
      this.Controls.Add(this.pnlTransactionInfo);
      this.Controls.Add(this.splitter1);
      this.Controls.Add(this.treeView1);
      this.Controls.Add(this.pnlTop);
      this.Controls.Add(this.bannerNoLinkProps);
      this.MinimumSize = new System.Drawing.Size(350, 100);
      this.Name = "HistoryInspectorForm";
      resources.ApplyResources(this, "$this");
      this.Load += new System.EventHandler(this.HistoryInspectorForm_Load);
      this.pnlTransactionInfo.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.dataGrid1)).EndInit();
      this.panel2.ResumeLayout(false);
      this.pnlTop.ResumeLayout(false);
      this.pnlTop.PerformLayout();
      this.flowLayoutPanel1.ResumeLayout(false);
      this.flowLayoutPanel1.PerformLayout();
      this.ResumeLayout(false);
    }

    /// <summary>
    /// Adds the class to the dockable-window component category at COM registration, which is how
    /// the host finds the window.
    /// </summary>
    [global::System.Runtime.InteropServices.ComRegisterFunctionAttribute]
    [global::System.Runtime.InteropServices.ComVisibleAttribute(false)]
    static void RegisterFunction(string regKey)
    {
      MxDockableWindows.Register(regKey);
    }

    [global::System.Runtime.InteropServices.ComVisibleAttribute(false)]
    [global::System.Runtime.InteropServices.ComUnregisterFunctionAttribute]
    static void UnregisterFunction(string regKey)
    {
      MxDockableWindows.Unregister(regKey);
    }

    /// <summary>
    /// The window title, read from the resource strings.
    /// </summary>
    public string Caption
    {
      get { return Properties.Resources.HistoryInspector; }
    }

    /// <summary>
    /// The host embeds this control through its window handle.
    /// </summary>
    public int ChildHWND
    {
      get { return Handle.ToInt32(); }
    }
    #region IDockableWindowDef Members

    /// <summary>
    /// The host calls this with the application when it creates the window. The window follows
    /// the document's active view, and takes its database and map from the JTX extension and the
    /// focus map.
    /// </summary>
    public void OnCreate(object hook)
    {
      m_app = (IApplication)hook;
      // The hidden-field list is built here, before any change can be shown.
      NON_DISPLAY_FIELDS = new ArrayList(fields);
      m_afterDraw = new IActiveViewEvents_AfterDrawEventHandler(AfterDraw);
      m_AVCDocument = new IDocumentEvents_ActiveViewChangedEventHandler(OnActiveViewChanged);
      ((IDocumentEvents_Event)m_app.Document).ActiveViewChanged += m_AVCDocument;
      // Attaches the AfterDraw handler to the view that is active now; later changes arrive
      // through the ActiveViewChanged event.
      OnActiveViewChanged();

      IJTXExtension jtxExtension = (IJTXExtension)m_app.FindExtensionByName(Properties.Resources.ExtensionName);
      // The Database setter also caches the configuration and transaction managers, so the JTX
      // extension must be loaded at this point.
      Database = jtxExtension.Database;
      Map = ((IMxDocument)m_app.Document).FocusMap;
      // Captured once, at creation; SetCorrectSpatRef projects into this reference.
      m_spatRefMap = Map.SpatialReference;
    }

    /// <summary>
    /// Clears the drawing on the map and drops the cached geometries, symbols and node maps.
    /// </summary>
    public void OnDestroy()
    {
      ClearDrawing();
      m_AVCDocument = null;
      m_geomCol = null;
      m_elementCol = null;
      m_drawSymCol = null;

      m_treeNodes = null;
      m_nodeGeometries = null;
    }
    /// <summary>
    /// Returns the control itself, so callers holding the dockable window can reach
    /// PopulateTreeView and the other public members.
    /// </summary>
    public object UserData
    {
      get { return this; }
    }
    /// <summary>
    /// Converts the 16-pixel icon resource to a GDI bitmap handle for the host, after making its
    /// default transparent color clear.
    /// </summary>
    public int Bitmap
    {
      get
      {
        System.Drawing.Bitmap bmp = Properties.Resources.IdentifyHistoryTrans16;
        bmp.MakeTransparent();
        return bmp.GetHbitmap().ToInt32();
      }
    }

    /// <summary>
    /// The host's window name is the control's Name, which InitializeComponent sets.
    /// </summary>
    string IDockableWindowDef.Name
    {
      get { return Name; }
    }

    #endregion
    #endregion
  }
}
