// Stands in for the Itinero routing engine: only the members MapMatchingRouter calls. TryResolve really snaps a
// coordinate to the nearest edge shape; the network clean-up calls (RemoveDuplicateEdges, SplitLongEdges,
// ConvertToSimple, Sort, OptimizeNetwork, Compress, MarkAsMulti) do nothing here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Itinero.Data.Network;
using Itinero.Data.Network.Edges;
using Itinero.Graphs.Geometric;
using Itinero.Graphs.Geometric.Shapes;
using Itinero.LocalGeo;
using Itinero.Osm.Vehicles;
using Itinero.Profiles;

namespace Itinero.LocalGeo
{
    public struct Coordinate
    {
        public Coordinate(float latitude, float longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public float Latitude { get; }
        public float Longitude { get; }
    }
}

namespace Itinero.Graphs.Geometric.Shapes
{
    public class ShapeEnumerable : IEnumerable<Coordinate>
    {
        private readonly List<Coordinate> coordinates;

        public ShapeEnumerable(IEnumerable<Coordinate> coordinates)
        {
            this.coordinates = coordinates.ToList();
        }

        public IEnumerator<Coordinate> GetEnumerator() => coordinates.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Itinero.Graphs.Geometric
{
    public class Graph
    {
        public void MarkAsMulti()
        {
        }
    }

    public class GeometricGraph
    {
        public Graph Graph { get; } = new Graph();
    }
}

namespace Itinero.Data.Network.Edges
{
    public class EdgeData
    {
        public uint MetaId { get; set; }
        public float Distance { get; set; }
    }
}

namespace Itinero.Data.Network
{
    public class RoutingEdge
    {
        public uint From { get; set; }
        public uint To { get; set; }
        public EdgeData Data { get; set; }
        public ShapeEnumerable Shape { get; set; }
    }

    public class RoutingNetwork
    {
        internal Dictionary<uint, Coordinate> Vertices { get; } = new Dictionary<uint, Coordinate>();

        internal List<RoutingEdge> Edges { get; } = new List<RoutingEdge>();

        public GeometricGraph GeometricGraph { get; } = new GeometricGraph();

        public void AddVertex(uint vertex, float latitude, float longitude) => Vertices[vertex] = new Coordinate(latitude, longitude);

        public uint AddEdge(uint vertex1, uint vertex2, EdgeData data, ShapeEnumerable shape)
        {
            Edges.Add(new RoutingEdge { From = vertex1, To = vertex2, Data = data, Shape = shape });
            return (uint)(Edges.Count - 1);
        }

        public RoutingEdge GetEdge(uint edgeId) => Edges[(int)edgeId];
    }
}

namespace Itinero.Profiles
{
    public class Profile
    {
    }
}

namespace Itinero.Osm.Vehicles
{
    public class Vehicle
    {
        public static readonly Vehicle Car = new Vehicle();

        public Profile Fastest() => new Profile();
    }
}

namespace Itinero.Algorithms.Networks
{
    public static class RouterDbExtensions
    {
        public static void RemoveDuplicateEdges(this RouterDb db)
        {
        }

        public static void SplitLongEdges(this RouterDb db)
        {
        }

        public static void ConvertToSimple(this RouterDb db)
        {
        }

        public static void OptimizeNetwork(this RouterDb db, float simplifyEpsilonInMeter)
        {
        }
    }
}

namespace Itinero.Algorithms.Search.Hilbert
{
    public static class HilbertExtensions
    {
        public static void Sort(this RouterDb db)
        {
        }
    }
}

namespace Itinero
{
    public static class Extensions
    {
        public static string ToInvariantString(this float value) => value.ToString(CultureInfo.InvariantCulture);
    }

    public class RouterDb
    {
        /// <summary>
        /// The maxEdgeDistance argument is ignored in this stub, while Itinero's RouterDb keeps it
        /// as the longest edge its network may hold.
        /// </summary>
        public RouterDb(float maxEdgeDistance)
        {
        }

        public RoutingNetwork Network { get; } = new RoutingNetwork();

        /// <summary>
        /// This does nothing in this stub, while Itinero's RouterDb records the vehicle and its
        /// profiles as ones the database supports.
        /// </summary>
        public void AddSupportedVehicle(Vehicle vehicle)
        {
        }

        public void Compress()
        {
        }
    }

    public class Result<T>
    {
        public Result(T value)
        {
            Value = value;
        }

        public Result(string errorMessage)
        {
            ErrorMessage = errorMessage;
            IsError = true;
        }

        public T Value { get; }
        public bool IsError { get; }
        public string ErrorMessage { get; }
    }

    /// <summary>
    /// Here Offset is metres along the edge shape, with a rounded Percent beside it, while
    /// Itinero's RouterPoint stores its offset as a ushort fraction of the whole edge together with
    /// the resolved coordinate.
    /// </summary>
    public class RouterPoint
    {
        public uint EdgeId { get; set; }
        /// <summary>Metres along the edge shape from its first vertex.</summary>
        public float Offset { get; set; }
        /// <summary>Offset as a percentage of the edge length.</summary>
        public float Percent { get; set; }
    }

    public class Router
    {
        private const double MetresPerDegree = 111319.49;

        public Router(RouterDb db)
        {
            Db = db;
        }

        public RouterDb Db { get; }

        /// <summary>
        /// Snaps the coordinate to the nearest point of any edge shape within searchDistance metres.
        /// </summary>
        public Result<RouterPoint> TryResolve(Profile profile, Coordinate coordinate, float searchDistance)
        {
            // The profile argument is ignored here, so a point can snap to any edge, while Itinero
            // uses the profile to skip edges the vehicle cannot use.
            RouterPoint best = null;
            var bestDistance = double.MaxValue;
            var scaleX = MetresPerDegree * Math.Cos(coordinate.Latitude * Math.PI / 180);
            for (var edgeId = 0; edgeId < Db.Network.Edges.Count; edgeId++)
            {
                var edge = Db.Network.Edges[edgeId];
                var points = new[] { Db.Network.Vertices[edge.From] }.Concat(edge.Shape ?? Enumerable.Empty<Coordinate>()).Append(Db.Network.Vertices[edge.To])
                    .Select(c => (X: (c.Longitude - coordinate.Longitude) * scaleX, Y: (c.Latitude - coordinate.Latitude) * MetresPerDegree)).ToArray();
                double length = 0, offset = 0, nearest = double.MaxValue;
                for (var i = 1; i < points.Length; i++)
                {
                    var (ax, ay) = points[i - 1];
                    var (dx, dy) = (points[i].X - ax, points[i].Y - ay);
                    var segment = Math.Sqrt(dx * dx + dy * dy);
                    var t = segment == 0 ? 0 : Math.Clamp(-(ax * dx + ay * dy) / (segment * segment), 0, 1);
                    var distance = Math.Sqrt(Math.Pow(ax + t * dx, 2) + Math.Pow(ay + t * dy, 2));
                    if (distance < nearest)
                    {
                        nearest = distance;
                        offset = length + t * segment;
                    }

                    length += segment;
                }

                if (nearest <= searchDistance && nearest < bestDistance)
                {
                    bestDistance = nearest;
                    best = new RouterPoint { EdgeId = (uint)edgeId, Offset = (float)offset, Percent = length == 0 ? 0 : (float)Math.Round(offset / length * 100, 2) };
                }
            }

            return best != null ? new Result<RouterPoint>(best)
                : new Result<RouterPoint>($"Could not resolve point at [{coordinate.Latitude.ToInvariantString()}, {coordinate.Longitude.ToInvariantString()}]: no edge within {searchDistance.ToInvariantString()} m.");
        }
    }
}
