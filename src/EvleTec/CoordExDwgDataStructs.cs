using System;
using System.Collections.Generic;
using Teigha.Geometry;

namespace EvleTec
{
    /// <summary>
    /// Contains data about a coordinate point. This class serves for easier point
    /// sorting and so that the string precision of the number values is higher.
    /// </summary>
    public class CoordExPoint_IntNumber
    {
        /// <summary>
        /// Point Name/Number.
        /// </summary>
        public int Number { get; set; }
        /// <summary>
        /// Position of the Point.
        /// </summary>
        public Point3d Position { get; set; }
        /// <summary>
        /// Point Code.
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// Point Type.
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Point Station.
        /// </summary>
        public string Station { get; set; }

        /// <summary>
        /// Number is an int so points order numerically: 2 sorts before 10, whereas as strings "10"
        /// sorts before "2".
        /// </summary>
        public CoordExPoint_IntNumber(int number, Point3d position, string code, string type, string station)
        {
            Number = number;
            Position = position;
            Code = code;
            Type = type;
            Station = station;
        }
        
    }

    /// <summary>
    /// Contains data about a coordinate point. This class serves for easier point
    /// sorting and so that the string precision of the number values is higher.
    /// </summary>
    public class CoordExPoint_StringNumber : IEquatable<CoordExPoint_StringNumber>
    {
        /// <summary>
        /// Point Name/Number.
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// Position of the Point.
        /// </summary>
        public Point3d Position { get; set; }
        /// <summary>
        /// Point Code.
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// Point Type.
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Point Station.
        /// </summary>
        public string Station { get; set; }

        public CoordExPoint_StringNumber(string number, Point3d position, string code, string type, string station)
        {
            Number = number;
            Position = position;
            Code = code;
            Type = type;
            Station = station;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CoordExPoint_StringNumber);
        }

        /// <summary>
        /// Equality looks at Position only. Number, Code, Type and Station are ignored, so two
        /// differently numbered points at the same spot are equal.
        /// </summary>
        public bool Equals(CoordExPoint_StringNumber other)
        {
            if (!(other is null))
            { //Coordinates are equal if they are closer than 0.0001.
                // The tolerance makes equality non-transitive. With A at 0, B at 0.00006 and C at
                // 0.00012 along one axis, A equals B and B equals C, but A does not equal C.
                return Position.DistanceTo(other.Position) < 0.0001;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Points within the tolerance are equal, and that equality chains across any distance,
        /// so the one hash that agrees with Equals is one that all points share.
        /// </summary>
        public override int GetHashCode()
        {
            return -425505606;
        }

        /// <summary>
        /// The default comparer returns true for two nulls and false when just one is null.
        /// Otherwise it calls Equals above.
        /// </summary>
        public static bool operator ==(CoordExPoint_StringNumber left, CoordExPoint_StringNumber right)
        {
            return EqualityComparer<CoordExPoint_StringNumber>.Default.Equals(left, right);
        }

        public static bool operator !=(CoordExPoint_StringNumber left, CoordExPoint_StringNumber right)
        {
            return !(left == right);
        }

    }

}
