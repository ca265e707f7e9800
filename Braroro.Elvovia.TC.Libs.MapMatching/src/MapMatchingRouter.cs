/*
 * Builds an Itinero car routing network from caller-supplied nodes and arcs, then snaps geographic
 * points onto arcs of that network. Load must run before Resolve, because the router field stays
 * null until then and Resolve throws. Each resolved point reports the caller's arc code, which is
 * stored as edge metadata, together with the offset and percentage along that edge.
 */
namespace Braroro.Elvovia.TC.Libs.MapMatching;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Itinero;
using Itinero.Algorithms.Networks;
using Itinero.Algorithms.Search.Hilbert;
using Itinero.Data.Network.Edges;
using Itinero.Graphs.Geometric.Shapes;
using Itinero.LocalGeo;
using Itinero.Osm.Vehicles;
using Itinero.Profiles;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.SpatialReference;
using static Itinero.Extensions;

public class MapMatchingRouter : IMapMatchingRouter
{
  private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

  private Router router;

  public bool IsInitialized => this.router != null;

  public void Load(int maxArcDistance, IEnumerable<INode> nodes, IEnumerable<IArc> arcs)
  {
    // Both sequences are enumerated here and again below, so a lazily produced sequence is
    // iterated more than once.
    Logger.Info($"Loading Router Network... [{nodes.Count()} Nodes, {arcs.Count()} Arcs]");
    var routerDb = new RouterDb(maxArcDistance);
    routerDb.AddSupportedVehicle(Vehicle.Car);

    routerDb.Network.GeometricGraph.Graph.MarkAsMulti();

    var nodeArray = nodes.ToArray();
    // Maps each node's external code to its vertex index. A duplicate code makes Add throw.
    var indexCodeTable = new Dictionary<uint, uint>();
    for (uint i = 0; i < nodeArray.Count(); i++)
    {
      routerDb.Network.AddVertex(i, Convert.ToSingle(nodeArray[i].Latitude), Convert.ToSingle(nodeArray[i].Longitude));
      indexCodeTable.Add(nodeArray[i].Code, i);
    }

    // Arcs longer than maxArcDistance are dropped. An arc whose endpoint code matches no loaded
    // node throws KeyNotFoundException at the lookup.
    foreach (var arc in arcs.Where(a => a.Length <= maxArcDistance))
    {
      routerDb.Network.AddEdge(indexCodeTable[arc.NodeA], indexCodeTable[arc.NodeB], new EdgeData { MetaId = arc.Code, Distance = arc.Length }, ToShape(arc.Geometries));
    }

    routerDb.RemoveDuplicateEdges();
    routerDb.SplitLongEdges();
    routerDb.ConvertToSimple();
    routerDb.Sort();
    routerDb.OptimizeNetwork(0.1f);
    routerDb.Compress();

    this.router = new Router(routerDb);
    Logger.Info("Router Network loaded");
  }

  public MapMatchingResult[] Resolve(IEnumerable<IGeographyPoint> points)
  {
    // A null input returns null rather than an empty array.
    if (points == null)
    {
      return null;
    }

    // Each point is resolved on its own with a search distance of 50. A point that cannot be
    // matched comes back as an error result instead of an exception.
    return points.Select(point =>
      this.Map(point,
        (this.router ?? throw LoadException).TryResolve(Vehicle.Car.Fastest(),
        new Coordinate(Convert.ToSingle(point.Latitude), Convert.ToSingle(point.Longitude)),
        50.0f)))
        .ToArray();

  }

  private MapMatchingResult Map(IGeographyPoint point, Result<RouterPoint> result)
  {
    // Id is the latitude and longitude joined by a comma in invariant culture, so it is the same
    // whatever the thread culture is.
    var model = new MapMatchingResult
    {
      Id = $"{point.Latitude.ToString(Culture)},{point.Longitude.ToString(Culture)}",
      Longitude = point.Longitude,
      Latitude = point.Latitude,
      ErrorMessage = result.ErrorMessage,
    };

    if (!result.IsError)
    {
      // MetaId holds the arc Code given to Load, so the result names the caller's arc rather than
      // the internal edge id.
      model.Arc = this.router.Db.Network.GetEdge(result.Value.EdgeId).Data.MetaId;
      model.Offset = result.Value.Offset;
      model.Percent = $"{result.Value.Percent.ToInvariantString()}%";
    }

    return model;
  }

  private static ShapeEnumerable ToShape(IEnumerable<IGeographyPoint> points) =>
    new ShapeEnumerable(points.Select(x => new Coordinate(Convert.ToSingle(x.Latitude), Convert.ToSingle(x.Longitude))));

  /// <summary>
  /// Each access creates a new exception instance.
  /// </summary>
  private static Exception LoadException => new ArgumentException("Router not initialized. Use Load method to load the network Nodes and Arcs");

}
