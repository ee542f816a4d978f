// Stand-in for the GIS host's display library; not part of the product. Symbols and colours hold
// their values; the screen display renders nothing and writes each draw call to standard output.
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Display
{
  public enum esriRasterOpCode { esriROPNotXOrPen = 10, esriROPCopyPen = 13 }
  public enum esriScreenCache { esriNoScreenCache = -1 }
  public enum esriSimpleMarkerStyle { esriSMSCircle = 0 }

  public interface IColor { bool NullColor { get; set; } }
  public interface IRgbColor : IColor { int Red { get; set; } int Green { get; set; } int Blue { get; set; } }

  public class RgbColor : IRgbColor
  {
    public bool NullColor { get; set; }
    public int Red { get; set; }
    public int Green { get; set; }
    public int Blue { get; set; }
    public override string ToString() { return NullColor ? "none" : $"rgb({Red},{Green},{Blue})"; }
  }
  public class RgbColorClass : RgbColor { }

  public interface ISymbol { esriRasterOpCode ROP2 { get; set; } }
  public interface IMarkerSymbol : ISymbol { }
  public interface ILineSymbol : ISymbol { }
  public interface IFillSymbol : ISymbol { }
  public interface ISimpleMarkerSymbol : IMarkerSymbol
  {
    IColor Color { get; set; }
    double Size { get; set; }
    esriSimpleMarkerStyle Style { get; set; }
  }
  public interface ISimpleLineSymbol : ILineSymbol { IColor Color { get; set; } double Width { get; set; } }
  public interface ICartographicLineSymbol : ILineSymbol { IColor Color { get; set; } double Width { get; set; } }
  public interface ISimpleFillSymbol : IFillSymbol { IColor Color { get; set; } ILineSymbol Outline { get; set; } }
  public interface ILineProperties { double Offset { get; set; } ITemplate Template { get; set; } }
  public interface ITemplate
  {
    double Interval { get; set; }
    void AddPatternElement(double mark, double gap);
  }

  /// <summary>What every symbol holds: its colour and raster operation.</summary>
  public abstract class SymbolClass : ISymbol
  {
    public esriRasterOpCode ROP2 { get; set; } = esriRasterOpCode.esriROPCopyPen;
    public IColor Color { get; set; }
  }
  public class SimpleMarkerSymbolClass : SymbolClass, ISimpleMarkerSymbol
  {
    public double Size { get; set; }
    public esriSimpleMarkerStyle Style { get; set; }
  }
  public class SimpleLineSymbolClass : SymbolClass, ISimpleLineSymbol { public double Width { get; set; } }
  public class CartographicLineSymbolClass : SymbolClass, ICartographicLineSymbol, ILineProperties
  {
    public double Width { get; set; }
    public double Offset { get; set; }
    public ITemplate Template { get; set; }
  }
  public class SimpleFillSymbolClass : SymbolClass, ISimpleFillSymbol { public ILineSymbol Outline { get; set; } }
  public class TemplateClass : ITemplate
  {
    public readonly List<(double mark, double gap)> Pattern = new List<(double, double)>();
    public double Interval { get; set; }
    public void AddPatternElement(double mark, double gap) { Pattern.Add((mark, gap)); }
  }

  public struct tagRECT { public int left, top, right, bottom; }

  public interface IDisplayTransformation
  {
    tagRECT DeviceFrame { get; }
    IEnvelope VisibleBounds { get; }
    IPoint ToMapPoint(int x, int y);
  }

  /// <summary>Maps the device frame, in pixels with y downwards, onto the visible bounds in map units.</summary>
  public class DisplayTransformationClass : IDisplayTransformation
  {
    public tagRECT DeviceFrame { get; set; }
    public IEnvelope VisibleBounds { get; set; }

    public IPoint ToMapPoint(int x, int y)
    {
      IPoint ul = VisibleBounds.UpperLeft;
      return new PointClass
      {
        X = ul.X + (x - DeviceFrame.left) * VisibleBounds.Width / (DeviceFrame.right - DeviceFrame.left),
        Y = ul.Y - (y - DeviceFrame.top) * VisibleBounds.Height / (DeviceFrame.bottom - DeviceFrame.top),
        SpatialReference = VisibleBounds.SpatialReference
      };
    }
  }

  public interface IDisplay { }

  public interface IScreenDisplay : IDisplay
  {
    IDisplayTransformation DisplayTransformation { get; }
    void StartDrawing(int hDC, short cacheID);
    void FinishDrawing();
    void SetSymbol(ISymbol symbol);
    void DrawPoint(IGeometry geometry);
    void DrawPolyline(IGeometry geometry);
    void DrawPolygon(IGeometry geometry);
  }

  /// <summary>Draws nothing: each draw call is written to standard output with its symbol's
  /// colour and the shape's envelope.</summary>
  public class ScreenDisplayClass : IScreenDisplay
  {
    private ISymbol m_symbol;
    public IDisplayTransformation DisplayTransformation { get; set; }
    /// <summary>
    /// The device context and cache ID are ignored, and FinishDrawing does nothing; in ArcObjects,
    /// drawing between these two calls goes to that device context.
    /// </summary>
    public void StartDrawing(int hDC, short cacheID) { }
    public void FinishDrawing() { }
    public void SetSymbol(ISymbol symbol) { m_symbol = symbol; }
    public void DrawPoint(IGeometry geometry) { Draw("point", geometry); }
    public void DrawPolyline(IGeometry geometry) { Draw("polyline", geometry); }
    public void DrawPolygon(IGeometry geometry) { Draw("polygon", geometry); }

    private void Draw(string kind, IGeometry geometry)
    {
      EnvelopeClass e = (EnvelopeClass)geometry.Envelope;
      string color = (m_symbol as SymbolClass)?.Color?.ToString() ?? "default";
      Console.WriteLine($"draw {kind} {color} {m_symbol?.ROP2} [{e.XMin} {e.YMin} {e.XMax} {e.YMax}]");
    }
  }
}
