using System;

namespace CNCFont
{
	/// <summary>
	/// A point or direction in glyph units.
	/// </summary>
	[Serializable]
	public struct Vector2
	{
		public float x;
		public float y;
		
		public Vector2(float __x, float __y)
		{
			x = __x;
			y = __y;
		}
		
		public static Vector2 Zero
		{
			get { return new Vector2(0f, 0f); }
		}
		
		public float LengthSquared
		{
			get { return x * x + y * y; }
		}
		
		public float Length
		{
			get { return (float)Math.Sqrt(LengthSquared); }
		}
		
		/// <summary>
		/// Makes this vector unit length; a zero vector stays zero.
		/// </summary>
		public void Normalize()
		{
			var len = Length;
			if (len > 0f)
			{
				x /= len;
				y /= len;
			}
		}
		
		public static Vector2 operator +(Vector2 a, Vector2 b)
		{
			return new Vector2(a.x + b.x, a.y + b.y);
		}
		
		public static Vector2 operator -(Vector2 a, Vector2 b)
		{
			return new Vector2(a.x - b.x, a.y - b.y);
		}
		
		public static Vector2 operator *(float f, Vector2 v)
		{
			return new Vector2(f * v.x, f * v.y);
		}
		
		public static Vector2 operator *(Vector2 v, float f)
		{
			return f * v;
		}
	}
	
}
