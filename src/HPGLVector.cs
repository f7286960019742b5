using System;

namespace CNCFont
{
	/// <summary>
	/// A point in plot units; up is true for safe, raised moves.
	/// </summary>
	[Serializable]
	public struct HPGLVector
	{
		public float x;
		public float y;
		public bool up;
		
		public HPGLVector(float __x, float __y, bool __up)
		{
			x = __x;
			y = __y;
			up = __up;
		}
	}
	
}
