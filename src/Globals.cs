/*
 * Builds a map layer that shows a list of geodatabase history changes as colored graphics, and
 * briefly highlights a geometry on screen. GenerateTransactionLayer sorts each change into an add,
 * delete, modify-before or modify-after element group, turns its shape into a graphic element
 * through CreateNewGraphic, and lets DrawLayer wrap each group in its own sublayer. Symbols for
 * all four change kinds are built once by GenerateSymbols and kept in a static table that later
 * calls reuse. LogMessage finds the workflow database on its first successful call, keeps it in a
 * static field, and ignores any logging failure.
 */
using System;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Threading;
using System.Collections;
using System.Collections.Generic;

using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.JTX;

namespace ESRI.ArcGIS.JTX.GDBHistoryTransactionTools
{
    internal class Globals
    {
        public static DateTime ROUGH_NULL_DATE_TIME = new DateTime(9999, 12, 30);
		private enum jtxTransactionLayers
		{
			jtxTransactionLayersAdds,
			jtxTransactionLayersModifiesBefore,
			jtxTransactionLayersModifiesAfter,
			jtxTransactionLayersDeletes
		}

		/// <summary>
		/// Lazily built cache: for each change kind, one symbol per geometry type (point, polyline,
		/// polygon). CreateNewGraphic and DrawLayer index it directly, so it must be filled before
		/// either runs.
		/// </summary>
		private static IDictionary<jtxTransactionLayers, IDictionary<esriGeometryType, ISymbol>> symbols = null;
		/// <summary>
		/// Stays null until a LogMessage call finds the extension; a failed lookup leaves it null,
		/// so the next call tries again.
		/// </summary>
		private static IJTXDatabase m_ipDatabase = null;

		/// <summary>
		/// Returns a group layer holding Adds, a Modifies group (After, then Before) and Deletes,
		/// or null for an empty list, so callers must handle null. Modify changes must come in
		/// consecutive pairs: the before state first, then the after state.
		/// </summary>
		public static ILayer GenerateTransactionLayer(string sLayerName, List<IJTXChange> changeSetList)
		{
			if(changeSetList.Count==0)
			{
				return null;
			}

			IGroupElement groupAdds = new GroupElementClass();			
			IGroupElement groupModifiesBefore = new GroupElementClass();
			IGroupElement groupModifiesAfter = new GroupElementClass();
			IGroupElement groupDeletes = new GroupElementClass();
			IGroupElement pGroupElement = null;

			IElement pElement;
			IElementProperties pElProps = null;
            // Symbols are built on first use and then shared by every later layer.
            if (symbols == null) 
            {
                GenerateSymbols();
            }

			LogMessage(5, 1000, "GDBHistoryTransactionTools: Loading "+changeSetList.Count+" historical features");

			// Example: [Insert A, Modify B, Modify B', Delete C] gives i=0 for the add, i=1 for
			// the modify pair (which also consumes index 2), then i=3 for the delete.
			for(int i=0; i<changeSetList.Count; i++)
			{
				IJTXChange pCS = changeSetList[i];
				// Only picks the target group; the branches below do the work. A Modify may later
				// switch it to the after group.
				switch(pCS.ChangeType)
				{
					case jtxTransactionType.jtxTransactionTypeInsert : pGroupElement = groupAdds; break;
					case jtxTransactionType.jtxTransactionTypeDelete : pGroupElement = groupDeletes; break;
					case jtxTransactionType.jtxTransactionTypeModify : pGroupElement = groupModifiesBefore; break;
				}
				if(pCS.ChangeType==jtxTransactionType.jtxTransactionTypeInsert)
				{
					// An insert with no after feature or no shape is skipped without any log
					// entry; the same holds for deletes and both halves of a modify.
					if(pCS.AfterFeature != null && pCS.AfterFeature.Shape!=null)
					{
						pElement = CreateNewGraphic(pCS.AfterFeature.Shape, jtxTransactionLayers.jtxTransactionLayersAdds);
						if (pElement != null)
						{
							pElProps = (IElementProperties)pElement;
							// The change itself is stored on the element so code that reads the
							// graphic later can get back to the history record.
							pElProps.CustomProperty = pCS;
							pElProps.Type = Properties.Resources.INSERT;
							pGroupElement.AddElement(pElement);
						}
						else
						{
							LogMessage(3, 1000, string.Format("Attempt to load feature OID: {0}\nChangeType: {1}\nERROR: {2}\nFeature will not be added to historical transactions layer", pCS.AfterFeature.GFID, "ADD", "Empty geometry found."));
						}
					}
				}
				else if(pCS.ChangeType == jtxTransactionType.jtxTransactionTypeDelete)
				{
					if(pCS.BeforeFeature != null && pCS.BeforeFeature.Shape!=null)
					{
						pElement = CreateNewGraphic(pCS.BeforeFeature.Shape, jtxTransactionLayers.jtxTransactionLayersDeletes);
						
						if (pElement != null)
						{
							pElProps = (IElementProperties)pElement;
							pElProps.CustomProperty = pCS;
							pElProps.Type = Properties.Resources.DELETE;
							pGroupElement.AddElement(pElement);
						}
						else
						{
							LogMessage(3, 1000, string.Format("Attempt to load feature OID: {0}\nChangeType: {1}\nERROR: {2}\nFeature will not be added to historical transactions layer", pCS.BeforeFeature.GFID, "DELETE", "Empty geometry found."));
						}
					}
				}
				else if(pCS.ChangeType == jtxTransactionType.jtxTransactionTypeModify)
				{
					// Moves the loop index forward so the after half of the modify pair is not
					// handled again as a separate change.
					i++;
					IJTXChange pCS2 = changeSetList[i];
					if(pCS.BeforeFeature!=null && pCS.BeforeFeature.Shape!=null)
					{
						pElement = CreateNewGraphic(pCS.BeforeFeature.Shape, jtxTransactionLayers.jtxTransactionLayersModifiesBefore);
						
						if (pElement != null)
						{
							pElProps = (IElementProperties)pElement;
							pElProps.CustomProperty = pCS;
							pElProps.Type = Properties.Resources.Before;
							pGroupElement.AddElement(pElement);
						}
						else
						{
							LogMessage(3, 1000, string.Format("Attempt to load feature OID: {0}\nChangeType: {1}\nERROR: {2}\nFeature will not be added to historical transactions layer", pCS.BeforeFeature.GFID, "Modify", "Empty geometry found."));
						}
					}
					if(pCS2.AfterFeature!=null && pCS2.AfterFeature.Shape!=null)
					{
						// Only the after shape goes to the after group; the before shape above
						// used the group chosen by the switch.
						pGroupElement = groupModifiesAfter;
						
						pElement = CreateNewGraphic(pCS2.AfterFeature.Shape, jtxTransactionLayers.jtxTransactionLayersModifiesAfter);
						if (pElement != null)
						{
							pElProps = (IElementProperties)pElement;
							pElProps.CustomProperty = pCS2;
							pElProps.Type = Properties.Resources.After;
							pGroupElement.AddElement(pElement);
						}
						else
						{
							LogMessage(3, 1000, string.Format("Attempt to load feature OID: {0}\nChangeType: {1}\nERROR: {2}\nFeature will not be added to historical transactions layer", pCS2.AfterFeature.GFID, "MODIFY", "Empty geometry found."));
						}
					}
				}
			}

			// Sublayers appear in the order they are added here: adds, the modifies group, then
			// deletes.
			IGroupLayer pTransactionLayer = new GroupLayerClass();
			pTransactionLayer.Name = sLayerName;

			//adds
			DrawLayer(groupAdds, pTransactionLayer, Properties.Resources.Adds, jtxTransactionLayers.jtxTransactionLayersAdds);

			//modifies
			IGroupLayer pModifiesGroup = new GroupLayerClass();
			pModifiesGroup.Name = Properties.Resources.Modifies;
			DrawLayer(groupModifiesAfter, pModifiesGroup, Properties.Resources.ModifiesAfter, jtxTransactionLayers.jtxTransactionLayersModifiesAfter);
			DrawLayer(groupModifiesBefore, pModifiesGroup, Properties.Resources.ModifiesBefore, jtxTransactionLayers.jtxTransactionLayersModifiesBefore);

			//modifies into the transaction layer
			pTransactionLayer.Add(pModifiesGroup);

			//deletes
			DrawLayer(groupDeletes, pTransactionLayer, Properties.Resources.Deletes, jtxTransactionLayers.jtxTransactionLayersDeletes);
			return pTransactionLayer;
		}

		/// <summary>
		/// Copies every element of the group into a new composite graphics layer and wraps it in a
		/// TransactionLayer. It sets the point, line and fill symbols for the change kind, then
		/// adds the result to the given group layer. An empty group still produces an empty, named
		/// sublayer.
		/// </summary>
		private static void DrawLayer(IGroupElement pGroupElement, IGroupLayer pGroupLayer, string pName,  jtxTransactionLayers lTxnLayer)
		{
			ILayer pLayer = new CompositeGraphicsLayerClass();
			IGraphicsContainer pGraphicsCont = (IGraphicsContainer)pLayer;

			for (int i = 0; i < pGroupElement.ElementCount; i++)
			{
				// The second argument is the z-order value; every element is given 0.
				pGraphicsCont.AddElement(pGroupElement.get_Element(i), 0);
			}

			pLayer.Name = pName;

			ITransactionLayer pSubLayer = new TransactionLayer((ICompositeGraphicsLayer)pLayer);
			// The `as` casts match the symbol types stored by GenerateSymbols, so none of these
			// comes back null.
			pSubLayer.MarkerSymbol = symbols[lTxnLayer][esriGeometryType.esriGeometryPoint] as IMarkerSymbol;
			pSubLayer.LineSymbol = symbols[lTxnLayer][esriGeometryType.esriGeometryPolyline] as ILineSymbol;
			pSubLayer.FillSymbol = symbols[lTxnLayer][esriGeometryType.esriGeometryPolygon] as IFillSymbol;
		
			pGroupLayer.Add((ILayer) pSubLayer);
		}

		/// <summary>
		/// Builds one color per change kind, then a marker, line and fill symbol in that color for
		/// every enum value. It rebuilds the cache in place if it already exists.
		/// </summary>
		private static void GenerateSymbols()
		{
			LogMessage(5, 1000, "GDBHistoryTransactionTools: GenerateSymbols");
			IDictionary<jtxTransactionLayers, IRgbColor> layerColors = new Dictionary<jtxTransactionLayers, IRgbColor>();

			// Only the green channel is set here, and only red for deletes below; the modify
			// colors mix all three channels.
			IRgbColor pColor = new RgbColorClass();
			pColor.Green = 255;
			layerColors.Add(jtxTransactionLayers.jtxTransactionLayersAdds, pColor);

			pColor = new RgbColorClass();
			pColor.Red = 255;
			layerColors.Add(jtxTransactionLayers.jtxTransactionLayersDeletes, pColor);

			pColor = new RgbColorClass();
			pColor.Red = 180;
			pColor.Blue = 250;
			pColor.Green = 230;
			layerColors.Add(jtxTransactionLayers.jtxTransactionLayersModifiesBefore, pColor);

			pColor = new RgbColorClass();
			pColor.Blue = 180;
			pColor.Red = 100;
			pColor.Green = 180;
			layerColors.Add(jtxTransactionLayers.jtxTransactionLayersModifiesAfter, pColor);

			if (symbols == null) 
			{
				symbols = new Dictionary<jtxTransactionLayers, IDictionary<esriGeometryType, ISymbol>>();
			} 
			else 
			{
				symbols.Clear();
			}

			// Every enum value needs an entry in layerColors; a new value without a color would
			// throw KeyNotFoundException here.
			foreach(jtxTransactionLayers aEnumValue in Enum.GetValues(typeof(jtxTransactionLayers))) 
			{
				IDictionary<esriGeometryType, ISymbol> geomToSymbol = new Dictionary<esriGeometryType, ISymbol>();
				ISymbol markerSymbol = GenerateMarkerSymbol(layerColors[aEnumValue]);
				ISymbol lineSymbol = GenerateLineSymbol(layerColors[aEnumValue]);
				ISymbol fillSymbol = GenerateFillSymbol(layerColors[aEnumValue]);

				geomToSymbol.Add(esriGeometryType.esriGeometryPoint, markerSymbol);
				geomToSymbol.Add(esriGeometryType.esriGeometryPolyline, lineSymbol);
				geomToSymbol.Add(esriGeometryType.esriGeometryPolygon, fillSymbol);
				symbols.Add(aEnumValue, geomToSymbol);
			}
			LogMessage(5, 1000, "GDBHistoryTransactionTools: ~GenerateSymbols");
		}

		/// <summary>
		/// Simple marker, size 5, in the given color.
		/// </summary>
		private static ISymbol GenerateMarkerSymbol(IRgbColor pColor)
		{
			ISimpleMarkerSymbol pMarkerSymbol = new SimpleMarkerSymbolClass();
			pMarkerSymbol.Color = pColor;
			pMarkerSymbol.Size = 5;
			return pMarkerSymbol as ISymbol;
		}

		/// <summary>
		/// Simple line, width 2, in the given color.
		/// </summary>
		private static ISymbol GenerateLineSymbol(IRgbColor pColor)
		{
			ISimpleLineSymbol pLineSymbol = new SimpleLineSymbolClass();
			pLineSymbol.Color = pColor;
			pLineSymbol.Width = 2;
			return pLineSymbol as ISymbol;
		}

		/// <summary>
		/// The outline is a new simple line symbol with its default settings; only the fill takes
		/// the given color.
		/// </summary>
		private static ISymbol GenerateFillSymbol(IRgbColor pColor)
		{
			ISimpleFillSymbol pPolySymbol;
			ISimpleLineSymbol pTempPolyLineSymbol = new SimpleLineSymbolClass();   
			pPolySymbol = new SimpleFillSymbolClass();
			pPolySymbol.Color = pColor;
			pPolySymbol.Outline = pTempPolyLineSymbol;
			return pPolySymbol as ISymbol;
		}

		/// <summary>
		/// Returns null for any geometry other than point, polyline or polygon, which have no entry
		/// in the symbol table.
		/// </summary>
		private static IElement CreateNewGraphic(IGeometry pGeometry, jtxTransactionLayers lTransLayerType)
		{
			IElement pElement;
			ISymbol pSymbol;
			// TryGetValue leaves pSymbol null when the geometry type has no entry; that only
			// happens for types that reach the default branch.
			symbols[lTransLayerType].TryGetValue(pGeometry.GeometryType, out pSymbol);
			switch (pGeometry.GeometryType)
			{
				case esriGeometryType.esriGeometryPoint:
				{
					pElement = GetPointElement((IPoint) pGeometry, pSymbol);
					break;
				}
				case esriGeometryType.esriGeometryPolyline:
				{
					pElement = GetLineElement(pGeometry, pSymbol);
					break;
				}
				case esriGeometryType.esriGeometryPolygon:
				{
					pElement = GetPolyElement((IPolygon) pGeometry, pSymbol);
					break;
				}
				default :
				{
					pElement = null;
					break;
				}
			}
			return pElement;
		}

		/// <summary>
		/// Returns null for an empty polygon or a symbol that is not a simple fill symbol; the
		/// caller logs that as empty geometry.
		/// </summary>
		private static IElement GetPolyElement(IPolygon pPolygon, ISymbol pSymbol)
		{
			IFillShapeElement pFillShapeElem;
			IElement pElement = null;
			IGraphicElement pgraphicElement;
			ISimpleFillSymbol pPolySymbol = pSymbol as ISimpleFillSymbol;
			if (pPolygon.IsEmpty == true || pPolySymbol == null)
			{
				return null;
			}
			else
			{
				pFillShapeElem = new PolygonElementClass();
				pFillShapeElem.Symbol = pPolySymbol;
				pElement = (IElement) pFillShapeElem;
				pElement.Geometry = pPolygon;
				pgraphicElement = (IGraphicElement) pElement;
				// The element takes its spatial reference from the polygon so it draws in the
				// right place whatever the map's reference is.
				pgraphicElement.SpatialReference = pPolygon.SpatialReference;
				return pElement;
			}
		}

		/// <summary>
		/// Same pattern as GetPolyElement, for points with a simple marker symbol.
		/// </summary>
		private static IElement GetPointElement(IPoint pPoint, ISymbol pSymbol)
		{
			IMarkerElement pMarkerElement;
			ISimpleMarkerSymbol pMarkerSymbol = pSymbol as ISimpleMarkerSymbol;
			IElement pElement = null;
			IGraphicElement pgraphicElement;
			
			if (pPoint.IsEmpty == true || pMarkerSymbol == null)
			{
				return null;
			}
			else
			{
				pMarkerElement = new MarkerElementClass();
				pMarkerElement.Symbol = pMarkerSymbol;
				pElement = (IElement) pMarkerElement;
				pElement.Geometry = pPoint;
				pgraphicElement = (IGraphicElement) pElement;
				pgraphicElement.SpatialReference = pPoint.SpatialReference;
				return pElement;
			}
		}

		/// <summary>
		/// Only an empty geometry makes this return null; the symbol is not checked.
		/// </summary>
		private static IElement GetLineElement(IGeometry pGeometry, ISymbol pSymbol)
		{
			ILineElement pLineElement;
			ISimpleLineSymbol pLineSymbol = pSymbol as ISimpleLineSymbol;
			IElement pElement = null;
			IGraphicElement pgraphicElement;

			if (pGeometry.IsEmpty == true)
			{
				return null;
			}

			pLineElement = new LineElementClass();
			pLineElement.Symbol = pLineSymbol;
			pElement = (IElement) pLineElement;
			pElement.Geometry = pGeometry;
			pgraphicElement = (IGraphicElement) pElement;
			pgraphicElement.SpatialReference = pGeometry.SpatialReference;
			return pElement;
		}

		/// <summary>
		/// Starts a drawing session on the display without a screen cache, flashes the geometry,
		/// and ends the session. Types other than polyline, polygon and point draw nothing, but the
		/// session is still opened and closed.
		/// </summary>
		public static void FlashGeometry(IScreenDisplay pScreenDisplay, IGeometry pGeom)
		{
			pScreenDisplay.StartDrawing(0, (short) esriScreenCache.esriNoScreenCache);
			
			switch( pGeom.GeometryType )
			{
				case esriGeometryType.esriGeometryPolyline:
					FlashLine( pScreenDisplay, (IPolyline) pGeom );
					break;
	
				case esriGeometryType.esriGeometryPolygon:
					FlashPolygon( pScreenDisplay, (IPolygon) pGeom );
					break;
	
				case esriGeometryType.esriGeometryPoint:
					FlashPoint( pScreenDisplay, (IPoint) pGeom );
					break;
			}
			pScreenDisplay.FinishDrawing();
		}

		private static void FlashPoint( IScreenDisplay pScreenDisplay, IPoint pPoint)
		{
			ISimpleMarkerSymbol markerSymbol = new SimpleMarkerSymbolClass();
			markerSymbol.Style = esriSimpleMarkerStyle.esriSMSCircle;
		
			IRgbColor pColor = new RgbColorClass();
			pColor.Green = 128;
			
			ISymbol pSymbol = (ISymbol) markerSymbol;
			// With the NotXOrPen raster op, drawing the same shape twice puts back the original
			// pixels, so the second draw erases the first.
			pSymbol.ROP2 = esriRasterOpCode.esriROPNotXOrPen;

			pScreenDisplay.SetSymbol( pSymbol );
			pScreenDisplay.DrawPoint( pPoint );
			// Blocks the calling thread for 300 ms while the shape stays visible.
			Thread.Sleep( 300 );   
			pScreenDisplay.DrawPoint( pPoint );
		}

		private static void FlashPolygon( IScreenDisplay pScreenDisplay, IPolygon pPolygon )
		{
			ISimpleFillSymbol lineFillSymbol = new SimpleFillSymbolClass();
			// No outline, so only the polygon interior is flashed.
			lineFillSymbol.Outline = null;

			IRgbColor pColor = new RgbColorClass();
			pColor.Green = 128;

			ISymbol pSymbol = (ISymbol) lineFillSymbol;
			pSymbol.ROP2 = esriRasterOpCode.esriROPNotXOrPen;
            
			pScreenDisplay.SetSymbol( pSymbol );
			pScreenDisplay.DrawPolygon( pPolygon);
			Thread.Sleep( 300 );
			pScreenDisplay.DrawPolygon( pPolygon );
		}

		private static void FlashLine( IScreenDisplay pScreenDisplay, IPolyline pPolyline )
		{
			ISimpleLineSymbol pLine = new SimpleLineSymbolClass();
			// A width of 4 makes the flashed line thicker than the width 2 used in transaction
			// layers.
			pLine.Width = 4;

			IRgbColor pColor = new RgbColorClass();
			pColor.Green = 128;
			
			ISymbol pSymbol = (ISymbol) pLine;
			pSymbol.ROP2 = esriRasterOpCode.esriROPNotXOrPen;
            
			pScreenDisplay.SetSymbol(pSymbol);
			pScreenDisplay.DrawPolyline( pPolyline );
			Thread.Sleep( 300 );
			pScreenDisplay.DrawPolyline( pPolyline );
		}

		/// <summary>
		/// Writes to the workflow database log. It finds the extension through the running
		/// application on first use, and any exception is caught and discarded, so logging never
		/// stops the caller.
		/// </summary>
		private static void LogMessage(int level, int code, string message)
		{
			try
			{
				if (m_ipDatabase == null)
				{
					IApplication pApp = new AppRefClass() as IApplication;
					// If the extension is not found, the cast yields null and the next line
					// throws; that exception is swallowed by the catch below.
					IJTXExtension pJTXExtension = pApp.FindExtensionByName(Properties.Resources.ExtensionName) as IJTXExtension;
					m_ipDatabase = pJTXExtension.Database;
				}
				m_ipDatabase.LogMessage(level, code, message);
			}
			catch {}
		}

	}
}
