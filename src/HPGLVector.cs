/*
 * Plot point in output coordinates; up is set for safe moves.
 */
using System;

namespace CNCFont
{
	[Serializable]
	public struct HPGLVector
	{
		public float x;
		public float y;
		public bool up;
		
		public HPGLVector(float x, float y, bool up)
		{
			this.x = x;
			this.y = y;
			this.up = up;
		}
	}
	
}
