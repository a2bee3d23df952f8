// Stand-in for the host's Teigha.Geometry API (the drawing program can't be had here):
// points and the scaling and moving transforms that the plug-in calls.
using System;
using System.Globalization;

namespace Teigha.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DistanceTo(Point3d point)
        {
            double dx = X - point.X, dy = Y - point.Y, dz = Z - point.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public Point3d TransformBy(Matrix3d leftSide)
        {
            return leftSide.Apply(this);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
        }
    }

    public struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor)
        {
        }

        public Scale3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
        }
    }

    /// <summary>
    /// A transform that scales each axis and then moves: enough for the block and table
    /// transforms of the stand-in (no rotation).
    /// </summary>
    public struct Matrix3d
    {
        private readonly Scale3d m_Scale;
        private readonly Point3d m_Move;

        private Matrix3d(Scale3d scale, Point3d move)
        {
            m_Scale = scale;
            m_Move = move;
        }

        public static Matrix3d Identity => new Matrix3d(new Scale3d(1), new Point3d());

        /// <summary>
        /// Scaling by the factor about the center point, which stays where it is.
        /// </summary>
        public static Matrix3d Scaling(double scaleAll, Point3d center)
        {
            return new Matrix3d(new Scale3d(scaleAll), new Point3d(center.X * (1 - scaleAll), center.Y * (1 - scaleAll), center.Z * (1 - scaleAll)));
        }

        internal static Matrix3d ScaleThenMove(Scale3d scale, Point3d move)
        {
            return new Matrix3d(scale, move);
        }

        internal double ScaleX => m_Scale.X;

        internal Point3d Apply(Point3d p)
        {
            return new Point3d(p.X * m_Scale.X + m_Move.X, p.Y * m_Scale.Y + m_Move.Y, p.Z * m_Scale.Z + m_Move.Z);
        }
    }
}
