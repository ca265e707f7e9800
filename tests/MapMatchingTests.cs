/*
 * Tests for the map-matching library. One checks that the dependency-injection extension registers
 * the router and the OpenLR codec. One loads a three-node graph into the router and checks how
 * points snap to arcs. The rest check that the codec round-trips a three-point line location and
 * rejects anything that is not one. The private records are minimal implementations of the
 * library's point, node, arc and location-point interfaces, so test data can be written inline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.Libs.DependencyInjection.Unity;
using Braroro.Elvovia.TC.Libs.Abstractions.SpatialReference;
using Braroro.Elvovia.TC.Libs.MapMatching;
using OpenLR.Model.Locations;
using Xunit;

namespace BackEnd.Tests
{
    public class MapMatchingTests
    {
        private record Point(double Latitude, double Longitude) : IGeographyPoint;

        private record Node(uint Code, double Latitude, double Longitude) : INode;

        /// <summary>
        /// NodeA and NodeB hold node codes, and Geometries holds the intermediate shape points
        /// (empty for a straight arc).
        /// </summary>
        private record Arc(uint Code, uint NodeA, uint NodeB, float Length, IEnumerable<IGeographyPoint> Geometries) : IArc;

        private record LocationPoint(double Latitude, double Longitude, int FormOfWay, int FuntionalRoadClass) : ILocationPoint;

        [Fact]
        public void UseMapMatching_RegistersRouterAndCodec()
        {
            var factory = new UnityDependencyFactory();
            factory.UseMapMatching();

            Assert.IsType<MapMatchingRouter>(factory.Resolve<IMapMatchingRouter>());
            Assert.IsType<OpenLRCodec>(factory.Resolve<IOpenLRCodec>());
        }

        [Fact]
        public void Resolve_SnapsPointsToArcsWithinFiftyMetres()
        {
            var router = new MapMatchingRouter();
            Assert.Null(router.Resolve(null));
            // A null input gives null, but a single point is rejected, so Resolve needs at least
            // two points.
            Assert.Throws<ArgumentException>(() => router.Resolve(new[] { new Point(45.464, 9.19) }));

            var nodes = new[] { new Node(1, 45.4640, 9.1900), new Node(2, 45.4640, 9.2000), new Node(3, 45.4700, 9.2000) };
            var arcs = new[]
            {
                new Arc(10, 1, 2, 780, new Point[0]),
                new Arc(20, 2, 3, 670, new[] { new Point(45.4670, 9.2000) }),
                new Arc(30, 1, 3, 5000, new Point[0]),
            };
            // 1000 is the maximum arc distance: arcs 10 (780) and 20 (670) are under it, and arc
            // 30 (5000) is over it.
            router.Load(1000, nodes, arcs);

            // Point one lies halfway between nodes 1 and 2 on arc 10, so it gives 50% and an
            // offset near 390 of 780. Point two sits at (45.4685 - 45.4640) / 0.006 = 75% along
            // arc 20. Point three is the exact midpoint of arc 30.
            var results = router.Resolve(new[] { new Point(45.4642, 9.1950), new Point(45.4685, 9.2001), new Point(45.4670, 9.1950) });

            Assert.Equal((10u, "50%"), (results[0].Arc, results[0].Percent));
            Assert.InRange(results[0].Offset, 385, 395);
            Assert.Null(results[0].ErrorMessage);
            Assert.Equal(20u, results[1].Arc);
            Assert.InRange(double.Parse(results[1].Percent.TrimEnd('%'), System.Globalization.CultureInfo.InvariantCulture), 74.5, 75.5);
            // The third point lies on arc 30 only, which is longer than maxArcDistance.
            Assert.NotNull(results[2].ErrorMessage);
            // The Id is the input point's latitude and longitude, with trailing zeros dropped.
            Assert.Equal("45.467,9.195", results[2].Id);
        }

        [Fact]
        public void EncodeDecode_RoundTripsALineLocation()
        {
            var codec = new OpenLRCodec();
            var points = new[] { new LocationPoint(45.4640, 9.1900, 3, 2), new LocationPoint(45.4640, 9.2000, 2, 1), new LocationPoint(45.4700, 9.2000, 3, 2) };

            var encoded = codec.Encode(points);
            var line = (LineLocation)codec.Decode(encoded);
            // Re-encoding the decoded location must give the same string, so encoding is stable
            // after one decode.
            Assert.Equal(encoded, codec.Encode((object)line));

            // The three input points come back as First, the single Intermediate point and Last,
            // each checked to 4 decimal places.
            var decoded = new[] { line.First, line.Intermediate.Single(), line.Last };
            for (var i = 0; i < points.Length; i++)
            {
                Assert.Equal(points[i].Latitude, decoded[i].Coordinate.Latitude, 4);
                Assert.Equal(points[i].Longitude, decoded[i].Coordinate.Longitude, 4);
                Assert.Equal(points[i].FormOfWay, (int)decoded[i].FormOfWay);
                Assert.Equal(points[i].FuntionalRoadClass, (int)decoded[i].FuntionalRoadClass);
            }

            // The distances are derived from the coordinates: 0.01° of longitude at latitude
            // 45.464 is about 780 m, and 0.006° of latitude is about 667 m, each allowed a
            // tolerance of 59.
            Assert.InRange(line.First.DistanceToNext, 780 - 59, 780 + 59);
            Assert.InRange(line.Intermediate[0].DistanceToNext, 667 - 59, 667 + 59);
        }

        [Fact]
        public void Encode_RefusesWhatIsNoLineLocation()
        {
            var codec = new OpenLRCodec();

            // One point is not enough for a line, and the object overload rejects a string and
            // null alike.
            Assert.Throws<ArgumentException>(() => codec.Encode(new[] { new LocationPoint(45.464, 9.19, 3, 2) }));
            Assert.Throws<ArgumentException>(() => codec.Encode("not a location"));
            Assert.Throws<ArgumentException>(() => codec.Encode((object)null));
        }
    }
}
