using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ClassLibraryShared
{
    /// <summary>
    /// Sorting settings of a channel: the spike threshold and the sort polygons drawn on its
    /// cluster plot. The list may end with one polygon that is still being drawn (open).
    /// </summary>
    public class SortInformationGeneric
    {
        /// <summary>
        /// Volts.
        /// </summary>
        public double ThresholdVoltage;

        public List<Polygon> SortPolygonList { get; set; } = new List<Polygon>();

        /// <summary>
        /// Vertices of the polygon being panned or rotated, as they were when the drag began.
        /// </summary>
        private List<Polygon.Vertex> origin;
        private int originIndex = -1;

        public class Polygon
        {
            public class Vertex
            {
                public double X;
                public double Y;

                public Vertex() { }

                public Vertex(double x, double y)
                {
                    X = x;
                    Y = y;
                }
            }

            public bool IsClosed;

            public List<Vertex> Vertices { get; set; } = new List<Vertex>();

            [XmlIgnore]
            public Vertex LastVertex => Vertices.Count > 0 ? Vertices[Vertices.Count - 1] : null;

            /// <summary>
            /// Even-odd rule; a point on an edge counts as inside.
            /// </summary>
            public bool IsInsidePolygon(double x, double y)
            {
                List<Vertex> v = Vertices;
                if (v.Count < 3)
                    return false;

                bool inside = false;
                for (int i = 0, j = v.Count - 1; i < v.Count; j = i++)
                {
                    if (IsOnSegment(x, y, v[j], v[i]))
                        return true;
                    if ((v[i].Y > y) != (v[j].Y > y)
                        && x < (v[j].X - v[i].X) * (y - v[i].Y) / (v[j].Y - v[i].Y) + v[i].X)
                        inside = !inside;
                }
                return inside;
            }

            private static bool IsOnSegment(double x, double y, Vertex a, Vertex b)
            {
                double cross = (b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X);
                double scale = Math.Max(Math.Abs(b.X - a.X) + Math.Abs(b.Y - a.Y), double.Epsilon);
                return Math.Abs(cross) <= 1e-9 * scale * scale
                    && x >= Math.Min(a.X, b.X) && x <= Math.Max(a.X, b.X)
                    && y >= Math.Min(a.Y, b.Y) && y <= Math.Max(a.Y, b.Y);
            }

            /// <summary>
            /// True when (x, y) is within radius of a vertex (that vertex is returned), or within
            /// twice the radius of one while outside the polygon (justOutside: the grip for
            /// rotating).
            /// </summary>
            public bool IsNearVertex(double x, double y, double radius, out int vertex, out bool justOutside)
            {
                vertex = -1;
                justOutside = false;
                for (int i = 0; i < Vertices.Count; i++)
                {
                    double d = Math.Sqrt((Vertices[i].X - x) * (Vertices[i].X - x) + (Vertices[i].Y - y) * (Vertices[i].Y - y));
                    if (d <= radius)
                    {
                        vertex = i;
                        return true;
                    }
                    if (d <= 2 * radius && !IsInsidePolygon(x, y))
                        justOutside = true;
                }
                return justOutside;
            }

            public double CalculateAngleFromCentroid(double x, double y)
            {
                GetCentroid(Vertices, out double cx, out double cy);
                return Math.Atan2(y - cy, x - cx);
            }

            public void ChangeVertex(int index, double x, double y)
            {
                if (index < 0 || index >= Vertices.Count)
                    return;
                Vertices[index].X = x;
                Vertices[index].Y = y;
            }

            internal static void GetCentroid(List<Vertex> vertices, out double cx, out double cy)
            {
                cx = cy = 0;
                foreach (Vertex v in vertices)
                {
                    cx += v.X;
                    cy += v.Y;
                }
                if (vertices.Count > 0)
                {
                    cx /= vertices.Count;
                    cy /= vertices.Count;
                }
            }
        }

        /// <summary>
        /// Closed polygons, i.e. the ones that sort.
        /// </summary>
        [XmlIgnore]
        public int NumValidSortPolygons
        {
            get
            {
                int n = 0;
                foreach (Polygon p in SortPolygonList)
                    if (p.IsClosed)
                        n++;
                return n;
            }
        }

        /// <summary>
        /// Begins a new polygon at (x, y). With addTrailingVertex, a second vertex follows the
        /// cursor (see MoveMostRecentlyAddedVertex).
        /// </summary>
        public void StartSortPolygon(double x, double y, bool addTrailingVertex)
        {
            CancelSortPolygon();
            Polygon p = new Polygon();
            p.Vertices.Add(new Polygon.Vertex(x, y));
            if (addTrailingVertex)
                p.Vertices.Add(new Polygon.Vertex(x, y));
            SortPolygonList.Add(p);
        }

        private Polygon OpenPolygon
        {
            get
            {
                Polygon p = SortPolygonList.Count > 0 ? SortPolygonList[SortPolygonList.Count - 1] : null;
                return p != null && !p.IsClosed ? p : null;
            }
        }

        public void AddVertexToSortPolygon(double x, double y)
        {
            OpenPolygon?.Vertices.Add(new Polygon.Vertex(x, y));
        }

        public void MoveMostRecentlyAddedVertex(double x, double y)
        {
            Polygon p = OpenPolygon;
            if (p != null)
                p.ChangeVertex(p.Vertices.Count - 1, x, y);
        }

        /// <summary>
        /// Closes the polygon being drawn; one with fewer than 3 vertices is dropped.
        /// </summary>
        public void FinishSortPolygon()
        {
            Polygon p = OpenPolygon;
            if (p == null)
                return;
            if (p.Vertices.Count < 3)
                SortPolygonList.Remove(p);
            else
                p.IsClosed = true;
        }

        public void CancelSortPolygon()
        {
            Polygon p = OpenPolygon;
            if (p != null)
                SortPolygonList.Remove(p);
        }

        public void DeleteSortPolygon(int index)
        {
            if (index >= 0 && index < SortPolygonList.Count)
                SortPolygonList.RemoveAt(index);
        }

        public void DeleteAllSortPolygons()
        {
            SortPolygonList.Clear();
        }

        public void CopySortPolygons(List<Polygon> source)
        {
            List<Polygon> copy = new List<Polygon>();
            foreach (Polygon p in source)
            {
                Polygon q = new Polygon { IsClosed = p.IsClosed };
                foreach (Polygon.Vertex v in p.Vertices)
                    q.Vertices.Add(new Polygon.Vertex(v.X, v.Y));
                copy.Add(q);
            }
            SortPolygonList = copy;
        }

        /// <summary>
        /// Remembers where a polygon is before it is panned or rotated; both work from here.
        /// </summary>
        public void SetPanningRotatingOrigin(int polygonIndex)
        {
            originIndex = polygonIndex;
            origin = new List<Polygon.Vertex>();
            foreach (Polygon.Vertex v in SortPolygonList[polygonIndex].Vertices)
                origin.Add(new Polygon.Vertex(v.X, v.Y));
        }

        public void PanSortPolygon(double dx, double dy)
        {
            if (origin == null || originIndex >= SortPolygonList.Count)
                return;
            List<Polygon.Vertex> vertices = SortPolygonList[originIndex].Vertices;
            for (int i = 0; i < vertices.Count && i < origin.Count; i++)
            {
                vertices[i].X = origin[i].X + dx;
                vertices[i].Y = origin[i].Y + dy;
            }
        }

        /// <summary>
        /// Turns the polygon by angle (radians) about its centroid.
        /// </summary>
        public void RotatePolygon(double angle)
        {
            if (origin == null || originIndex >= SortPolygonList.Count)
                return;
            Polygon.GetCentroid(origin, out double cx, out double cy);
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            List<Polygon.Vertex> vertices = SortPolygonList[originIndex].Vertices;
            for (int i = 0; i < vertices.Count && i < origin.Count; i++)
            {
                double x = origin[i].X - cx, y = origin[i].Y - cy;
                vertices[i].X = cx + x * cos - y * sin;
                vertices[i].Y = cy + x * sin + y * cos;
            }
        }
    }
}
