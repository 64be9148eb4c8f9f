/*
 * A ray is a directed line plus a tolerance. Throw asks the scene for the nodes the line crosses,
 * keeps only nodes of type N, and returns the hit nearest the ray's start as a RayIntersection, or
 * null when nothing of type N is hit.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Lighting.GeometricalOptics
{
    public class Ray : IRay
    {
        private ILine<Vector3> _path;
        private double _tolerance;

        public Ray(Vector3 origin, Vector3 direction, double tolerance = 1.0E-06)
        {
            this._path = new Line(origin, direction, true);
            this._tolerance = tolerance;
        }

        public Ray(ILine<Vector3> path, double tolerance = 1.0E-06)
        {
            this._path = path;
            this._tolerance = tolerance;
        }

        public IRayIntersection<N> Throw<N>(ISceneNode<Vector3> scene)
            where N : ISceneNode<Vector3>
        {
            // The filter admits only nodes of type N, so hits on other kinds of node are never
            // gathered.
            var allHits = new List<Tuple<ISceneNode<Vector3>, IPointIntersection<Vector3>>>(scene.IntersectedNodes(this.Path, this.Tolerance, true, delegate(ILineIntersectable<Vector3> p)
            {
                return p is N;
            }));

            if (allHits.Count > 0)
            {
                // With several hits, the one nearest the path's start wins, because that is the
                // surface the ray reaches first.
                var closest = allHits.ClosestNode(this.Path.Start);
                // The cast to N relies on the filter above having admitted only N nodes.
                return new RayIntersection<N>(
                    closest.Item2.Point, closest.Item2.Normal, (N)closest.Item1);
            }
            else
                return null;
        }

        public ILine<Vector3> Path
        {
            get { return this._path; }
        }

        public double Tolerance
        {
            get { return this._tolerance; }
        }
    }
}
