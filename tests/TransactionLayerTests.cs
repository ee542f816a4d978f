/*
 * Checks the layer Globals.GenerateTransactionLayer builds from a job's changes, both through the
 * host command and directly. The layer is a group named after the job, with Adds, Modifies and
 * Deletes sublayers; Modifies holds an after and a before sublayer. Each graphic keeps its
 * IJTXChange as a custom property. Elements reads the graphics back, describes each with
 * HistoryHelperTests.Describe and sorts them so the checks do not depend on drawing order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.JTX;
using ESRI.ArcGIS.JTX.GDBHistoryTransactionTools;
using ESRI.ArcGIS.Geodatabase;
using Xunit;

namespace GDBHistoryTransactionTools.Tests
{
  public class TransactionLayerTests
  {
    /// <summary>Each element of the sublayer as "its Type: its change".</summary>
    private static string[] Elements(ILayer layer)
    {
      var graphics = (IGraphicsContainer)((ITransactionLayer)layer).GraphicsLayer;
      // A tolerance of 10000 around the map centre covers the whole 1000 x 1000 sample extent, so
      // every element is found. LocateElements may return null, which the loop below treats as no
      // elements.
      IEnumElement found = graphics.LocateElements(new PointClass { X = 500, Y = 500 }, 10000);
      var elements = new List<string>();
      for (IElement e = found?.Next(); e != null; e = found.Next())
        elements.Add(((IElementProperties)e).Type + ": " + HistoryHelperTests.Describe((IJTXChange)((IElementProperties)e).CustomProperty));
      return elements.OrderBy(s => s).ToArray();
    }

    [Fact]
    public void Command_AddsTheCurrentJobsLayerWithAGraphicPerChange()
    {
      using (var ui = new Ui(102))
      {
        // Clicking the command adds the layer for the host's job, 102.
        ui.Host.Command.OnClick();

        IEnumLayer layers = ui.Host.Map.get_Layers(null, false);
        var all = new List<ILayer>();
        for (ILayer l = layers.Next(); l != null; l = layers.Next())
          all.Add(l);
        var group = (ICompositeLayer)all.Single(l => l.Name == "Job 102");
        // The second sublayer, Modifies, is itself a group, with the after graphics first and the
        // before graphics second.
        var modifies = (ICompositeLayer)group.get_Layer(1);
        Assert.Equal(new[] { "Adds", "Modifies", "Deletes" }, Enumerable.Range(0, group.Count).Select(i => group.get_Layer(i).Name));
        Assert.Equal(new[] { "Modifies (after)", "Modifies (before)" }, new[] { modifies.get_Layer(0).Name, modifies.get_Layer(1).Name });

        Assert.Equal(new[] { "INSERT: ROADS 2 insert 2024-03-05 09:30 job 102 bob GDBHISTORY" }, Elements(group.get_Layer(0)));
        // Each update of job 102 gives one "After" graphic here and a matching "Before" graphic in
        // the other sublayer.
        Assert.Equal(new[] { "After: HYDRANTS 1 update 2024-03-06 14:15 job 102 bob GDBHISTORY",
                             "After: PARCELS 1 update 2024-03-05 09:30 job 102 bob GDBHISTORY",
                             "After: PARCELS 2 update 2024-03-06 14:15 job 102 bob GDBHISTORY" }, Elements(modifies.get_Layer(0)));
        Assert.Equal(new[] { "Before: HYDRANTS 1 update 2024-03-06 14:15 job 102 bob GDBHISTORY",
                             "Before: PARCELS 1 update 2024-03-05 09:30 job 102 bob GDBHISTORY",
                             "Before: PARCELS 2 update 2024-03-06 14:15 job 102 bob GDBHISTORY" }, Elements(modifies.get_Layer(1)));
        Assert.Equal(new[] { "DELETE: PARCELS 3 delete 2024-03-06 14:15 job 102 bob GDBHISTORY" }, Elements(group.get_Layer(2)));
      }
    }

    [Fact]
    public void GenerateTransactionLayer_GivesNoLayerForNoChanges_AndSkipsAnEmptyShapeOrAMultipointWithItsMessage()
    {
      using (var ui = new Ui(102))
      {
        // An empty change list yields no layer at all, rather than an empty group.
        Assert.Null(Globals.GenerateTransactionLayer("none", new List<IJTXChange>()));

        var parcels = new WorkspaceClass().OpenTable("PARCELS");
        var row = (IFeature)parcels.CreateRow();
        // An empty polygon gives an insert change whose after shape has no geometry to draw.
        row.Shape = new PolygonClass();
        IJTXChange change = new JTXChangeFactoryClass().CreateFromRows2(null, 7, "", (IDataset)parcels, "OBJECTID",
                                                                        jtxTransactionType.jtxInsert, Ui.T1, null, row, "carol");
        // A geometry bag holding a single point is the shape of the second insert.
        var multipoint = new GeometryBagClass();
        object end = Type.Missing;
        multipoint.AddGeometry(new PointClass { X = 1, Y = 1 }, ref end, ref end);
        var multipointRow = (IFeature)parcels.CreateRow();
        multipointRow.Shape = multipoint;
        IJTXChange multipointChange = new JTXChangeFactoryClass().CreateFromRows2(null, 7, "", (IDataset)parcels, "OBJECTID",
                                                                                  jtxTransactionType.jtxInsert, Ui.T1, null, multipointRow, "carol");
        // Error output goes to a StringWriter so the skip message can be checked. The original
        // writer is restored in finally even when the assertion fails.
        TextWriter error = Console.Error;
        var log = new StringWriter();
        Console.SetError(log);
        try
        {
          var layer = (ICompositeLayer)Globals.GenerateTransactionLayer("empty", new List<IJTXChange> { change, multipointChange });
          // Neither change gets a graphic in the Adds sublayer.
          Assert.Empty(Elements(layer.get_Layer(0)));
        }
        finally
        {
          Console.SetError(error);
        }
        // The empty shape is reported with its change type. The message for the multipoint change
        // is not checked.
        Assert.Contains("ChangeType: ADD\nERROR: Empty geometry found.", log.ToString());
      }
    }
  }
}
