// Stands in for the OpenLR library: the model types the MapMatching library names, and a BinaryCodec that writes and
// reads the OpenLR binary line location (format version 3) as base64, from the format's public description.
using System;
using System.Collections.Generic;
using System.IO;
using OpenLR.Model;
using OpenLR.Model.Locations;

namespace OpenLR.Model
{
    public enum FormOfWay
    {
        Undefined,
        Motorway,
        MultipleCarriageWay,
        SingleCarriageWay,
        Roundabout,
        TrafficSquare,
        SlipRoad,
        Other,
    }

    public enum FunctionalRoadClass
    {
        Frc0,
        Frc1,
        Frc2,
        Frc3,
        Frc4,
        Frc5,
        Frc6,
        Frc7,
    }

    public class Coordinate
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class LocationReferencePoint
    {
        public Coordinate Coordinate { get; set; }
        public FormOfWay FormOfWay { get; set; }
        public FunctionalRoadClass FuntionalRoadClass { get; set; }
        public FunctionalRoadClass LowestFunctionalRoadClassToNext { get; set; }
        /// <summary>Metres to the next point.</summary>
        public int DistanceToNext { get; set; }
        /// <summary>Degrees from north.</summary>
        public int Bearing { get; set; }
    }
}

namespace OpenLR.Model.Locations
{
    public interface ILocation
    {
    }

    public class LineLocation : ILocation
    {
        public LocationReferencePoint First { get; set; }
        public LocationReferencePoint[] Intermediate { get; set; }
        public LocationReferencePoint Last { get; set; }
    }
}

namespace OpenLR.Codecs.Binary
{
    /// <summary>
    /// Line location layout: a status byte (version 3, attribute flag), the first point in absolute
    /// 24-bit coordinates with three attribute bytes, each intermediate point relative to the one
    /// before it (16-bit, 1e-5 degrees) with three attribute bytes, and the last point relative with
    /// two attribute bytes. No offsets are written.
    /// </summary>
    public class BinaryCodec
    {
        private const byte LineLocationHeader = 0x0B;
        private const double DistanceInterval = 58.6;
        private const double BearingSector = 11.25;

        public string Encode(ILocation location)
        {
            if (location is not LineLocation line)
            {
                throw new ArgumentException("Only line locations can be encoded");
            }

            using var stream = new MemoryStream();
            stream.WriteByte(LineLocationHeader);
            var previous = WriteAbsolute(stream, line.First.Coordinate);
            WriteAttributes(stream, line.First);
            foreach (var point in line.Intermediate ?? Array.Empty<LocationReferencePoint>())
            {
                previous = WriteRelative(stream, point.Coordinate, previous);
                WriteAttributes(stream, point);
            }

            WriteRelative(stream, line.Last.Coordinate, previous);
            stream.WriteByte(Attribute1(line.Last));
            stream.WriteByte(BearingToSector(line.Last.Bearing));
            return Convert.ToBase64String(stream.ToArray());
        }

        public ILocation Decode(string value)
        {
            var data = Convert.FromBase64String(value);
            // The OpenLR binary format also lets a line location carry one or two offset bytes
            // after the last point, and the OpenLR library's codec reads them; this stub accepts
            // only the 16 + 7n byte layout without offsets and rejects any other length.
            if (data.Length < 16 || data[0] != LineLocationHeader || (data.Length - 16) % 7 != 0)
            {
                throw new ArgumentException("Not an OpenLR binary line location of version 3");
            }

            var first = new LocationReferencePoint { Coordinate = new Coordinate { Longitude = ToDegrees(ReadInt(data, 1, 3)), Latitude = ToDegrees(ReadInt(data, 4, 3)) } };
            ReadAttributes(data, 7, first);
            var previous = first.Coordinate;
            var intermediates = new List<LocationReferencePoint>();
            var offset = 10;
            for (; offset < data.Length - 6; offset += 7)
            {
                var point = new LocationReferencePoint { Coordinate = ReadRelative(data, offset, previous) };
                ReadAttributes(data, offset + 4, point);
                intermediates.Add(point);
                previous = point.Coordinate;
            }

            var last = new LocationReferencePoint { Coordinate = ReadRelative(data, offset, previous) };
            ReadAttribute1(data[offset + 4], last);
            last.Bearing = (int)((data[offset + 5] & 0x1F) * BearingSector);
            return new LineLocation { First = first, Intermediate = intermediates.Count > 0 ? intermediates.ToArray() : null, Last = last };
        }

        private static Coordinate WriteAbsolute(Stream stream, Model.Coordinate coordinate)
        {
            WriteInt(stream, ToAbsolute(coordinate.Longitude), 3);
            WriteInt(stream, ToAbsolute(coordinate.Latitude), 3);
            return new Coordinate { Longitude = ToDegrees(ToAbsolute(coordinate.Longitude)), Latitude = ToDegrees(ToAbsolute(coordinate.Latitude)) };
        }

        private static Coordinate WriteRelative(Stream stream, Coordinate coordinate, Coordinate previous)
        {
            var longitude = (int)Math.Round((coordinate.Longitude - previous.Longitude) * 100000);
            var latitude = (int)Math.Round((coordinate.Latitude - previous.Latitude) * 100000);
            if (Math.Abs(longitude) > short.MaxValue || Math.Abs(latitude) > short.MaxValue)
            {
                throw new ArgumentException("Two consecutive points are too far apart for relative coordinates");
            }

            WriteInt(stream, longitude, 2);
            WriteInt(stream, latitude, 2);
            return new Coordinate { Longitude = previous.Longitude + longitude / 100000.0, Latitude = previous.Latitude + latitude / 100000.0 };
        }

        private static Coordinate ReadRelative(byte[] data, int offset, Coordinate previous) => new Coordinate
        {
            Longitude = previous.Longitude + ReadInt(data, offset, 2) / 100000.0,
            Latitude = previous.Latitude + ReadInt(data, offset + 2, 2) / 100000.0,
        };

        private static void WriteAttributes(Stream stream, LocationReferencePoint point)
        {
            stream.WriteByte(Attribute1(point));
            stream.WriteByte((byte)(((int)point.LowestFunctionalRoadClassToNext << 5) | BearingToSector(point.Bearing)));
            stream.WriteByte((byte)Math.Min(255, (int)(point.DistanceToNext / DistanceInterval)));
        }

        private static void ReadAttributes(byte[] data, int offset, LocationReferencePoint point)
        {
            ReadAttribute1(data[offset], point);
            point.LowestFunctionalRoadClassToNext = (FunctionalRoadClass)(data[offset + 1] >> 5);
            point.Bearing = (int)((data[offset + 1] & 0x1F) * BearingSector);
            point.DistanceToNext = (int)((data[offset + 2] + 0.5) * DistanceInterval);
        }

        private static byte Attribute1(LocationReferencePoint point) => (byte)(((int)point.FuntionalRoadClass << 3) | (int)point.FormOfWay);

        private static void ReadAttribute1(byte value, LocationReferencePoint point)
        {
            point.FuntionalRoadClass = (FunctionalRoadClass)((value >> 3) & 0x07);
            point.FormOfWay = (FormOfWay)(value & 0x07);
        }

        private static byte BearingToSector(int bearing) => (byte)(((bearing % 360 + 360) % 360) / BearingSector);

        private static int ToAbsolute(double degrees) => (int)(Math.Sign(degrees) * 0.5 + degrees * (1 << 24) / 360);

        private static double ToDegrees(int value) => (value - Math.Sign(value) * 0.5) * 360 / (1 << 24);

        private static void WriteInt(Stream stream, int value, int bytes)
        {
            for (var i = bytes - 1; i >= 0; i--)
            {
                stream.WriteByte((byte)(value >> (8 * i)));
            }
        }

        /// <summary>Reads a big-endian two's complement integer of the given byte count.</summary>
        private static int ReadInt(byte[] data, int offset, int bytes)
        {
            var value = 0;
            for (var i = 0; i < bytes; i++)
            {
                value = (value << 8) | data[offset + i];
            }

            var shift = 32 - 8 * bytes;
            return (value << shift) >> shift;
        }
    }
}
