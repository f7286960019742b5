/*
 * Builds a normal of length 5 from the midpoint of a source segment and finds where that normal,
 * extended, crosses other segments.
 */
using System;
using System.Collections.Generic;

namespace CNCFont
{
    [Serializable]
    public class PerpendicularSegment
    {
        private Segment _segment;
        public Segment Segment
        {
            get { return _segment; }
        }
        
        private Segment _sourceSegment;
        public Segment SourceSegment
        {
            get { return _sourceSegment; }
        }
        
        public PerpendicularSegment(Segment sourceSegment)
        {
            var p0 = sourceSegment.Begin;
            var direction = sourceSegment.End - p0;
            // Rotates the direction a quarter turn counter-clockwise, to the left of Begin-to-End
            // in a y-up frame.
            var normal = new Vector2(-direction.y, direction.x);
            normal.Normalize();
            normal = 5f * normal;
            
            var mid = p0 + 0.5f * direction;
            
            _segment = new Segment(mid, mid + normal);
            _sourceSegment = sourceSegment;
        }

		public void FindPerpendicularIntersectionWith(List<Segment> inputSegments, List<Vector2> intersections)
		{
			// Cleared so the caller's list holds only this call's hits.
			intersections.Clear();

			// Stretches the normal 100 times, to length 500, and skips the source segment by
			// reference comparison.
			var newSegm = new Segment(_segment.Begin, _segment.Begin + 100f * (_segment.End - _segment.Begin));
			
			foreach (var sourceSegment in inputSegments)
			{
				if (sourceSegment == _sourceSegment)
					continue;
			
				Vector2 intersection;
				if (newSegm.Intersection(sourceSegment, out intersection))
				{
					intersections.Add(intersection);
				}
			}
		}
    }
}
