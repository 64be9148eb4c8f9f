/*
 * Computes direct and reflected illumination at a point on an imagined vertical surface around an
 * axis, where each light or reflecting element is judged against its own normal rather than one
 * fixed normal. Both update methods walk the geometries of the given Radiosity object, build a
 * per-element normal with GetNormal and sum the contributions; the results are divided by pi,
 * which the planar point does not do.
 */
using LorsaRa.Common.XML;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.Functions;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Lighting.Scene.Nodes;

namespace LorsaRa.Lighting.Radiosity
{
  /// <summary>
  /// Class to evaluate the radiosity on vertical areas.
  /// </summary>
  public class CylindricEvaluationPoint : EvaluationPoint
  {
    /// <summary>
    /// Set once by the constructor; GetNormal uses it for every element.
    /// </summary>
    private Vector3 _axisDirection;

    /// <summary>
    /// Constructs a new evaluation point at the given position. The given node will be searched for illuminated geometries.
    /// </summary>
    public CylindricEvaluationPoint( ISceneNode<Vector3> node, Vector3 position, Vector3 axisDirection, double finalReductionFactor )
      : base( node, position, finalReductionFactor )
    {
      _axisDirection = axisDirection;
    }

    /// <summary>
    /// The vector of the cylinder axis.
    /// </summary>
    public Vector3 AxisDirection
    {
      get
      {
        return _axisDirection;
      }
    }

    public override void UpdateReflectedIllumination( Radiosity radiosity )
    {
      ReflectedIllumination = Vector3.Zero;
      CleanReflectedIllumination = Vector3.Zero;
      Vector3 illumination, cleanIllumination, normal;
      double s;
      foreach( IlluminatedGeometry ig in radiosity.IlluminatedGeometries )
      {
        illumination = Vector3.Zero;
        cleanIllumination = Vector3.Zero;
        foreach( IlluminatedElement e in ig.SurfaceElements )
        {
          normal = GetNormal( e.Position );
          // Passing the element-specific normal, rather than a fixed one, lets each element see
          // the side of the cylinder that faces it.
          s = radiosity.ViewFactor( e, Position, normal, null );
          cleanIllumination += e.CleanIllumination.Product( s );
          illumination += e.Illumination.Product( s );
        }
        ReflectedIllumination += illumination.Product( ig.Material.ReflectanceSpectrum ).Product( ig.ReductionFactor );
        CleanReflectedIllumination += cleanIllumination.Product( ig.Material.ReflectanceSpectrum );
      }
      // A final factor in [0,1] replaces the per-geometry reduced sum with the clean sum scaled by
      // it; outside that range, e.g. -1, the per-geometry ReductionFactor products are kept.
      if( FinalReductionFactor >= 0.0 && FinalReductionFactor <= 1.0 )
      {
        ReflectedIllumination = CleanReflectedIllumination * FinalReductionFactor;
      }
      // The division by pi comes after the reduction step, so a factor of 0.5 still gives exactly
      // half the clean value.
      CleanReflectedIllumination /= AngleHelper.PI;
      ReflectedIllumination /= AngleHelper.PI;
    }

    public override void UpdateDirectIllumination( Radiosity radiosity )
    {
      double direct = 0.0;
      double illuminance = 0.0;
      double sqrDistance;
      LuminescentGeometry.SurfaceLevel sl;
      double illum;
      Vector3 normal;
      foreach( LuminescentGeometry lg in radiosity.LuminescentGeometries )
      {
        sqrDistance = lg.BoundingBox.Position.DistanceSquared( Position );
        sl = lg.SurfaceElements( sqrDistance );
        illum = 0.0;
        foreach( LuminescentElement se in sl.SurfaceElements )
        {
          normal = GetNormal( se.Position );
          illum += radiosity.CleanLightIlluminance( lg, se, Position, normal );
        }
        illuminance += illum;
        direct += illum * lg.ReductionFactor;
      }
      CleanDirectIllumination = illuminance / AngleHelper.PI;
      DirectIllumination = direct / AngleHelper.PI;
    }

    private Vector3 GetNormal( Vector3 sourcePosition )
    {
      Vector3 incident;
      Vector3 normal;
      incident = ( Position - sourcePosition ).Normalized;
      // The double cross product keeps only the part of the incident direction that is
      // perpendicular to the axis, reversed. With axis (0,0,1), point (1,0,1) and a source at the
      // origin, incident is (1,0,1)/√2 and the normal becomes (-1,0,0), pointing horizontally back
      // toward the source.
      normal = incident.CrossProduct( AxisDirection ).CrossProduct( AxisDirection ).Normalized;
      if( normal.DotProduct( -incident ) < 0.0 )
      {
        normal = -normal;
      }
      return normal;
    }
  }
}
