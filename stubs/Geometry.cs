// Stand-in for the GIS host's geometry library; not part of the product. Shapes keep their own
// vertices and hand overlay and predicates to NetTopologySuite. Project keeps one coordinate
// system: a projected shape keeps its coordinates and takes on the target's spatial reference.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using NetTopologySuite.Geometries;
using Nts = NetTopologySuite.Geometries.Geometry;

namespace ESRI.ArcGIS.Geometry
{
  public enum esriGeometryType
  {
    esriGeometryNull = 0, esriGeometryPoint = 1, esriGeometryPolyline = 3, esriGeometryPolygon = 4,
    esriGeometryEnvelope = 5, esriGeometryPath = 6, esriGeometryRing = 11, esriGeometryBag = 17
  }
  public enum esriGeometryDimension { esriGeometry0Dimension = 1, esriGeometry1Dimension = 2, esriGeometry2Dimension = 4 }

  public interface ISpatialReference { string Name { get; } }

  public interface IGeometry
  {
    esriGeometryType GeometryType { get; }
    bool IsEmpty { get; }
    ISpatialReference SpatialReference { get; set; }
    IEnvelope Envelope { get; }
    void Project(ISpatialReference newReferenceSystem);
  }
  public interface IPoint : IGeometry { double X { get; set; } double Y { get; set; } }
  public interface IEnvelope : IGeometry
  {
    double Width { get; set; }
    double Height { get; set; }
    IPoint UpperLeft { get; }
    IPoint LowerRight { get; }
    void CenterAt(IPoint p);
  }
  public interface IPolyline : IGeometry { }
  public interface IPolygon : IGeometry { }
  public interface IPath : IGeometry { }
  public interface IGeometryBag : IGeometry { }
  public interface IGeometryCollection
  {
    int GeometryCount { get; }
    IGeometry get_Geometry(int index);
    void AddGeometry(IGeometry inGeometry, ref object before, ref object after);
  }
  public interface IPointCollection { void AddPointCollection(IPointCollection newPoints); }
  public interface ISegmentCollection { void SetRectangle(IEnvelope envelope); }
  public interface ITopologicalOperator
  {
    IGeometry Intersect(IGeometry other, esriGeometryDimension resultDimension);
    IGeometry Difference(IGeometry other);
  }
  public interface IRelationalOperator
  {
    bool Contains(IGeometry other);
    bool Equals(IGeometry other);
  }

  public class SpatialReferenceClass : ISpatialReference
  {
    public SpatialReferenceClass(string name) { Name = name; }
    public string Name { get; }
  }

  /// <summary>What every shape shares: its spatial reference, copying, and the NTS operations.</summary>
  public abstract class GeometryClass : IGeometry, IClone, ITopologicalOperator, IRelationalOperator
  {
    internal static readonly GeometryFactory Factory = new GeometryFactory();

    public abstract esriGeometryType GeometryType { get; }
    public ISpatialReference SpatialReference { get; set; }
    public bool IsEmpty => ToNts().IsEmpty;
    /// <summary>
    /// Only the spatial reference changes in this stub, and the coordinates stay as they are. In
    /// ArcObjects, Project transforms the coordinates into the new spatial reference.
    /// </summary>
    public void Project(ISpatialReference newReferenceSystem) { SpatialReference = newReferenceSystem; }

    public IEnvelope Envelope
    {
      get
      {
        Envelope e = ToNts().EnvelopeInternal;
        return new EnvelopeClass { XMin = e.MinX, YMin = e.MinY, XMax = e.MaxX, YMax = e.MaxY, SpatialReference = SpatialReference };
      }
    }

    public virtual IClone Clone() { return (IClone)MemberwiseClone(); }

    internal abstract Nts ToNts();

    internal static Nts ToNts(IGeometry geometry) { return ((GeometryClass)geometry).ToNts(); }

    public IGeometry Intersect(IGeometry other, esriGeometryDimension resultDimension)
    {
      int dimension = resultDimension == esriGeometryDimension.esriGeometry0Dimension ? 0
                    : resultDimension == esriGeometryDimension.esriGeometry1Dimension ? 1 : 2;
      Nts result = ToNts().Intersection(ToNts(other));
      var parts = Enumerable.Range(0, result.NumGeometries).Select(result.GetGeometryN)
                            .Where(g => !g.IsEmpty && (int)g.Dimension == dimension).ToList();
      // For the 0-dimension case this stub returns a point: a real point, an empty point with NaN
      // coordinates, or a bag of points when several remain. ArcObjects returns a multipoint for
      // that dimension.
      if (parts.Count > 0)
        return FromNts(Factory.BuildGeometry(parts), SpatialReference);
      if (dimension == 0)
        return new PointClass { X = double.NaN, Y = double.NaN, SpatialReference = SpatialReference };
      return dimension == 1 ? (IGeometry)new PolylineClass { SpatialReference = SpatialReference }
                            : new PolygonClass { SpatialReference = SpatialReference };
    }

    public IGeometry Difference(IGeometry other) { return FromNts(ToNts().Difference(ToNts(other)), SpatialReference); }

    public bool Contains(IGeometry other) { return ToNts().Contains(ToNts(other)); }

    public bool Equals(IGeometry other) { return other != null && ToNts().EqualsTopologically(ToNts(other)); }

    /// <summary>An NTS result as a shape: lines as a polyline of paths, areas as a polygon of
    /// rings, and any other collection as a bag of its parts.</summary>
    internal static IGeometry FromNts(Nts g, ISpatialReference spatialReference)
    {
      GeometryClass result;
      if (g is Point p)
        result = p.IsEmpty ? new PointClass { X = double.NaN, Y = double.NaN } : new PointClass { X = p.X, Y = p.Y };
      else if (g is LineString || g is MultiLineString)
        result = new PolylineClass(Parts(g).Select(l => (IGeometry)new PathClass(l.Coordinates)));
      else if (g is Polygon || g is MultiPolygon)
        result = new PolygonClass(Parts(g).Cast<Polygon>().SelectMany(a => new[] { a.Shell }.Concat(a.Holes))
                                          .Select(r => (IGeometry)new RingClass(r.Coordinates)));
      else
        result = new GeometryBagClass(Parts(g).Select(part => FromNts(part, spatialReference)));
      result.SpatialReference = spatialReference;
      return result;
    }

    private static IEnumerable<Nts> Parts(Nts g)
    {
      return Enumerable.Range(0, g.NumGeometries).Select(g.GetGeometryN).Where(part => !part.IsEmpty);
    }
  }

  public class PointClass : GeometryClass, IPoint
  {
    public double X { get; set; }
    public double Y { get; set; }
    public override esriGeometryType GeometryType => esriGeometryType.esriGeometryPoint;
    internal override Nts ToNts()
    {
      return double.IsNaN(X) ? Factory.CreatePoint() : Factory.CreatePoint(new Coordinate(X, Y));
    }
  }

  public class EnvelopeClass : GeometryClass, IEnvelope
  {
    public double XMin { get; set; }
    public double YMin { get; set; }
    public double XMax { get; set; }
    public double YMax { get; set; }
    public override esriGeometryType GeometryType => esriGeometryType.esriGeometryEnvelope;
    public double Width { get { return XMax - XMin; } set { XMax = XMin + value; } }
    public double Height { get { return YMax - YMin; } set { YMax = YMin + value; } }
    public IPoint UpperLeft => new PointClass { X = XMin, Y = YMax, SpatialReference = SpatialReference };
    public IPoint LowerRight => new PointClass { X = XMax, Y = YMin, SpatialReference = SpatialReference };

    public void CenterAt(IPoint p)
    {
      double width = Width, height = Height;
      XMin = p.X - width / 2; YMin = p.Y - height / 2;
      XMax = XMin + width; YMax = YMin + height;
    }

    internal override Nts ToNts() { return Factory.ToGeometry(new Envelope(XMin, XMax, YMin, YMax)); }
  }

  /// <summary>A sequence of vertices: a path, or a ring when closed.</summary>
  public class PathClass : GeometryClass, IPath, IPointCollection
  {
    internal List<Coordinate> Points;
    public PathClass() : this(new Coordinate[0]) { }
    internal PathClass(IEnumerable<Coordinate> points) { Points = points.ToList(); }
    public override esriGeometryType GeometryType => esriGeometryType.esriGeometryPath;
    public void AddPointCollection(IPointCollection newPoints) { Points.AddRange(((PathClass)newPoints).Points); }
    public override IClone Clone() { var c = (PathClass)base.Clone(); c.Points = new List<Coordinate>(Points); return c; }
    internal override Nts ToNts() { return Factory.CreateLineString(Points.ToArray()); }
  }

  public class RingClass : PathClass
  {
    internal RingClass(IEnumerable<Coordinate> points) : base(points) { }
    public override esriGeometryType GeometryType => esriGeometryType.esriGeometryRing;
  }

  /// <summary>A shape made of parts: paths of a polyline, rings of a polygon, members of a bag.</summary>
  public abstract class PartsClass : GeometryClass, IGeometryCollection
  {
    internal List<IGeometry> Parts;
    protected PartsClass(IEnumerable<IGeometry> parts) { Parts = parts.ToList(); }
    public int GeometryCount => Parts.Count;
    public IGeometry get_Geometry(int index) { return Parts[index]; }

    /// <summary>Inserts before the index given in before, which may be the count to append; appends
    /// when none is given. An index past the count throws.</summary>
    public void AddGeometry(IGeometry inGeometry, ref object before, ref object after)
    {
      // This stub ignores the after argument, so a part is only ever placed before an index or at
      // the end. In ArcObjects, an index given in after inserts the part just after that index.
      int index = before is int i ? i : Parts.Count;
      Parts.Insert(index, inGeometry);
    }

    public override IClone Clone()
    {
      var c = (PartsClass)base.Clone();
      c.Parts = Parts.Select(p => (IGeometry)((IClone)p).Clone()).ToList();
      return c;
    }
  }

  public class PolylineClass : PartsClass, IPolyline
  {
    public PolylineClass() : this(new IGeometry[0]) { }
    internal PolylineClass(IEnumerable<IGeometry> paths) : base(paths) { }
    public override esriGeometryType GeometryType => esriGeometryType.esriGeometryPolyline;

    internal override Nts ToNts()
    {
      return Factory.CreateMultiLineString(Parts.Select(p => (LineString)ToNts(p)).ToArray());
    }
  }

  public class PolygonClass : PartsClass, IPolygon, ISegmentCollection
  {
    public PolygonClass() : this(new IGeometry[0]) { }
    internal PolygonClass(IEnumerable<IGeometry> rings) : base(rings) { }
    public override esriGeometryType GeometryType => esriGeometryType.esriGeometryPolygon;

    public void SetRectangle(IEnvelope envelope)
    {
      IPoint ul = envelope.UpperLeft, lr = envelope.LowerRight;
      Parts = new List<IGeometry> { new RingClass(new[] { new Coordinate(ul.X, lr.Y), new Coordinate(ul.X, ul.Y),
        new Coordinate(lr.X, ul.Y), new Coordinate(lr.X, lr.Y), new Coordinate(ul.X, lr.Y) }) };
    }

    /// <summary>Each ring that lies inside an earlier outer ring is a hole of it; any other ring
    /// starts a new area.</summary>
    internal override Nts ToNts()
    {
      var shells = new List<(LinearRing shell, List<LinearRing> holes)>();
      foreach (PathClass ring in Parts)
      {
        var points = new List<Coordinate>(ring.Points);
        if (!points[0].Equals2D(points[points.Count - 1]))
          points.Add(points[0]);
        LinearRing linearRing = Factory.CreateLinearRing(points.ToArray());
        var outer = shells.FirstOrDefault(s => Factory.CreatePolygon(s.shell).Contains(linearRing));
        if (outer.shell != null)
          outer.holes.Add(linearRing);
        else
          shells.Add((linearRing, new List<LinearRing>()));
      }
      Polygon[] polygons = shells.Select(s => Factory.CreatePolygon(s.shell, s.holes.ToArray())).ToArray();
      return polygons.Length == 1 ? (Nts)polygons[0] : Factory.CreateMultiPolygon(polygons);
    }
  }

  public class GeometryBagClass : PartsClass, IGeometryBag
  {
    public GeometryBagClass() : this(new IGeometry[0]) { }
    internal GeometryBagClass(IEnumerable<IGeometry> parts) : base(parts) { }
    public override esriGeometryType GeometryType => esriGeometryType.esriGeometryBag;
    internal override Nts ToNts() { return Factory.CreateGeometryCollection(Parts.Select(ToNts).ToArray()); }
  }
}
