/*
 * Binds the ray caster to geometry nodes, so cast rays stop only at geometry nodes and take their
 * material colour.
 */
using System;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Lighting.GeometricalOptics
{
    public class IlluminatedRayCast : RayCast<IGeometryNode<Math.LinearAlgebra.Vector3>>
    {
        public IlluminatedRayCast(ISceneNode<Math.LinearAlgebra.Vector3> scene)
            : base(scene)
        {
        }
    }
}
