/*
 * Reports where a thrown ray meets the scene: hit point, surface normal and node.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Lighting.Materials;
using LorsaRa.Modelling.Scene.Nodes;
namespace LorsaRa.Lighting.GeometricalOptics
{
	public interface IRayIntersection<N> where N : ISceneNode<Vector3>
	{
		Vector3 Point { get; }
		Vector3 Normal { get; }
		N Node { get; }
	}
}
