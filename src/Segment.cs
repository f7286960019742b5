/*
 * Line segment between two points with a parametric intersection test.
 */
using System;

namespace CNCFont
{
    [Serializable]
	public class Segment
	{
	    private Vector2 _begin;
	    public Vector2 Begin
	    {
	        get { return _begin; }
	        set { _begin = value; }
	    } 
	    private Vector2 _end;
	    public Vector2 End
	    {
	        get { return _end; }
	        set { _end = value; }
	    } 

	    public Segment(float x1, float y1, float x2, float y2)
			: this(new Vector2(x1, y1), new Vector2(x2, y2))
		{ }

	    public Segment(Vector2 b, Vector2 e)
		{
	        _begin = b;
			_end = e;
		}

		/// <summary>
		/// Solves a + uA(b-a) = c + uB(d-c) and reports a hit only when both parameters lie in
		/// [0,1], endpoints included. Example: (0,0)-(2,2) against (0,2)-(2,0) gives uA = uB = 0.5
		/// and the point (1,1).
		/// </summary>
		public bool Intersection(Segment other, out Vector2 intersection)
		{
			intersection = new Vector2();

			var a_x = _begin.x;
			var a_y = _begin.y;
			var b_x = _end.x;
			var b_y = _end.y;
			var c_x = other.Begin.x;
			var c_y = other.Begin.y;
			var d_x = other.End.x;
			var d_y = other.End.y;

			var denominator = ((d_y - c_y) * (b_x - a_x)) - ((d_x - c_x) * (b_y - a_y));
			var numerator1 = ((d_x - c_x) * (a_y - c_y)) - ((d_y - c_y) * (a_x - c_x));
			var numerator2 = ((b_x - a_x) * (a_y - c_y)) - ((b_y - a_y) * (a_x - c_x));

			if ((Math.Abs(denominator) <= float.Epsilon) && (Math.Abs(numerator1) > float.Epsilon) && (Math.Abs(numerator2) > float.Epsilon))
			{
				// lines are parallel
				return false;
			}
			
			if ((Math.Abs(denominator) <= float.Epsilon) && (Math.Abs(numerator1) <= float.Epsilon) && (Math.Abs(numerator2) <= float.Epsilon))
			{
				// two lines coincide
				intersection.x = float.NaN;
				intersection.y = float.NaN;
				return false;
			}

			var uA = numerator1 / denominator;
			var uB = numerator2 / denominator;
			if (0f <= uA && uA <= 1f && 0f <= uB && uB <= 1f)
			{
				intersection.x = a_x + (uA * (b_x - a_x));
				intersection.y = a_y + (uA * (b_y - a_y));
				return true;
			}
			else
			{
				return false;
			}
		}
	}
}
