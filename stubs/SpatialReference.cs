// Stands in for the maker's spatial-reference abstractions that the MapMatching library implements.
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.Abstractions.SpatialReference
{
    public interface IGeographyPoint
    {
        double Latitude { get; }
        double Longitude { get; }
    }

    /// <summary>A point of an OpenLR location, with its OpenLR form of way and road class codes.</summary>
    public interface ILocationPoint : IGeographyPoint
    {
        int FormOfWay { get; }
        int FuntionalRoadClass { get; }
    }

    public interface INode : IGeographyPoint
    {
        uint Code { get; }
    }

    public interface IArc
    {
        uint Code { get; }
        uint NodeA { get; }
        uint NodeB { get; }
        /// <summary>Metres.</summary>
        float Length { get; }
        /// <summary>The shape points between the two nodes.</summary>
        IEnumerable<IGeographyPoint> Geometries { get; }
    }

    public class MapMatchingResult
    {
        public string Id { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public uint Arc { get; set; }
        /// <summary>Metres from the arc's first node.</summary>
        public float Offset { get; set; }
        public string Percent { get; set; }
        public string ErrorMessage { get; set; }
    }

    public interface IMapMatchingRouter
    {
        void Load(int maxArcDistance, IEnumerable<INode> nodes, IEnumerable<IArc> arcs);
        MapMatchingResult[] Resolve(IEnumerable<IGeographyPoint> points);
    }

    public interface IOpenLRCodec
    {
        string Encode(ILocationPoint[] location);
        string Encode(object value);
        object Decode(string value);
    }

    public static class GeographyPointExtensions
    {
        private const double EarthRadius = 6371000;

        /// <summary>The great-circle (haversine) distance in metres.</summary>
        public static double DistanceEstimate(this IGeographyPoint from, IGeographyPoint to)
        {
            double ToRadians(double degrees) => degrees * Math.PI / 180;
            var dLat = ToRadians(to.Latitude - from.Latitude);
            var dLon = ToRadians(to.Longitude - from.Longitude);
            var a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(ToRadians(from.Latitude)) * Math.Cos(ToRadians(to.Latitude)) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * EarthRadius * Math.Asin(Math.Sqrt(a));
        }
    }
}
