/*
 * Registers the router and the OpenLR codec as the implementations of their spatial-reference
 * interfaces. It returns the same factory so registration calls can be chained.
 */
namespace Braroro.Elvovia.TC.Libs.MapMatching;

using Braroro.Elvovia.Libs.DependencyInjection;

public static class DependencyFactoryExtensions
{
  public static IDependencyFactory UseMapMatching(this IDependencyFactory dependencyFactory)
  {
    dependencyFactory.RegisterType<Abstractions.SpatialReference.IMapMatchingRouter, MapMatchingRouter>();
    dependencyFactory.RegisterType<Abstractions.SpatialReference.IOpenLRCodec, OpenLRCodec>();

    return dependencyFactory;
  }
}
