/*
 * A 2D point with an Id taken from a static counter that starts at 1 and is shared by all
 * instances; points sort by DistToParents.
 */
using System;

namespace CNCFont
{
	[Serializable]
	public class PathPoint : IComparable<PathPoint>
	{
		internal static int _curId = 1;
		
		public int Id;

		public Vector2 Point;

		public float DistToParents;

		public bool Visible;
		
		public PathPoint(Vector2 p, float dist)
		{
			Id = _curId ++;
			Point = p;
			DistToParents = dist;
			Visible = true;
		}

		public int CompareTo(PathPoint other)
		{
			return DistToParents.CompareTo(other.DistToParents);
		}
	}
}
