using System;
using LorsaRa.Common.XML;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Common.Collections;
using LorsaRa.Math.Functions;
using LorsaRa.Lighting.Scene.Nodes;

namespace LorsaRa.Lighting.Radiosity
{
  /// <summary>
  /// Base class for points where the radiosity equation is evaluated.
  /// </summary>
  [Serializable]
  public abstract class EvaluationPoint : IEvaluationPoint, ISerializable
  {
    private ISceneNode<Vector3> _node;
    private double _finalReductionFactor;

    /// <summary>
    /// Constructs a new evaluation point at the given position. The given node will be searched for illuminated geometries.
    /// </summary>
    protected EvaluationPoint( ISceneNode<Vector3> node, Vector3 position, double finalReductionFactor )
    {
      _node = node;
      Position = position;
      _finalReductionFactor = finalReductionFactor;
    }

    /// <summary>
    /// Constructs a new evaluation point.
    /// </summary>
    protected EvaluationPoint()
    {
    }

    ///<summary>
    /// The node which is tested for illuminated surfaces.
    ///</summary>
    public ISceneNode<Vector3> Node
    {
      get { return _node; }
    }

    /// <summary>
    /// Updates the direct illumination for this evaluation point.
    /// </summary>
    public abstract void UpdateDirectIllumination( Radiosity radiosity );
    /// <summary>
    /// Updates the reflected illumination for this evaluation point.
    /// </summary>
    public abstract void UpdateReflectedIllumination( Radiosity radiosity );

    /// <summary>
    /// The position.
    /// </summary>
    public Vector3 Position
    {
      get;
      set;
    }
    /// <summary>
    /// The direct illumination.
    /// </summary>
    public Vector3 DirectIllumination
    {
      get;
      set;
    }
    /// <summary>
    /// The reflected illumination.
    /// </summary>
    public Vector3 ReflectedIllumination
    {
      get;
      set;
    }
    /// <summary>
    /// The direct hemispheric illumination.
    /// </summary>
    public Vector3 CleanDirectIllumination
    {
      get;
      set;
    }
    /// <summary>
    /// The reflected hemispheric illumination.
    /// </summary>
    public Vector3 CleanReflectedIllumination
    {
      get;
      set;
    }
    
    /// <summary>
    /// The overall illumination.
    /// </summary>
    public Vector3 Illumination
    {
      // Sum of the components that include reduction factors; CleanIllumination is the same sum
      // without them.
      get { return DirectIllumination + ReflectedIllumination; }
    }
    /// <summary>
    /// The overall hemispheric illumination.
    /// </summary>
    public Vector3 CleanIllumination
    {
      get { return CleanDirectIllumination + CleanReflectedIllumination; }
    }
    /// <summary>
    /// The final reduction factor.
    /// </summary>
    public double FinalReductionFactor
    {
      get
      {
        return _finalReductionFactor;
      }
    }

    /// <summary>
    /// Clears the illumination. This method sets <see cref="DirectIllumination"/> and <see cref="ReflectedIllumination"/> to zero vectors.
    /// </summary>
    public void ClearIlluminationValues()
    {
      DirectIllumination = Vector3.Zero;
      ReflectedIllumination = Vector3.Zero;
      CleanDirectIllumination = Vector3.Zero;
      CleanReflectedIllumination = Vector3.Zero;
    }
    public virtual void Serialize( ISerializationData data )
    {
      // The serialized property names must match the keys read back in Activator.FillProperties;
      // renaming one side silently loads the default instead.
      data.AddReferenceType<ISceneNode<Vector3>>( _node, "Node" );
      data.AddValueType( Position, "Position" );
      data.AddValueType( DirectIllumination, "DirectIllumination" );
      data.AddValueType( ReflectedIllumination, "ReflectedIllumination" );
      data.AddValueType( CleanDirectIllumination, "CleanDirectIllumination" );
      data.AddValueType( CleanReflectedIllumination, "CleanReflectedIllumination" );
      data.AddValueType( FinalReductionFactor, "FinalReductionFactor" );
    }

    /// <summary>
    /// Base for deserialization activators: a subclass creates an empty instance and this class
    /// fills the shared fields, so a subclass must call base.FillProperties before setting its own
    /// fields.
    /// </summary>
    public abstract class Activator : IObjectActivator
    {
      #region IObjectActivator Member

      public abstract object CreateObject( IDeserializationData data );
      public bool CanFillProperties
      {
        get { return true; }
      }
      public virtual void FillProperties( IDeserializationData data, object item )
      {
        EvaluationPoint ep = item as EvaluationPoint;
        // Missing properties fall back to defaults: a null node, zero vectors, and a reduction
        // factor of 0.0.
        ep._node = data.GetPropertyValue( "Node", (ISceneNode<Vector3>)null );
        ep.Position = data.GetPropertyValue( "Position", new Vector3() );
        ep.DirectIllumination = data.GetPropertyValue( "DirectIllumination", new Vector3() );
        ep.ReflectedIllumination = data.GetPropertyValue( "ReflectedIllumination", new Vector3() );
        ep.CleanDirectIllumination = data.GetPropertyValue( "CleanDirectIllumination", new Vector3() );
        ep.CleanReflectedIllumination = data.GetPropertyValue( "CleanReflectedIllumination", new Vector3() );
        // A stored factor of 0.0 lies inside the range 0 to 1 that the update methods test, so an
        // absent value yields zero reflected illumination after the next update.
        ep._finalReductionFactor = data.GetPropertyValue( "FinalReductionFactor", 0.0 );
      }

      #endregion
    }
  }
}
