// Stand-in for the GIS host's application framework (application, document, editor, component
// categories and command interface). It is not part of the product: it lets the plug-in run
// without the host, holding only the members the plug-in calls and what a host needs to fill them.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.esriSystem
{
  public interface IClone { IClone Clone(); }
  public interface IName { object Open(); }
  /// <summary>Identifies a kind of layer; the stand-in map's get_Layers takes null for all.</summary>
  public class UID { }

  /// <summary>What every enumeration of the stand-in shares: its items in order, then null.</summary>
  internal class ListEnumerator<T> where T : class
  {
    private readonly List<T> m_items;
    private int m_next;
    public ListEnumerator(IEnumerable<T> items) { m_items = items.ToList(); }
    public void Reset() { m_next = 0; }
    public T Next() { return m_next < m_items.Count ? m_items[m_next++] : null; }
  }
}

namespace ESRI.ArcGIS.Framework
{
  public interface IExtension { }

  public interface IApplication
  {
    object Document { get; }
    IExtension FindExtensionByName(string extensionName);
  }

  /// <summary>The host's application: its document and its extensions by name.</summary>
  public class ApplicationClass : IApplication
  {
    public Dictionary<string, IExtension> Extensions = new Dictionary<string, IExtension>();
    public ApplicationClass(object document) { Document = document; AppRefClass.Running = this; }
    public object Document { get; }
    public IExtension FindExtensionByName(string extensionName)
    {
      Extensions.TryGetValue(extensionName, out IExtension extension);
      return extension;
    }
  }

  /// <summary>A reference to the running application, as the host hands it to any caller.</summary>
  public class AppRefClass : IApplication
  {
    internal static IApplication Running;
    public object Document => Running.Document;
    public IExtension FindExtensionByName(string extensionName) => Running.FindExtensionByName(extensionName);
  }

  public interface IDockableWindowDef
  {
    string Caption { get; }
    int ChildHWND { get; }
    string Name { get; }
    object UserData { get; }
    void OnCreate(object hook);
    void OnDestroy();
  }

  public interface IDockableWindowImageDef { int Bitmap { get; } }
}

namespace ESRI.ArcGIS.SystemUI
{
  /// <summary>A command button, with the members the host calls.</summary>
  public interface ICommand
  {
    string Caption { get; }
    void OnCreate(object hook);
    void OnClick();
  }
}

namespace ESRI.ArcGIS.ArcMapUI
{
  public delegate void IDocumentEvents_ActiveViewChangedEventHandler();

  public interface IDocumentEvents_Event { event IDocumentEvents_ActiveViewChangedEventHandler ActiveViewChanged; }

  public interface IMxDocument
  {
    IActiveView ActiveView { get; }
    IMap FocusMap { get; }
  }

  /// <summary>The map document; its active view is the focus map's data view.</summary>
  public class MxDocumentClass : IMxDocument, IDocumentEvents_Event
  {
    private IMap m_focusMap;
    public event IDocumentEvents_ActiveViewChangedEventHandler ActiveViewChanged;
    public IActiveView ActiveView => (IActiveView)m_focusMap;
    public IMap FocusMap
    {
      get { return m_focusMap; }
      set { m_focusMap = value; ActiveViewChanged?.Invoke(); }
    }
  }
}

namespace ESRI.ArcGIS.Editor
{
  using ESRI.ArcGIS.Framework;

  public enum esriEditState { esriStateNotEditing = 0, esriStateEditing = 1 }

  public interface IEditor
  {
    IWorkspace EditWorkspace { get; }
    esriEditState EditState { get; }
  }

  public class EditorClass : IEditor, IExtension
  {
    public IWorkspace EditWorkspace { get; private set; }
    public esriEditState EditState => EditWorkspace == null ? esriEditState.esriStateNotEditing : esriEditState.esriStateEditing;
    public void StartEditing(IWorkspace workspace) { EditWorkspace = workspace; }
  }
}

namespace ESRI.ArcGIS.ADF.CATIDs
{
  /// <summary>The dockable window category: the registry keys of the classes registered in it.</summary>
  public static class MxDockableWindows
  {
    public static readonly List<string> Keys = new List<string>();
    public static void Register(string regKey) { if (!Keys.Contains(regKey)) Keys.Add(regKey); }
    public static void Unregister(string regKey) { Keys.Remove(regKey); }
  }

  /// <summary>The command category: the registry keys of the classes registered in it.</summary>
  public static class MxCommands
  {
    public static readonly List<string> Keys = new List<string>();
    public static void Register(string regKey) { if (!Keys.Contains(regKey)) Keys.Add(regKey); }
    public static void Unregister(string regKey) { Keys.Remove(regKey); }
  }
}
