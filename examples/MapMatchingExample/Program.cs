// Example: registers the MapMatching library in a dependency factory, snaps two GPS points to a small road network
// and encodes a three-point route as an OpenLR line location and back.
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.Libs.DependencyInjection.Unity;
using Braroro.Elvovia.TC.Libs.Abstractions.SpatialReference;
using Braroro.Elvovia.TC.Libs.MapMatching;

var factory = new UnityDependencyFactory();
// The library's types are registered before the router and codec are resolved from the same
// factory.
factory.UseMapMatching();
var router = factory.Resolve<IMapMatchingRouter>();
var codec = factory.Resolve<IOpenLRCodec>();
Console.WriteLine($"Resolved {router.GetType().Name} and {codec.GetType().Name}");

var nodes = new[] { new Node(1, 45.4640, 9.1900), new Node(2, 45.4640, 9.2000), new Node(3, 45.4700, 9.2000) };
// Lengths match the node spacing: 0.01° of longitude at 45.46° north is about 111.3 km × 0.70 ≈
// 780 m, and 0.006° of latitude about 670 m; arc 20 also bends through one shape point.
var arcs = new[] { new Arc(10, 1, 2, 780, new Point[0]), new Arc(20, 2, 3, 670, new[] { new Point(45.4670, 9.2010) }) };
router.Load(1000, nodes, arcs);
// The first point sits midway along arc 10, about 22 m north of it; the second lies roughly 3 km
// north and 8 km east of the network, so its result shows how a far point is reported.
foreach (var result in router.Resolve(new[] { new Point(45.4642, 9.1950), new Point(45.5000, 9.3000) }))
{
    Console.WriteLine($"{result.Id}: arc {result.Arc}, offset {result.Offset:F1} m, {result.Percent} {result.ErrorMessage}");
}

var location = new[] { new LocationPoint(45.4640, 9.1900, 3, 2), new LocationPoint(45.4640, 9.2000, 3, 2), new LocationPoint(45.4700, 9.2000, 3, 2) };
var encoded = codec.Encode(location);
// The cast assumes a line location comes back; any other location type throws
// InvalidCastException.
var line = (OpenLR.Model.Locations.LineLocation)codec.Decode(encoded);
// A null Intermediate becomes an empty array, giving first, any intermediates, then last.
var points = new[] { line.First }.Concat(line.Intermediate ?? new OpenLR.Model.LocationReferencePoint[0]).Append(line.Last);
Console.WriteLine($"{encoded} -> " + string.Join(" ", points.Select(p => $"({p.Coordinate.Latitude:F5},{p.Coordinate.Longitude:F5} {p.FormOfWay} {p.FuntionalRoadClass} {p.DistanceToNext} m)")));

record Point(double Latitude, double Longitude) : IGeographyPoint;

record Node(uint Code, double Latitude, double Longitude) : INode;

record Arc(uint Code, uint NodeA, uint NodeB, float Length, IEnumerable<IGeographyPoint> Geometries) : IArc;

record LocationPoint(double Latitude, double Longitude, int FormOfWay, int FuntionalRoadClass) : ILocationPoint;
