/*
 * Converts an ordered array of location points into an OpenLR line location. Each point becomes a
 * location reference point, and its distance-to-next is measured against the point that follows
 * it. The first point, the intermediate points and the last point each go into their own slot of
 * the line location.
 */
namespace Braroro.Elvovia.TC.Libs.MapMatching;

using System;
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.SpatialReference;

public static class DataModelExtensions
{
  public static OpenLR.Model.Coordinate ToOpenLRCoordinate(this ILocationPoint point) => new OpenLR.Model.Coordinate
  {
    Longitude = (float)point.Longitude,
    Latitude = (float)point.Latitude,
  };

  public static OpenLR.Model.LocationReferencePoint ToLocationReferencePoint(this ILocationPoint point, ILocationPoint nextPoint) => new OpenLR.Model.LocationReferencePoint
  {
    Coordinate = point.ToOpenLRCoordinate(),
    FormOfWay = (OpenLR.Model.FormOfWay)point.FormOfWay,
    FuntionalRoadClass = (OpenLR.Model.FunctionalRoadClass)point.FuntionalRoadClass,
    LowestFunctionalRoadClassToNext = (OpenLR.Model.FunctionalRoadClass)point.FuntionalRoadClass,
    DistanceToNext = nextPoint != null ? (int)point.DistanceEstimate(nextPoint) : 0,
    Bearing = 0,
  };

  public static OpenLR.Model.Locations.LineLocation ToLineLocation(this ILocationPoint[] location)
  {
    // Fewer than two points cannot supply both a first and a last reference point. With exactly
    // two points, Intermediate is left unset.
    if (location.Length < 2)
    {
      throw new ArgumentException("The location must contain a minimum of two points");
    }

    var line = new OpenLR.Model.Locations.LineLocation
    {
      First = location[0].ToLocationReferencePoint(location[1]),
      Last = location[location.Length - 1].ToLocationReferencePoint(null),
    };

    if (location.Length > 2)
    {
      var intermediateList = new List<OpenLR.Model.LocationReferencePoint>();
      // Example: with 4 points, i takes the values 1 and 2, giving two intermediate points, each
      // measured to the point after it.
      for (var i = 1; i < location.Length - 1; i++)
      {
        intermediateList.Add(location[i].ToLocationReferencePoint(location[i + 1]));
      }

      line.Intermediate = intermediateList.ToArray();
    }

    return line;
  }

}
