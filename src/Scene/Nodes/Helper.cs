/*
 * Attaches lighting data to geometry nodes through three registered dynamic properties: an
 * illuminated polygon mesh, a luminous characteristic function of two doubles and a luminous flux.
 * Each getter reads its property with Value<T>, and each setter writes it through the node's DP
 * indexer. IlluminationMaterial works on any scene node and returns its material only when it is a
 * lighting material.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Math.Functions;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
namespace LorsaRa.Lighting.Scene.Nodes
{
	public static class Helper
	{
		public static readonly DynamicProperty IlluminatedMeshProperty = DynamicProperty.Register<PolygonMesh>("IlluminatedMesh", typeof(DynamicProperties));
		public static readonly DynamicProperty LuminousCharacteristicProperty = DynamicProperty.Register<IFunction2<double, double>>("LuminousCharacteristic", typeof(DynamicProperties));
		/// <summary>
		/// Registered with a default of 0.0, while the other two properties get no default here.
		/// </summary>
		public static readonly DynamicProperty LuminousFluxProperty = DynamicProperty.Register("LuminousFlux", typeof(DynamicProperties), 0.0);

		/// <summary>
		/// Runs before any static member of the class is first used, so the flag below is set
		/// before these extension methods run.
		/// </summary>
		static Helper()
		{
			// Only this property has ShouldCloneValue turned off; the mesh and flux properties
			// keep their registered setting.
			LuminousCharacteristicProperty.ShouldCloneValue = false;
		}

		public static PolygonMesh IlluminatedMesh(this IGeometryNode<Vector3> geometryNode)
		{
			return geometryNode.Value<PolygonMesh>(IlluminatedMeshProperty);
		}

		public static void SetIlluminatedMesh(this IGeometryNode<Vector3> geometryNode, PolygonMesh illuminatedMesh)
		{
			geometryNode.DP[IlluminatedMeshProperty] = illuminatedMesh;
		}

		public static IFunction2<double, double> LuminousCharacteristic(this IGeometryNode<Vector3> geometryNode)
		{
			return geometryNode.Value<IFunction2<double, double>>(LuminousCharacteristicProperty);
		}

		public static void SetLuminousCharacteristic(this IGeometryNode<Vector3> geometryNode, IFunction2<double, double> luminousCharacteristic)
		{
			geometryNode.DP[LuminousCharacteristicProperty] = luminousCharacteristic;
		}

		public static double LuminousFlux(this IGeometryNode<Vector3> geometryNode)
		{
			return geometryNode.Value<double>(LuminousFluxProperty);
		}

		public static void SetLuminousFlux(this IGeometryNode<Vector3> geometryNode, double luminousFlux)
		{
			geometryNode.DP[LuminousFluxProperty] = luminousFlux;
		}

		public static IIlluminationMaterial IlluminationMaterial(this ISceneNode<Vector3> sceneNode)
		{
			// Gives null both when the node is not a geometry node and when its material does not
			// implement IIlluminationMaterial, because the as-cast yields null.
			if (sceneNode is IGeometryNode<Vector3>)
				return (sceneNode as IGeometryNode<Vector3>).Material as IIlluminationMaterial;
			return null;
		}
	}
}
