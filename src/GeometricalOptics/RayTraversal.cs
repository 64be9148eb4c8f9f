/*
 * Base for all traversal strategies: it holds the scene, a settable background colour for rays
 * that miss, and the shared rule that turns a hit into a colour. Subclasses implement Traverse,
 * which maps one ray to one colour.
 */
using LorsaRa.Common.Colors;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Lighting.Scene.Nodes;

namespace LorsaRa.Lighting.GeometricalOptics
{
    public abstract class RayTraversal<N> : IRayTraversal<N>
        where N : ISceneNode<Vector3>
    {
        protected ISceneNode<Vector3> _scene;

        public RayTraversal(ISceneNode<Vector3> scene)
        {
            _scene = scene;
        }

        public ISceneNode<Vector3> Scene
        {
            get
            {
                return _scene;
            }
        }

        /// <summary>
        /// Until set, this is the default ColorScRGB value.
        /// </summary>
        public ColorScRGB BackgroundColor
        {
            get;
            set;
        }

        /// <summary>
        /// A node without an illumination material yields a default-constructed colour, not the
        /// background colour.
        /// </summary>
        protected ColorScRGB ColorFromIntersection(IRayIntersection<N> intersection)
        {
            var illuminationMaterial = intersection.Node.IlluminationMaterial();
            if (illuminationMaterial != null)
                return illuminationMaterial.Color;
            else
                return new ColorScRGB();
        }

        public abstract ColorScRGB Traverse(IRay primaryRay);
    }
}
