/*
 * Encodes and decodes OpenLR location references through the binary codec. A point array is first
 * converted to a line location. Any other value must already be an OpenLR location. Decoding
 * returns the codec's result untyped.
 */
namespace Braroro.Elvovia.TC.Libs.MapMatching
{
  using System;
  using OpenLR.Codecs;
  using OpenLR.Codecs.Binary;
  using Braroro.Elvovia.TC.Libs.Abstractions.SpatialReference;

  public class OpenLRCodec : IOpenLRCodec
  {
    private readonly BinaryCodec codec = new BinaryCodec();

    public string Encode(ILocationPoint[] location)
    {
      return this.codec.Encode(location.ToLineLocation());
    }

    public string Encode(object value)
    {
      // A value that is not an ILocation, including null, throws ArgumentException.
      return this.codec.Encode(value as OpenLR.Model.Locations.ILocation ?? throw new ArgumentException("Value must be a valid " + typeof(OpenLR.Model.Locations.ILocation).FullName));
    }

    public object Decode(string value)
    {
      return this.codec.Decode(value);
    }

  }
}
