// The host's part, and no more: a stand-in for the GIS application that loads the plug-in.
// It builds the application over the sample geodatabase, registers the plug-in's classes as the
// registration tool would, creates the window and the command from what was registered, calls
// their OnCreate and docks the window in a form.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Editor;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.JTX;
using ESRI.ArcGIS.SystemUI;

namespace HistoryInspectorHost
{
  public class Host
  {
    public const string DatabaseID = "GDBHISTORY";
    public WorkspaceClass Workspace;
    public MapClass Map;
    public ApplicationClass Application;
    public EditorClass Editor = new EditorClass();
    public IDockableWindowDef Window;
    public ICommand Command;
    public Form Frame;
    public int Bitmap;

    /// <summary>Starts the host with the given job as the JTX extension's current job; the map
    /// view is 500 x 500 pixels over the sample's 1000 x 1000 units.</summary>
    public Host(int jobID)
    {
      Workspace = new WorkspaceClass();
      ISpatialReference spatialReference = ((IGeoDataset)Workspace.OpenTable("PARCELS")).SpatialReference;
      Map = new MapClass { SpatialReference = spatialReference };
      Map.ScreenDisplay = new ScreenDisplayClass
      {
        DisplayTransformation = new DisplayTransformationClass
        {
          DeviceFrame = new tagRECT { right = 500, bottom = 500 },
          VisibleBounds = new EnvelopeClass { XMax = 1000, YMax = 1000, SpatialReference = spatialReference }
        }
      };
      foreach (string name in new[] { "PARCELS", "ROADS", "HYDRANTS" })
        Map.AddLayer(new FeatureLayerClass { Name = name, FeatureClass = (IFeatureClass)Workspace.OpenTable(name) });

      var database = new JTXDatabaseClass(Workspace);
      database.DataWorkspaces[DatabaseID] = Workspace;
      var job = new JTXJobClass { ID = jobID, ActiveDatabase = new JTXDataWorkspaceNameClass { DatabaseID = DatabaseID, Version = "" } };
      Application = new ApplicationClass(new MxDocumentClass { FocusMap = Map });
      Application.Extensions["JTX Extension"] = new JTXExtensionClass { Database = database, Job = job };
      Application.Extensions["ESRI Object Editor"] = Editor;

      Assembly plugin = Assembly.Load("GDBHistoryTransactionTools");
      foreach (Type type in plugin.GetTypes())
        foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
          if (method.IsDefined(typeof(ComRegisterFunctionAttribute)))
            method.Invoke(null, new object[] { RegKey(type) });
      Window = (IDockableWindowDef)Activator.CreateInstance(plugin.GetTypes().Single(t => MxDockableWindows.Keys.Contains(RegKey(t))));
      Command = (ICommand)Activator.CreateInstance(plugin.GetTypes().Single(t => MxCommands.Keys.Contains(RegKey(t))));
      Window.OnCreate(Application);
      Command.OnCreate(Application);

      Frame = new Form { Text = Window.Caption, Width = 640, Height = 480 };
      Control window = Control.FromHandle(new IntPtr(Window.ChildHWND));
      window.Dock = DockStyle.Fill;
      Frame.Controls.Add(window);
      // Under Mono, Image.FromHbitmap would end the process, so the handle is only read.
      Bitmap = ((IDockableWindowImageDef)Window).Bitmap;
      Frame.FormClosed += (sender, e) => { Window.OnDestroy(); window.Dispose(); };
      Frame.Show();
    }

    private static string RegKey(Type type) { return @"HKEY_CLASSES_ROOT\CLSID\{" + type.GUID.ToString().ToUpper() + "}"; }

    /// <summary>A click on the map at pixel x, y, forwarded to the window.</summary>
    public void Click(int x, int y)
    {
      ((ESRI.ArcGIS.JTX.GDBHistoryTransactionTools.Forms.HistoryInspectorForm)Window.UserData).PopulateTreeView(Application, Map, x, y);
    }

    /// <summary>A control of the window, found by its name as a user would find it on screen.</summary>
    public T Find<T>(string name) where T : Control { return (T)Frame.Controls.Find(name, true).Single(); }
  }
}
