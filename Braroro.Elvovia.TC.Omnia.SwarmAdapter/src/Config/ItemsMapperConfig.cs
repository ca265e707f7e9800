using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config
{
    public class ItemsMapperConfig : IItemsMapperConfig
    {
        public List<ItemMapper> Items { get; set; } = new List<ItemMapper>();
    }

    public class ItemMapper
    {
        public string NodeID { get; set; }
        public ItemCoordinates Coordinates { get; set; }
        /// <summary>Omnia event category type, subtype and classification.</summary>
        public int Type { get; set; }
        public int SubType { get; set; }
        public int Severity { get; set; }
        /// <summary>DENM cause, sub cause and information quality.</summary>
        public int? Cause { get; set; }
        public int? SubCause { get; set; }
        public int? InformationQuality { get; set; }
    }

    /// <summary>
    /// X is the longitude and Y the latitude, in WGS84 degrees.
    /// </summary>
    public class ItemCoordinates
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
