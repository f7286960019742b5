using System;

namespace CNCFont
{
	/// <summary>
	/// A tool position; z is the height.
	/// </summary>
	[Serializable]
	public struct Vector3
	{
		public float x;
		public float y;
		public float z;
		
		public Vector3(float __x, float __y, float __z)
		{
			x = __x;
			y = __y;
			z = __z;
		}
		
		public float LengthSquared
		{
			get { return x * x + y * y + z * z; }
		}
		
		/// <summary>
		/// Makes this vector unit length; a zero vector stays zero.
		/// </summary>
		public void Normalize()
		{
			var len = (float)Math.Sqrt(LengthSquared);
			if (len > 0f)
			{
				x /= len;
				y /= len;
				z /= len;
			}
		}
		
		public float Dot(Vector3 other)
		{
			return x * other.x + y * other.y + z * other.z;
		}
		
		public static Vector3 operator -(Vector3 a, Vector3 b)
		{
			return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		}
	}
	
}
