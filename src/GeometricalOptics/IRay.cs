/*
 * Describes a ray as a path line with a tolerance that is thrown into a scene to get a node-typed
 * intersection.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Lighting.GeometricalOptics
{
	public interface IRay
	{
		ILine<Vector3> Path { get; }
		double Tolerance { get; }
		IRayIntersection<N> Throw<N>(ISceneNode<Vector3> scene) where N : ISceneNode<Vector3>;
	}
}
