/*
 * Immutable value for one ray hit: the hit point, the surface normal there and the node that was
 * hit. Ray.Throw returns it as the interface IRayIntersection, which boxes it, so callers can test
 * the result for null to detect a miss.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Lighting.GeometricalOptics
{
    public struct RayIntersection<N> : IRayIntersection<N>
        where N : ISceneNode<Vector3>
    {
        private N _node;
        private Vector3 _normal;
        private Vector3 _point;

        public RayIntersection(Vector3 point, Vector3 normal, N node)
        {
            this._point = point;
            this._normal = normal;
            this._node = node;
        }

        public Vector3 Point
        {
            get { return this._point; }
        }

        public Vector3 Normal
        {
            get { return this._normal; }
        }

        public N Node
        {
            get { return this._node; }
        }
    }
}
