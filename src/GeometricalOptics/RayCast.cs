/*
 * Non-recursive traversal: one ray is thrown into the scene, and the result is the material colour
 * of the node it hits, or the background colour when it hits nothing.
 */
using System;
using LorsaRa.Common.Colors;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Lighting.GeometricalOptics
{
    public abstract class RayCast<N> : RayTraversal<N>
        where N : ISceneNode<Math.LinearAlgebra.Vector3>
    {
        public RayCast(ISceneNode<Math.LinearAlgebra.Vector3> scene)
            : base(scene)
        {
        }

        public override ColorScRGB Traverse(IRay primaryRay)
        {
            var intersection = primaryRay.Throw<N>(this.Scene);
            if (intersection != null)
            {
                return this.ColorFromIntersection(intersection);
            }

            return this.BackgroundColor;
        }
    }
}
