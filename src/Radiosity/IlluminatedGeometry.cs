/*
 * Wraps a polygon mesh and its scene geometry node so that each mesh face carries one illuminated
 * surface element. SurfaceElements builds these elements lazily: it measures each face in global
 * coordinates and moves the element's position onto the node's surface by casting a ray.
 * ApplyToMesh writes the element illumination back into the mesh's "Illumination" face and point
 * channels. Smooth reads those point values and subdivides faces whose corners differ too much,
 * using SplitPolygon. Both keep mesh child i paired with surface element i. The nested Activator
 * restores instances in two phases: it builds the object first and then fills in the saved
 * elements.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Common.Collections;
using LorsaRa.Lighting.Materials;

using MML = LorsaRa.Math.LinearAlgebra;
using MMLG = LorsaRa.Math.LinearAlgebra.Geometry;
using MMLGD3 = LorsaRa.Math.LinearAlgebra.Geometry.D3;
using GN = LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Lighting.Radiosity
{
  public class IlluminatedGeometry : LorsaRa.Common.XML.ISerializable
  {
    /// <summary>
    /// True when the node's geometry is not convex. It is computed in the constructor and is not
    /// serialized, so it is recomputed after loading.
    /// </summary>
    private bool _selfIntersect;

    private MMLGD3.PolygonMesh _mesh;

    private GN.IGeometryNode<Vector3> _node;

    /// <summary>
    /// Element i belongs to mesh child i, and Smooth, SplitPolygon and ApplyToMesh index both lists
    /// with the same number. The list is null until SurfaceElements is first read or FillProperties
    /// sets it, and Smooth and ApplyToMesh need it to be set.
    /// </summary>
    private IList<IlluminatedElement> _surfaceElements;

    private double _reductionFactor;
    
    private double _finalReductionFactor;

    public IlluminatedGeometry(MMLGD3.PolygonMesh mesh, GN.IGeometryNode<Vector3> node, double reductionFactor, double finalReductionFactor)
    {
      _selfIntersect = !LorsaRa.Modelling.Geometry.Helper.IsConvex(node.Geometry);

      _mesh = mesh;

      _node = node;
      _surfaceElements = null;
      _reductionFactor = reductionFactor;
      _finalReductionFactor = finalReductionFactor;
    }

    /// <summary>
    /// Unterteilt Flächen mit grosser Differenz der Beleuchtungswerte und liefert die neu entstandenen Oberflächenelemente.
    /// </summary>
    public IEnumerable<IlluminatedElement> Smooth(double maxDifference)
    {
      // As an iterator, this body does nothing until the result is enumerated, not even the
      // splitting. Elements are added to _surfaceElements one at a time as they are yielded. The
      // values read here are the per-point averages that ApplyToMesh writes.
      var illuminationChannel = _mesh.PointsChannel<Vector3>("Illumination");
      
      Func<int, double> componentSum = x => illuminationChannel.Data[x].SumComponent();

      var removedLines = new List<MMLG.IndexLine>();

      int countNewElements = 0;
      // Runs from the last element down: SplitPolygon removes entry i and appends the new faces,
      // so the faces still to be looked at keep their indices.
      for (int i = _surfaceElements.Count - 1; i >= 0; i--)
      {
        MMLG.IndexPolygon index = _mesh.ChildrenIndexes[i];
        var illuminationComponentSums = index.Select(componentSum).ToArray();
        var max = illuminationComponentSums.Max();
        var min = illuminationComponentSums.Min();
        // The threshold is three times maxDifference. With maxDifference 0.1 and corner sums 0.2,
        // 0.35 and 0.6, the spread is 0.4, which is more than 0.3, so the face is split.
        if (max - min > 3 * maxDifference)
        {
          countNewElements +=  SplitPolygon(i, removedLines);
        }
      }

      // Because of the toggling in SplitPolygon, a line still in this list was split on one side
      // only, and the neighbouring face still runs straight along it. The point at the edge's
      // midpoint is inserted between the two corners, but only if such a point exists. Triangle
      // splits add no edge midpoints.
      foreach (MMLG.IndexLine removedLine in removedLines)
      {
        foreach (var index in _mesh.ChildrenIndexes)
        {
          // Each corner forms an edge with the next corner, and the last corner forms one with the
          // first because indexB wraps to 0.
          for (int i = index.Data.Count - 1; i >= 0; i--)
          {
            int indexA = i;
            int indexB = i + 1;
            if (indexB >= index.Data.Count)
              indexB = 0;
            MMLG.IndexLine il = new MMLG.IndexLine(index.Data[indexA], index.Data[indexB]);
            if (removedLine.Equals(il))
            {
              Vector3 a = _mesh.Points[il.Index1];
              Vector3 b = _mesh.Points[il.Index2];
              Vector3 middle = (a + b) / 2;
              var middleIndex = _mesh.Points.IndexOf(middle);
              if (middleIndex >= 0)
              {
                index.Data.Insert(indexB, middleIndex);
              }
            }
          }
        }
      }

      MMLGD3.Polygon polygon;

      // The mesh transformation is combined with the node's global transformation so that new
      // faces are measured in global coordinates, the same way SurfaceElements measures them.
      // Either transformation may be null.
      ITransformation<Vector3, double> meshToGlobalTransformation = _mesh.Transformation;
      if (meshToGlobalTransformation != null)
      {
        meshToGlobalTransformation.Append(Node.GlobalTransformation);
      }
      else
      {
        meshToGlobalTransformation = Node.GlobalTransformation;
      }

      // SplitPolygon appends the new faces at the end, so the last countNewElements children are
      // the faces created above.
      var firstNewChildIndex = _mesh.ChildrenIndexes.Count - countNewElements;

      for(int indexPolygonIndex = firstNewChildIndex; indexPolygonIndex < _mesh.ChildrenIndexes.Count; indexPolygonIndex++)
      {
        // für diese Polygone als einzige Mehrfarbige Oberflächenberechnen und An deren Oberflächenelementen koppeln.

        MMLG.IndexPolygon indexPolygon = _mesh.ChildrenIndexes[indexPolygonIndex];

        var indexPolygonPoints = indexPolygon.GetValues(_mesh.Points).ToArray();

        if (meshToGlobalTransformation != null)
          MML.Helper.TransformPoints(indexPolygonPoints, meshToGlobalTransformation);
        
        polygon = new MMLGD3.Polygon(indexPolygonPoints);
        // A degenerate face is dropped. Decrementing the index keeps the loop on the child that
        // moves into its slot. The face is removed before any element is added for it, so the
        // pairing holds.
        if (polygon.IsValid == false)
        {
          _mesh.RemoveChild(indexPolygonIndex--);
          continue;
        }

        // für das Polygon wird mehrfarbige Polygone Berechnet
        IlluminatedElement illuminatedElement = new IlluminatedElement(
          polygon.Area, polygon.Middle, polygon.Plane.Normal, this);

        // Middle auf die Geometrieknotenverschiebung verschieben
        MMLGD3.Line line = new MMLGD3.Line(illuminatedElement.Position, illuminatedElement.Normal);
        if (Node.GlobalTransformation != null)
        {
          line.Transform(Node.InverseGlobalTransformation);
        }

        // The ray from the face middle along its normal is taken into node space. Only hits whose
        // surface normal points along the ray are kept, and the hit nearest the ray start becomes
        // the position, mapped back to global space. If there is no hit, the element keeps the
        // polygon middle.
        var pointIntersections = Node.Geometry.IntersectionPoints(line).Where(
           i =>
             i.Normal.DotProduct(line.Direction) > 0
        );

        if(pointIntersections.Any())
        {
          Vector3 position = pointIntersections.Select(i => i.Point).ToArray().ClosestTo(line.Start);

          if (Node.GlobalTransformation != null)
            // Objektknoten wird auf die neue Position(Verschiebung) verschoben.
            Node.GlobalTransformation.TransformPoint(ref position);

          illuminatedElement.Position = position;
        }
        
        _surfaceElements.Add(illuminatedElement);

        yield return illuminatedElement;
      }
    }

    /// <summary>
    /// Trennt Polygone in mehrere Polygone.
    /// 
    /// Also Drei/Vier Punkte-Polygon in drei/vier Polygone.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="removedLines"></param>
    /// <returns>Anzahl neuer Polygone</returns>
    private int SplitPolygon(int index, IList<MMLG.IndexLine> removedLines)
    {
      // _mesh[index] gives the geometric polygon, with point positions, that matches the index
      // polygon. Faces with other than three or four corners are left untouched, and 0 is returned
      // for them.
      MMLG.IndexPolygon indexPolygon = _mesh.ChildrenIndexes[index];
      MMLGD3.Polygon polygon = _mesh[index];
      
      int countNewIlluminatedElements = 0;
      int countNewMeshPoints = 0;
      if (polygon.Points.Count == 3)
      {
        // ein Polygon kann einen Punkt in die Mitte setzen.
        // es ergeben sich drei neue Polygone mit 4 Punkten.
        int i = _mesh.Points.Count;
        // The index of the center point is taken before it is appended. Each new triangle joins
        // one original edge to the center.
        _mesh.Points.Add(polygon.Middle);

        _mesh.Add(false, indexPolygon.Data[0], indexPolygon.Data[1], i);
        _mesh.Add(false, indexPolygon.Data[1], indexPolygon.Data[2], i);
        _mesh.Add(false, indexPolygon.Data[2], indexPolygon.Data[0], i);

        var line1 = new MMLG.IndexLine(indexPolygon.Data[0], indexPolygon.Data[1]);
        var line2 = new MMLG.IndexLine(indexPolygon.Data[1], indexPolygon.Data[2]);
        var line3 = new MMLG.IndexLine(indexPolygon.Data[2], indexPolygon.Data[0]);

        // Toggling adds an edge the first time it is split and removes it when the neighbour on
        // the other side splits it too. The list therefore ends up holding only edges that were
        // split on one side.
        if (removedLines.Remove(line1) == false)
        {
          removedLines.Add(line1);
        }
        if (removedLines.Remove(line2) == false)
        {
          removedLines.Add(line2);
        }
        if (removedLines.Remove(line3) == false)
        {
          removedLines.Add(line3);
        }
        countNewIlluminatedElements = 3;
        countNewMeshPoints = 1;
      }
      else if (polygon.Points.Count == 4)
      {
        // ein Polygon erhält einen Punkt in der Mitte der Fläche und je einen in der Mitte jeder Kante.
        // es ergeben sich vier neue Polygone mit 9 Punkte.
        int pointsCount = _mesh.Points.Count;
        // A midpoint already present in the mesh is reused rather than added again, so a quad and
        // a neighbour that was split earlier share their edge midpoint.
        int index1 = _mesh.Points.AddNotContainedAndFindIndex((polygon.Points[0] + polygon.Points[1]) / 2);
        int index2 = _mesh.Points.AddNotContainedAndFindIndex((polygon.Points[1] + polygon.Points[2]) / 2);
        int index3 = _mesh.Points.AddNotContainedAndFindIndex((polygon.Points[2] + polygon.Points[3]) / 2);
        int index4 = _mesh.Points.AddNotContainedAndFindIndex((polygon.Points[3] + polygon.Points[0]) / 2);
        int middle = _mesh.Points.AddNotContainedAndFindIndex(polygon.Middle);

        // Each sub-quad runs from the previous edge's midpoint through one original corner and the
        // next edge's midpoint to the center.
        _mesh.Add(false, index4, indexPolygon.Data[0], index1, middle);
        _mesh.Add(false, index1, indexPolygon.Data[1], index2, middle);
        _mesh.Add(false, index2, indexPolygon.Data[2], index3, middle);
        _mesh.Add(false, index3, indexPolygon.Data[3], index4, middle);

        var line1 = new MMLG.IndexLine(indexPolygon.Data[0], indexPolygon.Data[1]);
        var line2 = new MMLG.IndexLine(indexPolygon.Data[1], indexPolygon.Data[2]);
        var line3 = new MMLG.IndexLine(indexPolygon.Data[2], indexPolygon.Data[3]);
        var line4 = new MMLG.IndexLine(indexPolygon.Data[3], indexPolygon.Data[0]);
        
        if(removedLines.Remove(line1, (x, y) => x.Equals(y)) == false)
        {
          removedLines.Add(line1);
        }
        if(removedLines.Remove(line2, (x, y) => x.Equals(y)) == false)
        {
          removedLines.Add(line2);
        }
        if(removedLines.Remove(line3, (x, y) => x.Equals(y)) == false)
        {
          removedLines.Add(line3);
        }
        if(removedLines.Remove(line4, (x, y) => x.Equals(y)) == false)
        {
          removedLines.Add(line4);
        }
        countNewIlluminatedElements = 4;
        // A midpoint shared with a neighbour split before is found again, not added.
        countNewMeshPoints = _mesh.Points.Count - pointsCount;
      }
      else
      {
        return 0;
      }

      // Each new face inherits the parent's face channel values. This happens before RemoveChild,
      // while item[index] still refers to the parent.
      if(_mesh.ChildrenChannels != null)
      foreach (var item in _mesh.ChildrenChannels)
      {
        for (var j = 0; j < countNewIlluminatedElements; j++)
        {
          item.Add(item[index]);
        }
      }
      // New points get default values so that every point channel keeps one entry per mesh point.
      // Smooth's componentSum indexes the channel by point.
      if (_mesh.PointsChannels != null)
        foreach (var item in _mesh.PointsChannels)
        {
          for (var j = 0; j < countNewMeshPoints; j++)
          {
            item.AddDefault();
          }
        }
      
      // The parent is removed last. The appended children shift down by one but stay at the end.
      // Removing the element at the same index keeps the child–element pairing.
      _mesh.RemoveChild(index);
      _surfaceElements.RemoveAt(index);

      return countNewIlluminatedElements;
    }

    public bool SelfIntersect
    {
      get { return _selfIntersect; }
    }

    public GN.IGeometryNode<Vector3> Node
    {
      get { return _node; }
    }

    public IEnumerable<IlluminatedElement> SurfaceElements
    {
      get
      {
        // Surface elements are built lazily on first access, one per valid polygon.
        if (_surfaceElements == null)
        {
          // The transformation is built the same way as in Smooth, so that elements are measured
          // in global coordinates.
          ITransformation<Vector3, double> meshToGlobalTransformation = _mesh.Transformation;
          if (meshToGlobalTransformation != null)
          {
            meshToGlobalTransformation.Append(Node.GlobalTransformation);
          }
          else
          {
            meshToGlobalTransformation = Node.GlobalTransformation;
          }

          IList<Vector3> points;
          // Without a transformation, the mesh's own point list is used directly. Otherwise a copy
          // is transformed, so the mesh points keep their own coordinates.
          if (meshToGlobalTransformation == null)
          {
            points = _mesh.Points;
          }
          else
          {
            points = _mesh.Points.ToArray();

            MML.Helper.TransformPoints(points, meshToGlobalTransformation);
          }

          _surfaceElements = new List<IlluminatedElement>(_mesh.ChildrenIndexes.Count);
          for (int i = 0; i < _mesh.ChildrenIndexes.Count; i++)
          {
            MMLG.IndexPolygon p = _mesh.ChildrenIndexes[i];
            MMLGD3.Polygon polygon = new MMLGD3.Polygon(p.GetValues(points).ToArray());
            // An invalid polygon gets no element and leaves the mesh, so child i stays paired with
            // element i.
            if (polygon.IsValid == false)
            {
              _mesh.RemoveChild(i--);
              continue;
            }

            IlluminatedElement illuminatedElement = new IlluminatedElement(
              polygon.Area, polygon.Middle, polygon.Plane.Normal, this);

            // Middle auf die Geometrieknotenverschiebung verschieben
            MMLGD3.Line line = new MMLGD3.Line(illuminatedElement.Position, illuminatedElement.Normal);
            if (Node.GlobalTransformation != null)
            {
              line.Transform(Node.InverseGlobalTransformation);
            }
            
            // This is the same surface projection as in Smooth. Only hits facing along the ray
            // count, and the nearest one wins.
            var pointIntersections = Node.Geometry.IntersectionPoints(line).Where(
               x => 
                 x.Normal.DotProduct(line.Direction) > 0
              );
            
            if(pointIntersections.Any())
            {
              Vector3 position = pointIntersections.Select(x => x.Point).ToArray().ClosestTo(line.Start);

              if (Node.GlobalTransformation != null)
                // Objektknoten wird auf die neue Position(Verschiebung) verschoben.
                Node.GlobalTransformation.TransformPoint(ref position);

              illuminatedElement.Position = position;
            }
            
            _surfaceElements.Add(illuminatedElement);
          }
        }
        return _surfaceElements;
      }
    }

    public double ReductionFactor
    {
      get { return _reductionFactor; }
    }

    public double FinalReductionFactor
    {
      get { return _finalReductionFactor; }
    }

    public LorsaRa.Common.Collections.IChannelAccess<string> ChildrenChannels
    {
      get { return _mesh.ChildrenChannels; }
    }

    public LorsaRa.Common.Collections.IChannelAccess<string> PointsChannels
    {
      get { return _mesh.PointsChannels; }
    }
    
    public IIlluminationMaterial Material
    {
      // This is null when the node's material does not implement IIlluminationMaterial.
      get { return Node.Material as IIlluminationMaterial; }
    }

    public void ClearIlluminationValues()
    {
      // Reading SurfaceElements builds the elements first if they do not exist yet.
      foreach (IlluminatedElement i in SurfaceElements)
      {
        i.ClearIlluminationValues();
      }
    }

    public void ApplyToMesh()
    {
      var pointsChannel = _mesh.PointsChannel<Vector3>("Illumination");
      Common.Collections.Channel<string, Vector3> childrenChannel = _mesh.ChildrenChannel<Vector3>("Illumination");
      // The face channel is cleared and then refilled with one value per surface element.
      if (childrenChannel != null)
      {
        childrenChannel.Data.Clear();
      }

      // At least one "Illumination" channel, on faces or on points, must exist on the mesh.
      if (pointsChannel == null && childrenChannel == null)
      {
        throw new Exception("No suitable channel to store illumination was created.");
      }
      // Face value i becomes element i's illumination, in the same order as the mesh children.
      if (childrenChannel != null)
      {
        for (int i = 0; i < _surfaceElements.Count; i++)
        {
          IlluminatedElement e = _surfaceElements[i];

          childrenChannel.Add(e.Illumination);
        }
      }

      if (pointsChannel != null)
      {
        // jedem Punkt die mittlere Span aus allen umgebenen Oberflächenzentrumspunktspan(Horizontalbeleuchtung) zuordnen.
        int count = _mesh.Points.Count;
        int[] faceCounts = new int[count];
        // The point channel is rebuilt when its length differs from the point count; otherwise it
        // is zeroed in place.
        if (pointsChannel.Data.Count != count)
        {
          pointsChannel.Clear();
          for (int i = 0; i < count; i++)
          {
            pointsChannel.Add(Vector3.Zero);
          }
        }
        else
        {
          for (int i = 0; i < count; i++)
          {
            pointsChannel[i] = Vector3.Zero;
          }
        }
        // Each element's illumination is added to every corner of its face, and faceCounts records
        // how many faces touch each point.
        for (int i = 0; i < _surfaceElements.Count; i++)
        {
          IlluminatedElement e = _surfaceElements[i];

          MMLG.IndexPolygon poly = _mesh.ChildrenIndexes[i];
          for (int j = 0; j < poly.Data.Count; j++)
          {
            pointsChannel.Data[poly.Data[j]] = pointsChannel.Data[poly.Data[j]] + e.Illumination;

            faceCounts[poly.Data[j]]++;
          }
        }
        // Each sum becomes an average. For example, a point on two faces with values 0.2 and 0.6
        // per component ends at 0.4. A point used by no face stays zero.
        for (int i = 0; i < pointsChannel.Data.Count; i++)
        {
          if (faceCounts[i] != 0)
          {
            pointsChannel.Data[i] = pointsChannel.Data[i] / faceCounts[i];
          }
        }
      }
    }

    #region ISerializable Member

    public void Serialize(LorsaRa.Common.XML.ISerializationData data)
    {
      // These keys must match the names that Activator reads back. _selfIntersect is not written
      // because the constructor recomputes it.
      data.AddReferenceType(_node, "Node");
      data.AddReferenceType(_mesh, "_mesh");
      data.AddArray(_surfaceElements, "SurfaceElements");
      data.AddValueType(_reductionFactor, "ReductionFactor");
      data.AddValueType(_finalReductionFactor, "FinalReductionFactor");
    }

    #endregion

    #region Activator-Klasse

    /// <summary>
    /// CreateObject calls the constructor, using null or 0 for any missing entries. FillProperties
    /// then restores the saved surface elements, so SurfaceElements returns them instead of
    /// building new ones.
    /// </summary>
    public class Activator : LorsaRa.Common.XML.IObjectActivator
    {
      #region IObjectActivator Member

      public bool CanFillProperties
      {
        get { return true; }
      }

      public object CreateObject(LorsaRa.Common.XML.IDeserializationData data)
      {
        return new IlluminatedGeometry(
          data.GetPropertyValue<MMLGD3.PolygonMesh>("_mesh", null),
          data.GetPropertyValue<GN.IGeometryNode<Vector3>>("Node", null),
          data.GetPropertyValue<double>("ReductionFactor", 0),
          data.GetPropertyValue<double>("FinalReductionFactor", 0));
      }

      public void FillProperties(LorsaRa.Common.XML.IDeserializationData data, object item)
      {
        IlluminatedGeometry ig = item as IlluminatedGeometry;
        ig._surfaceElements = data.GetPropertyValue<IList<IlluminatedElement>>("SurfaceElements", null);
      }
      #endregion
    }
    #endregion
  }
}
