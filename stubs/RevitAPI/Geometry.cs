// Stand-in for Autodesk Revit's API (RevitAPI.dll): geometry. Revit is not here; this plain
// replacement holds only the members the add-ins call, doing the plain work their callers expect.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    // A point or vector. Like Revit's, it has no value ==: callers compare references.
    public class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero { get { return new XYZ(); } }
        public static XYZ BasisX { get { return new XYZ(1, 0, 0); } }
        public static XYZ BasisY { get { return new XYZ(0, 1, 0); } }
        public static XYZ BasisZ { get { return new XYZ(0, 0, 1); } }
        public double GetLength() { return Math.Sqrt(X * X + Y * Y + Z * Z); }
        public XYZ Normalize() { double l = GetLength(); return l == 0 ? new XYZ() : this / l; }
        public double DistanceTo(XYZ p) { return (this - p).GetLength(); }
        public double DotProduct(XYZ v) { return X * v.X + Y * v.Y + Z * v.Z; }
        public XYZ CrossProduct(XYZ v) { return new XYZ(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X); }
        public XYZ Negate() { return this * -1.0; }
        public XYZ Multiply(double d) { return this * d; }
        public double AngleTo(XYZ v)
        {
            double d = GetLength() * v.GetLength();
            return d == 0 ? 0 : Math.Acos(Math.Max(-1.0, Math.Min(1.0, DotProduct(v) / d)));
        }
        // Angle from this vector to 'right', counter-clockwise about 'normal', in [0, 2pi).
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ a = this - n * DotProduct(n), b = right - n * right.DotProduct(n);
            double angle = Math.Atan2(a.CrossProduct(b).DotProduct(n), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }
        public bool IsAlmostEqualTo(XYZ p) { return IsAlmostEqualTo(p, 1e-9); }
        public bool IsZeroLength() { return GetLength() < 1e-9; }
        public bool IsAlmostEqualTo(XYZ p, double tolerance) { return p != null && DistanceTo(p) <= tolerance; }
        public static XYZ operator +(XYZ a, XYZ b) { return new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static XYZ operator -(XYZ a, XYZ b) { return new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static XYZ operator *(XYZ a, double d) { return new XYZ(a.X * d, a.Y * d, a.Z * d); }
        public static XYZ operator *(double d, XYZ a) { return a * d; }
        public static XYZ operator /(XYZ a, double d) { return new XYZ(a.X / d, a.Y / d, a.Z / d); }
        public override string ToString() { return "(" + X + ", " + Y + ", " + Z + ")"; }
    }

    public class Transform
    {
        public Transform() { BasisX = XYZ.BasisX; BasisY = XYZ.BasisY; BasisZ = XYZ.BasisZ; Origin = XYZ.Zero; }
        public static Transform Identity { get { return new Transform(); } }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public XYZ Origin { get; set; }
        public static Transform CreateTranslation(XYZ v) { return new Transform { Origin = v }; }
        // Rotation by 'angle' about the axis through 'point' along 'axis' (right-hand rule).
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            Func<XYZ, XYZ> rot = v => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            Transform t = new Transform { BasisX = rot(XYZ.BasisX), BasisY = rot(XYZ.BasisY), BasisZ = rot(XYZ.BasisZ) };
            t.Origin = point - t.OfVector(point);
            return t;
        }
        public XYZ OfVector(XYZ v) { return BasisX * v.X + BasisY * v.Y + BasisZ * v.Z; }
        public XYZ OfPoint(XYZ p) { return Origin + OfVector(p); }
        public Transform Multiply(Transform right)
        {
            return new Transform { BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ), Origin = OfPoint(right.Origin) };
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public abstract class GeometryObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
        internal abstract GeometryObject Transformed(Transform t);
        internal virtual IEnumerable<XYZ> Points() { return Enumerable.Empty<XYZ>(); }
    }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract IList<XYZ> Tessellate();
        internal override IEnumerable<XYZ> Points() { return Tessellate(); }
    }

    public class Line : Curve
    {
        XYZ m_Start, m_End;
        // Revit refuses a line shorter than its short curve tolerance.
        public static Line CreateBound(XYZ start, XYZ end)
        {
            if (start.DistanceTo(end) < 1.0 / 384)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line { m_Start = start, m_End = end };
        }
        public XYZ Origin { get { return m_Start; } }
        public XYZ Direction { get { return (m_End - m_Start).Normalize(); } }
        /// <summary>
        /// Any index other than 0 gives the end point in this stub, while Revit throws for an index
        /// that is not 0 or 1.
        /// </summary>
        public override XYZ GetEndPoint(int index) { return index == 0 ? m_Start : m_End; }
        public override IList<XYZ> Tessellate() { return new List<XYZ> { m_Start, m_End }; }
        internal override GeometryObject Transformed(Transform t) { return new Line { m_Start = t.OfPoint(m_Start), m_End = t.OfPoint(m_End), GraphicsStyleId = GraphicsStyleId }; }
    }

    public class Arc : Curve
    {
        XYZ m_End0, m_End1;
        double m_Sweep;
        public XYZ Center { get; private set; }
        public double Radius { get; private set; }
        public XYZ Normal { get; private set; }
        public XYZ XDirection { get; private set; }
        public XYZ YDirection { get { return Normal.CrossProduct(XDirection); } }
        // The arc from end0 to end1 that passes through pointOnArc.
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end0 - pointOnArc, b = end1 - pointOnArc, n = a.CrossProduct(b);
            double nn = n.DotProduct(n);
            if (nn < 1e-18)
                throw new ArgumentException("The points are collinear.");
            XYZ center = pointOnArc + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(n) / (2 * nn);
            Arc arc = new Arc { m_End0 = end0, m_End1 = end1, Center = center, Radius = center.DistanceTo(end0) };
            arc.XDirection = (end0 - center).Normalize();
            arc.Normal = (end0 - center).CrossProduct(pointOnArc - center).Normalize();
            arc.m_Sweep = (end0 - center).AngleOnPlaneTo(end1 - center, arc.Normal);
            return arc;
        }
        /// <summary>
        /// As with Line, any nonzero index gives end1 here, with none of Revit's range check on the
        /// index.
        /// </summary>
        public override XYZ GetEndPoint(int index) { return index == 0 ? m_End0 : m_End1; }
        /// <summary>
        /// This stub always gives 17 points evenly spaced over the sweep, whatever the radius,
        /// while Revit picks how many points to give from the arc's size and its tolerance.
        /// </summary>
        public override IList<XYZ> Tessellate()
        {
            List<XYZ> pts = new List<XYZ>();
            for (int i = 0; i <= 16; i++)
            {
                double t = m_Sweep * i / 16;
                pts.Add(Center + XDirection * (Radius * Math.Cos(t)) + YDirection * (Radius * Math.Sin(t)));
            }
            return pts;
        }
        internal override GeometryObject Transformed(Transform t)
        {
            Arc arc = Create(t.OfPoint(m_End0), t.OfPoint(m_End1), t.OfPoint(Tessellate()[8]));
            arc.GraphicsStyleId = GraphicsStyleId;
            return arc;
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        List<Curve> m_Curves = new List<Curve>();
        public void Append(Curve c) { m_Curves.Add(c); }
        public IEnumerator<Curve> GetEnumerator() { return m_Curves.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        List<GeometryObject> m_Objects;
        public GeometryElement(IEnumerable<GeometryObject> objects) { m_Objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() { return m_Objects.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        internal override GeometryObject Transformed(Transform t) { return new GeometryElement(m_Objects.Select(o => o.Transformed(t))); }
        internal override IEnumerable<XYZ> Points() { return m_Objects.SelectMany(o => o.Points()); }
    }

    // Geometry of a symbol placed with a transform.
    public class GeometryInstance : GeometryObject
    {
        GeometryElement m_Symbol;
        Transform m_Transform;
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { m_Symbol = symbolGeometry; m_Transform = transform; }
        public GeometryElement GetInstanceGeometry() { return (GeometryElement)m_Symbol.Transformed(m_Transform); }
        internal override GeometryObject Transformed(Transform t) { return new GeometryInstance(m_Symbol, t.Multiply(m_Transform)); }
        internal override IEnumerable<XYZ> Points() { return GetInstanceGeometry().Points(); }
    }

    public class Solid : GeometryObject
    {
        public Solid(IEnumerable<Face> faces) { Faces = new FaceArray(faces); }
        public FaceArray Faces { get; }
        internal override GeometryObject Transformed(Transform t) { return new Solid(Faces.Select(f => (Face)f.Transformed(t))) { GraphicsStyleId = GraphicsStyleId }; }
        internal override IEnumerable<XYZ> Points() { return Faces.SelectMany(f => f.Points()); }
    }

    // A planar face given as the triangles that cover it.
    public class Face : GeometryObject
    {
        List<XYZ[]> m_Triangles;
        public Face(IEnumerable<XYZ[]> triangles, ElementId materialId) { m_Triangles = triangles.ToList(); MaterialElementId = materialId; }
        public ElementId MaterialElementId { get; }
        public Mesh Triangulate() { return new Mesh(m_Triangles); }
        internal override GeometryObject Transformed(Transform t) { return new Face(m_Triangles.Select(tr => tr.Select(t.OfPoint).ToArray()), MaterialElementId) { GraphicsStyleId = GraphicsStyleId }; }
        internal override IEnumerable<XYZ> Points() { return m_Triangles.SelectMany(tr => tr); }
    }

    public class FaceArray : IEnumerable<Face>
    {
        List<Face> m_Faces;
        internal FaceArray(IEnumerable<Face> faces) { m_Faces = faces.ToList(); }
        public int Size { get { return m_Faces.Count; } }
        public Face get_Item(int index) { return m_Faces[index]; }
        public IEnumerator<Face> GetEnumerator() { return m_Faces.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Mesh : GeometryObject
    {
        List<XYZ[]> m_Triangles;
        public Mesh(IEnumerable<XYZ[]> triangles) { m_Triangles = triangles.ToList(); }
        public int NumTriangles { get { return m_Triangles.Count; } }
        public MeshTriangle get_Triangle(int index) { return new MeshTriangle(m_Triangles[index]); }
        internal override GeometryObject Transformed(Transform t) { return new Mesh(m_Triangles.Select(tr => tr.Select(t.OfPoint).ToArray())) { GraphicsStyleId = GraphicsStyleId }; }
        internal override IEnumerable<XYZ> Points() { return m_Triangles.SelectMany(tr => tr); }
    }

    public class MeshTriangle
    {
        XYZ[] m_Vertices;
        internal MeshTriangle(XYZ[] vertices) { m_Vertices = vertices; }
        public XYZ get_Vertex(int index) { return m_Vertices[index]; }
    }

    /// <summary>
    /// Only Fine is defined in this stub, while Revit's ViewDetailLevel also has Undefined, Coarse
    /// and Medium.
    /// </summary>
    public enum ViewDetailLevel { Fine = 3 }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
    }
}
