/*
 * Drives HistoryInspectorForm through the example host opened for job 102 by Ui. Each test clicks
 * the map in pixels, selects tree nodes, toggles check boxes or opens the context menu. It then
 * checks the tree, the value grid, the labels, the captions of closed message boxes and the draw
 * calls the display printed, which ui.Drawn returns and clears. The last test edits the sample
 * geodatabase and reloads it in a finally block, so later tests see the original rows.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.JTX.GDBHistoryTransactionTools.Forms;
using Xunit;
using static GDBHistoryTransactionTools.Tests.Ui;

namespace GDBHistoryTransactionTools.Tests
{
  public class HistoryInspectorTests
  {
    // Pixels of the 500 x 500 view over 1000 x 1000 map units: parcels 1, 2 and 3 lie at (200, 200),
    // (500, 200) and (800, 200) in map units; nothing lies at (900, 900).
    private const int Parcel1X = 100, Parcel2X = 250, Parcel3X = 400, ParcelY = 400, NothingX = 450, NothingY = 50;

    /// <summary>
    /// Only the maximum corner is set, so the rectangle starts at the envelope's default minimum.
    /// The XMin of 0 asserted below relies on this.
    /// </summary>
    private static IGeometry Rectangle(double xMax, double yMax)
    {
      var polygon = new PolygonClass();
      polygon.SetRectangle(new EnvelopeClass { XMax = xMax, YMax = yMax });
      return polygon;
    }

    [Fact]
    public void GetChangeArea_BoxesTheEdgeThatMoved_AndNothingForPoints()
    {
      // A 10 x 10 square grown to 10 x 12 differs only along its top edge. Exactly one area is
      // expected: a zero-height box along the old top edge, from (0, 10) to (10, 10).
      var box = (EnvelopeClass)HistoryInspectorForm.GetChangeArea(Rectangle(10, 10), Rectangle(10, 12)).Single();
      Assert.Equal(new[] { 0.0, 10, 10, 10 }, new[] { box.XMin, box.YMin, box.XMax, box.YMax });
      // Points give no change area at all, even when they moved.
      Assert.Empty(HistoryInspectorForm.GetChangeArea(new PointClass { X = 1, Y = 1 }, new PointClass { X = 2, Y = 1 }));
    }

    [Fact]
    public void FeatureHistory_ListsTheChangesUnderAClickInTimeOrder_WithTheirValues()
    {
      using (var ui = new Ui(102))
      {
        // The click lands on parcel 2, at map (500, 200).
        ui.Host.Click(Parcel2X, ParcelY);

        TreeNode layer = ui.Tree.Nodes.Cast<TreeNode>().Single();
        TreeNode feature = layer.Nodes.Cast<TreeNode>().Single();
        Assert.Equal(new[] { "PARCELS", "2" }, new[] { layer.Text, feature.Text });
        // Although the host is for job 102, the history includes job 101's insert. Nodes are
        // ordered by time and labelled "<time> - Job <id>".
        Assert.Equal(new[] { T2 + " - Job 101", T4 + " - Job 102" }, ui.Nodes(feature.Nodes).Select(n => n.Text));
        // The latest change is selected at once. The grid lists only the field that changed,
        // STATUS.
        Assert.Same(feature.Nodes[1], ui.Tree.SelectedNode);
        Assert.Equal(new[] { "STATUS: Planned -> Built" }, ui.Grid());

        ui.Tree.SelectedNode = feature.Nodes[0];
        // For an insert, every field is listed, with "INSERT" in place of a previous value.
        Assert.Equal(new[] { "PARCEL_TYPE: INSERT -> 2", "LANDUSE: INSERT -> Industrial", "STATUS: INSERT -> Planned", "OWNER: INSERT -> City" }, ui.Grid());
        Assert.Equal(new[] { "PARCELS", T2.ToString(), "101", "alice", "Add" },
                     new[] { "lblClassValue", "lblDateValue", "lblJobIDValue", "lblLoggedByValue", "lblTransTypeValue" }.Select(ui.Label));

        // A click on empty map clears the tree. DoEvents lets any queued message box appear before
        // the check that none did.
        ui.Host.Click(NothingX, NothingY);
        Assert.Empty(ui.Tree.Nodes);
        Application.DoEvents();
        Assert.Empty(ui.Boxes);
      }
    }

    [Fact]
    public void Drawing_FollowsTheCheckBoxes_AndAFeatureNodeFlashesItsShape()
    {
      using (var ui = new Ui(102))
      {
        ui.Host.Click(Parcel1X, ParcelY);
        // Parcel 1's before shape (top at 300) is drawn in the lighter colour, then its after
        // shape (top at 350).
        Assert.Equal(new[] { "draw polygon rgb(180,230,250) esriROPCopyPen [100 100 300 300]",
                             "draw polygon rgb(100,180,255) esriROPCopyPen [100 100 300 350]" }, ui.Drawn());

        // The drawing is redone as soon as the box changes, now without the before shape.
        ui.Host.Find<CheckBox>("chkShowBeforeGeometry").Checked = false;
        Assert.Equal(new[] { "draw polygon rgb(100,180,255) esriROPCopyPen [100 100 300 350]" }, ui.Drawn());

        ui.Host.Find<CheckBox>("chkHighlight").Checked = true;
        // Highlighting adds an unfilled polygon over the changed edge, the zero-height box along y
        // 300 that GetChangeArea gives for this pair.
        Assert.Equal(new[] { "draw polygon rgb(100,180,255) esriROPCopyPen [100 100 300 350]",
                             "draw polygon none esriROPCopyPen [100 300 300 300]" }, ui.Drawn());

        ui.Tree.SelectedNode = ui.Tree.Nodes[0].Nodes[0];
        // Selecting the feature node draws its shape twice with a NotXOr pen. The second draw
        // inverts the first, so the shape flashes and the screen returns to how it was.
        Assert.Equal(new[] { "draw polygon default esriROPNotXOrPen [100 100 300 350]",
                             "draw polygon default esriROPNotXOrPen [100 100 300 350]" }, ui.Drawn());

        ui.Tree.SelectedNode = ui.Tree.Nodes[0].Nodes[0].Nodes[0];
        // Output from selecting the change node is discarded, so the last assertion sees only what
        // happens after the window is destroyed.
        ui.Drawn();
        ui.Host.Window.OnDestroy();
        ui.Host.Map.PartialRefresh(ESRI.ArcGIS.Carto.esriViewDrawPhase.esriViewForeground, null, null);
        // After OnDestroy, a foreground refresh draws nothing, so the form no longer draws on the
        // map.
        Assert.Empty(ui.Drawn());
      }
    }

    [Fact]
    public void TransactionHistory_ListsTheChangesOfTheGraphicsUnderAClick()
    {
      using (var ui = new Ui(102))
      {
        // The command adds the job 102 transaction layer. With the second layer choice, the same
        // click as in the feature test lists only job 102's change of parcel 1.
        ui.Host.Command.OnClick();
        ui.Host.Find<ComboBox>("cboLayerSelection").SelectedIndex = 1;
        // The drawing from adding the layer is discarded, so Last below is the click's flash.
        ui.Drawn();
        ui.Host.Click(Parcel1X, ParcelY);

        TreeNode feature = ui.Tree.Nodes.Cast<TreeNode>().Single().Nodes.Cast<TreeNode>().Single();
        Assert.Equal(new[] { "PARCELS", "1" }, new[] { feature.Parent.Text, feature.Text });
        Assert.Equal(new[] { T3 + " - Job 102" }, ui.Nodes(feature.Nodes).Select(n => n.Text));
        Assert.Same(feature.Nodes[0], ui.Tree.SelectedNode);
        Assert.True(ui.Host.Find<Panel>("pnlTransactionInfo").Visible);
        // Only the shape changed, and geometry values are shown as "...".
        Assert.Equal(new[] { "Shape: ... -> ..." }, ui.Grid());
        Assert.Equal("draw polygon default esriROPNotXOrPen [100 100 300 350]", ui.Drawn().Last());

        // A point graphic is kept only inside the search box: hydrant 1 lies at (200, 700), and a
        // click 8 pixels away finds it within the tolerance but on the box's edge.
        ui.Host.Click(Parcel1X, 150);
        // Hydrant 1 sits at pixel (100, 150), so this click is right on it.
        Assert.Equal(new[] { "HYDRANTS", "1", T4 + " - Job 102" }, new[] { ui.Tree.Nodes[0], ui.Tree.Nodes[0].Nodes[0], ui.Tree.SelectedNode }.Select(n => n.Text));
        ui.Host.Click(Parcel1X + 8, 150);
        // Eight pixels away the hydrant is still within the tolerance, but it lies on the search
        // box's edge and is dropped, leaving an empty tree.
        Assert.Empty(ui.Tree.Nodes);
      }
    }

    [Fact]
    public void LoadInspector_ListsTheFeatures_AndExpandingOneListsItsLoggedTransactions()
    {
      using (var ui = new Ui(102))
      {
        // Maps a class name to a row of that class. Parcel 1 is fed straight to the form, without
        // a map click.
        var features = new Hashtable { { "PARCELS", Row("PARCELS", 1) } };
        ((HistoryInspectorForm)ui.Host.Window).LoadInspector(features, 0, ui.Host.Application);

        TreeNode feature = ui.Tree.Nodes[0].Nodes.Cast<TreeNode>().Single();
        Assert.Equal(new[] { "PARCELS", "1" }, new[] { feature.Parent.Text, feature.Text });
        Assert.Same(feature, ui.Tree.SelectedNode);

        // The feature's transactions are listed once it is expanded: both parcel 1 updates, at T1
        // in job 101 and at T3 in job 102.
        feature.Expand();
        Assert.Equal(new[] { T1 + " - Job 101", T3 + " - Job 102" }, ui.Nodes(feature.Nodes).Select(n => n.Text));
      }
    }

    [Fact]
    public void ApplyValues_InAnEditSession_WritesTheBeforeValuesOfAnUpdate_AndRecreatesADeletedFeature()
    {
      // The test changes rows and a table constraint, so the finally block always restores the
      // sample.
      try
      {
        using (var ui = new Ui(102))
        {
          ui.Host.Click(Parcel1X, ParcelY);
          TreeNode update = ui.Tree.Nodes[0].Nodes[0].Nodes[0];
          // Outside an edit session both menu items are disabled. -1 opens the menu without
          // clicking anything.
          Assert.Equal(new[] { false, false }, ui.RightClick(update, -1));

          ui.Host.Editor.StartEditing(ui.Host.Workspace);
          // A value the table refuses leaves the feature as it was, and the next apply still works.
          Execute("ALTER TABLE PARCELS ADD CONSTRAINT STATUS_SET CHECK (STATUS > 1)");
          // Applying the before values would set STATUS to 1, which the new check refuses. The
          // shape staying at 350 shows that no part of the change was written.
          ui.RightClick(update, 0);
          Assert.Equal(350.0, ((EnvelopeClass)((IFeature)Row("PARCELS", 1)).Shape.Envelope).YMax);
          Execute("ALTER TABLE PARCELS DROP CONSTRAINT STATUS_SET");
          // With the constraint gone, the same node applies. Fields 2 and 3 get the before values,
          // and the shape is back at a top of 300.
          Assert.Equal(new[] { true, true }, ui.RightClick(update, 0));
          IFeature parcel = (IFeature)Row("PARCELS", 1);
          Assert.Equal(new object[] { 1, 1 }, new[] { parcel.get_Value(2), parcel.get_Value(3) });
          Assert.Equal(300.0, ((EnvelopeClass)parcel.Shape.Envelope).YMax);

          ui.Host.Command.OnClick();
          ui.Host.Find<ComboBox>("cboLayerSelection").SelectedIndex = 1;
          // Parcel 3 was deleted in job 102. Here only the graphics layer can still find it, since
          // the row no longer exists.
          ui.Host.Click(Parcel3X, ParcelY);
          // For a delete, only the first menu item is enabled. Applying it writes the row again
          // from its before state, including OWNER at field 4.
          Assert.Equal(new[] { true, false }, ui.RightClick(ui.Tree.Nodes[0].Nodes[0].Nodes[0], 0));
          IRow recreated = Row("PARCELS", 3);
          Assert.Equal("Jones", recreated.get_Value(4));
          // One error box comes from the refused apply, and one "Apply Values" box from each
          // successful apply.
          Assert.Equal(new[] { "Error", "Apply Values", "Apply Values" }, ui.Boxes);
        }
      }
      finally
      {
        ReloadSample();
      }
    }
  }
}
