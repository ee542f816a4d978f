using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;

namespace ESRI.ArcGIS.JTX.GDBHistoryTransactionTools
{
    /// <summary>
    /// A sublayer of a job's transaction layer: the graphics of one kind of change, with the
    /// marker, line and fill symbols of that kind.
    /// </summary>
    public interface ITransactionLayer
    {
        IMarkerSymbol MarkerSymbol { get; set; }
        ILineSymbol LineSymbol { get; set; }
        IFillSymbol FillSymbol { get; set; }
        ICompositeGraphicsLayer GraphicsLayer { get; }
    }

    /// <summary>
    /// Wraps a composite graphics layer; its name and visibility are those of that layer.
    /// </summary>
    public class TransactionLayer : ITransactionLayer, ILayer
    {
        private ICompositeGraphicsLayer m_graphicsLayer;

        public TransactionLayer(ICompositeGraphicsLayer pGraphicsLayer)
        {
            m_graphicsLayer = pGraphicsLayer;
        }

        public IMarkerSymbol MarkerSymbol { get; set; }
        public ILineSymbol LineSymbol { get; set; }
        public IFillSymbol FillSymbol { get; set; }

        public ICompositeGraphicsLayer GraphicsLayer
        {
            get { return m_graphicsLayer; }
        }

        public string Name
        {
            get { return ((ILayer)m_graphicsLayer).Name; }
            set { ((ILayer)m_graphicsLayer).Name = value; }
        }

        public bool Visible
        {
            get { return ((ILayer)m_graphicsLayer).Visible; }
            set { ((ILayer)m_graphicsLayer).Visible = value; }
        }
    }
}
