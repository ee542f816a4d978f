// Stand-in for the GIS host's mapping library (map, layers, graphic elements); not part of the
// product. The map is also its own data view: a refresh raises AfterDraw on its screen display.
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Carto
{
  public enum esriViewDrawPhase { esriViewGeography = 2, esriViewForeground = 32 }

  public interface ILayer { string Name { get; set; } bool Visible { get; set; } }
  public interface IFeatureLayer : ILayer { IFeatureClass FeatureClass { get; set; } }
  public interface IGroupLayer : ILayer { void Add(ILayer layer); }
  public interface ICompositeLayer { int Count { get; } ILayer get_Layer(int index); }
  public interface IAnnotationLayer { }
  public interface ICompositeGraphicsLayer { }
  public interface IEnumLayer { void Reset(); ILayer Next(); }

  public interface IElement
  {
    IGeometry Geometry { get; set; }
    void Draw(IDisplay display, object trackCancel);
  }
  public interface IElementProperties { object CustomProperty { get; set; } string Type { get; set; } }
  public interface IGraphicElement { ISpatialReference SpatialReference { get; set; } }
  public interface IGroupElement
  {
    int ElementCount { get; }
    void AddElement(IElement element);
    IElement get_Element(int index);
  }
  public interface IFillShapeElement { IFillSymbol Symbol { get; set; } }
  public interface IMarkerElement { IMarkerSymbol Symbol { get; set; } }
  public interface ILineElement { ILineSymbol Symbol { get; set; } }
  public interface IElementCollection
  {
    int Count { get; }
    void QueryItem(int index, out IElement element, out int linkedFeatureID);
  }
  public interface IEnumElement { void Reset(); IElement Next(); }
  public interface IGraphicsContainer
  {
    void AddElement(IElement element, int zorder);
    void Reset();
    IEnumElement LocateElements(IPoint point, double tolerance);
  }

  public interface IMap
  {
    ISpatialReference SpatialReference { get; set; }
    void AddLayer(ILayer layer);
    IEnumLayer get_Layers(UID uid, bool recursive);
  }
  public interface IActiveView
  {
    IScreenDisplay ScreenDisplay { get; }
    void PartialRefresh(esriViewDrawPhase phase, object data, IEnvelope envelope);
  }
  public delegate void IActiveViewEvents_AfterDrawEventHandler(IDisplay Display, esriViewDrawPhase phase);
  public interface IActiveViewEvents_Event { event IActiveViewEvents_AfterDrawEventHandler AfterDraw; }

  /// <summary>A graphic with its shape, symbol and properties; drawing hands it to the display.</summary>
  public abstract class ElementClass : IElement, IElementProperties, IGraphicElement
  {
    protected ISymbol m_symbol;
    public IGeometry Geometry { get; set; }
    public object CustomProperty { get; set; }
    public string Type { get; set; }
    public ISpatialReference SpatialReference { get; set; }

    public void Draw(IDisplay display, object trackCancel)
    {
      IScreenDisplay screen = (IScreenDisplay)display;
      screen.SetSymbol(m_symbol);
      if (Geometry is IPoint) screen.DrawPoint(Geometry);
      else if (Geometry is IPolyline) screen.DrawPolyline(Geometry);
      else screen.DrawPolygon(Geometry);
    }
  }
  public class MarkerElementClass : ElementClass, IMarkerElement
  {
    public IMarkerSymbol Symbol { get { return (IMarkerSymbol)m_symbol; } set { m_symbol = value; } }
  }
  public class LineElementClass : ElementClass, ILineElement
  {
    public ILineSymbol Symbol { get { return (ILineSymbol)m_symbol; } set { m_symbol = value; } }
  }
  public class PolygonElementClass : ElementClass, IFillShapeElement
  {
    public IFillSymbol Symbol { get { return (IFillSymbol)m_symbol; } set { m_symbol = value; } }
  }
  public class GroupElementClass : ElementClass, IGroupElement
  {
    private readonly List<IElement> m_elements = new List<IElement>();
    public int ElementCount => m_elements.Count;
    public void AddElement(IElement element) { m_elements.Add(element); }
    public IElement get_Element(int index) { return m_elements[index]; }
  }

  public class ElementCollectionClass : IElementCollection
  {
    internal readonly List<IElement> Elements = new List<IElement>();
    public int Count => Elements.Count;
    public void QueryItem(int index, out IElement element, out int linkedFeatureID)
    {
      element = Elements[index];
      linkedFeatureID = -1;
    }
  }

  internal class EnumElement : ListEnumerator<IElement>, IEnumElement
  {
    public EnumElement(List<IElement> elements) : base(elements) { }
  }

  internal class EnumLayer : ListEnumerator<ILayer>, IEnumLayer
  {
    public EnumLayer(List<ILayer> layers) : base(layers) { }
  }

  public abstract class LayerClass : ILayer
  {
    public string Name { get; set; }
    public bool Visible { get; set; } = true;
  }
  public class FeatureLayerClass : LayerClass, IFeatureLayer { public IFeatureClass FeatureClass { get; set; } }
  public class GroupLayerClass : LayerClass, IGroupLayer, ICompositeLayer
  {
    internal readonly List<ILayer> Layers = new List<ILayer>();
    public void Add(ILayer layer) { Layers.Add(layer); }
    public int Count => Layers.Count;
    public ILayer get_Layer(int index) { return Layers[index]; }
  }

  /// <summary>A layer of graphic elements; an element added at z-order 0 goes first.</summary>
  public class CompositeGraphicsLayerClass : LayerClass, ICompositeGraphicsLayer, IGraphicsContainer
  {
    private readonly List<IElement> m_elements = new List<IElement>();
    public void AddElement(IElement element, int zorder) { m_elements.Insert(System.Math.Min(zorder, m_elements.Count), element); }
    /// <summary>
    /// Does nothing here; in ArcObjects Reset rewinds the container's enumeration so that Next
    /// starts again from the first element.
    /// </summary>
    public void Reset() { }

    /// <summary>The elements whose shape lies within the tolerance of the point, or null when none does.</summary>
    public IEnumElement LocateElements(IPoint point, double tolerance)
    {
      var location = GeometryClass.ToNts(point);
      var found = m_elements.Where(e => GeometryClass.ToNts(e.Geometry).IsWithinDistance(location, tolerance)).ToList();
      return found.Count == 0 ? null : new EnumElement(found);
    }
  }

  /// <summary>The focus map, which is also the data view that shows it.</summary>
  public class MapClass : IMap, IActiveView, IActiveViewEvents_Event
  {
    private readonly List<ILayer> m_layers = new List<ILayer>();
    public event IActiveViewEvents_AfterDrawEventHandler AfterDraw;
    public ISpatialReference SpatialReference { get; set; }
    public IScreenDisplay ScreenDisplay { get; set; }
    public void AddLayer(ILayer layer) { m_layers.Add(layer); }

    /// <summary>Every layer of the map; when recursive, each group layer is followed by its sublayers.</summary>
    public IEnumLayer get_Layers(UID uid, bool recursive)
    {
      // The uid argument is ignored here, so every layer is listed; in ArcObjects a UID limits the
      // list to layers that implement the interface it names, and only null lists all of them.
      var layers = new List<ILayer>();
      void Walk(IEnumerable<ILayer> level)
      {
        foreach (ILayer layer in level)
        {
          layers.Add(layer);
          if (recursive && layer is GroupLayerClass group)
            Walk(group.Layers);
        }
      }
      Walk(m_layers);
      return new EnumLayer(layers);
    }

    /// <summary>
    /// Raises AfterDraw at once and ignores data and envelope; in ArcMap PartialRefresh only
    /// invalidates that phase, and the drawing, with its AfterDraw events, follows when the view
    /// repaints.
    /// </summary>
    public void PartialRefresh(esriViewDrawPhase phase, object data, IEnvelope envelope) { AfterDraw?.Invoke(ScreenDisplay, phase); }
  }
}
