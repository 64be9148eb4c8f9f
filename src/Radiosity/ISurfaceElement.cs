/*
 * Describes a surface patch by its area, normal and position.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Lighting.Radiosity
{
	public interface ISurfaceElement
	{
		double Area { get; }
		Vector3 Normal { get; }
		Vector3 Position { get; }
	}
}
