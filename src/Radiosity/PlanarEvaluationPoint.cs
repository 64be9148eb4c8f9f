/*
 * Evaluates illumination at a point on a surface with one fixed normal, and provides scene helpers
 * that turn geometry nodes into the illuminated and luminescent inputs of a radiosity pass. The
 * update methods pass the point itself to the Radiosity object's ViewFactor and
 * CleanLightIlluminance, so the stored Normal decides the result, and values are not divided by pi
 * here. Serialize writes Normal after the base fields. The nested Activator reads Normal back
 * under the same key after base.FillProperties. The helpers filter nodes by a predicate and by a
 * material or luminous characteristic, meshing the illuminated nodes and storing each mesh on its
 * node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.XML;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Math.Functions;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Lighting.Scene.Nodes;

namespace LorsaRa.Lighting.Radiosity
{
  /// <summary>
  /// Class to evaluate the radiosity on horizontal or 2-dimensional areas.
  /// </summary>
  public class PlanarEvaluationPoint : EvaluationPoint, IPlanarEvaluationPoint
  {
    private Vector3 _normal;

    public PlanarEvaluationPoint( ISceneNode<Vector3> node, Vector3 position, Vector3 normal, double finalReductionFactor )
      : base( node, position, finalReductionFactor )
    {
      _normal = normal;
    }

    /// <summary>
    /// Used only by Activator.CreateObject; the fields stay default until FillProperties runs.
    /// </summary>
    private PlanarEvaluationPoint()
    {
    }

    /// <summary>
    /// The normal vector.
    /// </summary>
    public Vector3 Normal
    {
      get
      {
        return _normal;
      }
    }

    public override void UpdateReflectedIllumination( Radiosity radiosity )
    {
      ReflectedIllumination = Vector3.Zero;
      CleanReflectedIllumination = Vector3.Zero;
      Vector3 illumination, cleanIllumination;
      double s;
      foreach( IlluminatedGeometry ig in radiosity.IlluminatedGeometries )
      {
        illumination = Vector3.Zero;
        cleanIllumination = Vector3.Zero;
        foreach( IlluminatedElement e in ig.SurfaceElements )
        {
          s = radiosity.ViewFactor( e, this );
          // Elements with a view factor at or below 1e-20, including zero and negative values, are
          // skipped.
          if( s > 1e-20 )
          {
            cleanIllumination += e.CleanIllumination.Product( s );
            illumination += e.Illumination.Product( s );
          }
        }
        ReflectedIllumination += illumination.Product( ig.Material.ReflectanceSpectrum ).Product( ig.ReductionFactor );
        CleanReflectedIllumination += cleanIllumination.Product( ig.Material.ReflectanceSpectrum );
      }
      // When the final factor lies in [0,1], the reduced result becomes the clean sum scaled by
      // it, overriding the per-geometry ReductionFactor products; e.g. clean (2,2,2) with 0.25
      // gives (0.5,0.5,0.5). Otherwise those products stand.
      if( FinalReductionFactor >= 0.0 && FinalReductionFactor <= 1.0 )
      {
        ReflectedIllumination = CleanReflectedIllumination * FinalReductionFactor;
      }
    }

    public override void UpdateDirectIllumination( Radiosity radiosity )
    {
      double direct = 0.0;
      double illuminance = 0.0;
      double sqrDistance;
      LuminescentGeometry.SurfaceLevel sl;
      double illum;
      foreach( LuminescentGeometry lg in radiosity.LuminescentGeometries )
      {
        // The squared distance from the bounding box position to this point is handed to
        // lg.SurfaceElements, which picks the element set summed below.
        sqrDistance = lg.BoundingBox.Position.DistanceSquared( Position );
        sl = lg.SurfaceElements( sqrDistance );
        illum = 0.0;
        foreach( LuminescentElement se in sl.SurfaceElements )
        {
          illum += radiosity.CleanLightIlluminance( lg, se, this );
        }
        illuminance += illum;
        // The clean sum ignores ReductionFactor, while the reduced sum applies it per light
        // geometry, so a factor of 0.8 on an illum of 10 adds 8.
        direct += illum * lg.ReductionFactor;
      }
      // The scalar totals are copied into all three components.
      DirectIllumination = new Vector3( direct, direct, direct );
      CleanDirectIllumination = new Vector3( illuminance, illuminance, illuminance );
    }

    public override void Serialize( ISerializationData data )
    {
      base.Serialize( data );
      data.AddValueType( Normal, "Normal" );
    }

    /// <summary>
    /// Hides the base Activator; deserialization must use this type so that the private constructor
    /// runs and Normal is restored.
    /// </summary>
    public new class Activator : EvaluationPoint.Activator
    {
      #region IObjectActivator Member

      public override object CreateObject( IDeserializationData data )
      {
        return new PlanarEvaluationPoint();
      }
      public override void FillProperties( IDeserializationData data, object item )
      {
        // Base fields are filled first; a missing Normal falls back to a default Vector3.
        base.FillProperties( data, item );
        ( item as PlanarEvaluationPoint )._normal = data.GetPropertyValue( "Normal", new Vector3() );
      }

      #endregion
    }
  }

  public static class Helper
  {
    public static IEnumerable<IlluminatedGeometry> IlluminatedGeometries( this ISceneNode<Vector3> root, ISurfaceMeshParameters<Vector3> meshParameters, Func<ISceneNode<Vector3>, bool> predicate )
    {
      // A null predicate accepts every node.
      if( predicate == null )
      {
        predicate = x => true;
      }
      List<IGeometryNode<Vector3>> nodes = root.ThisAndAllChildren().OfType<IGeometryNode<Vector3>>().Where( gn => predicate( gn ) && gn.IlluminationMaterial() != null ).ToList();
      //Mesh the relevant objects
      List<PolygonMesh> meshes = new List<PolygonMesh>( nodes.Count );
      // All selected nodes are meshed before the first result is yielded. Any node whose Geometry
      // cannot be meshed aborts enumeration with an exception. Each new enumeration meshes again
      // and stores the mesh on the node via SetIlluminatedMesh.
      foreach( IGeometryNode<Vector3> gn in nodes )
      {
        IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> meshableNode = gn.Geometry as IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>;
        if( meshableNode != null )
        {
          PolygonMesh mesh = meshableNode.ToPolygons( meshParameters );
          meshes.Add( mesh );
          gn.SetIlluminatedMesh( mesh );
        }
        else
        {
          throw new Exception( "Unable to mesh node." );
        }
      }

      // meshes and nodes share indices, so the i-th mesh belongs to the i-th node.
      for( int i = 0; i < nodes.Count; i++ )
      {
        PolygonMesh currentMesh = meshes[ i ];
        IGeometryNode<Vector3> currentNode = nodes[ i ];
        yield return new IlluminatedGeometry( currentMesh, currentNode, 1.0, 1.0 );
      }
    }
    public static IEnumerable<LuminescentGeometry> LuminescentGeometries( this ISceneNode<Vector3> root, ISurfaceMeshParameters<Vector3> meshParameters, Func<ISceneNode<Vector3>, bool> predicate )
    {
      if( predicate == null )
      {
        predicate = x => true;
      }
      List<IGeometryNode<Vector3>> nodes = root.ThisAndAllChildren().OfType<IGeometryNode<Vector3>>().Where( gn => predicate( gn ) && gn.LuminousCharacteristic() != null ).ToList();
      for( int i = 0; i < nodes.Count; i++ )
      {
        IGeometryNode<Vector3> currentNode = nodes[ i ];
        IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> meshableNode = currentNode.Geometry as IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>;
        IFunction2<double, double> luminousCharacteristic = currentNode.LuminousCharacteristic();
        // The node's luminous flux is divided by 1000 to give the intensity correction, e.g. 2500
        // becomes 2.5.
        double luminousIntensityCorrection = currentNode.LuminousFlux() / 1000.0;
        // No ToPolygons call is made here; the geometry is passed on through ToEnumerable, and
        // results are produced lazily, one node at a time.
        yield return new LuminescentGeometry( meshableNode.ToEnumerable(), currentNode, luminousCharacteristic, luminousIntensityCorrection, new double[] { 1.0 }, 1.0, 10.0 );
      }
    }
  }
}
