/*
 * Collects CNC moves, each a 3D destination with a move type, and turns them into either a
 * numbered text program or a list of 2D plot vectors scaled into an output area. Points enter
 * through AddPoint, AddSafePoint and AddPath. AddPoint drops nearly collinear intermediate points,
 * and right after AddSafePoint it inserts an extra raised move above the new position. Mutations
 * set _recreateVectors, which tells GetVectors to rebuild its cached list. Save and GetVectors
 * both start with findBounds and map every point through getOutPoint, so the output is scaled by
 * the drawing's height.
 */
using System.Collections.Generic;

using System;
using System.IO;

namespace CNCFont
{
	[Serializable]
	public enum CNCMoveType
	{
		Unknown,
		MoveFast,
		MoveNormal,
		/// <summary>
		/// Marks raised travel moves; getOutPoint turns these into vectors with up set.
		/// </summary>
		MoveSafe
	}
	
	[Serializable]
	public class CNCPath
	{
		private List<CNCMove> _points;

		public List<CNCMove> Points
		{
			get { return _points; }
		}
		
		[NonSerialized]
		private IList<HPGLVector> _vectors;
		
		#region temporary values for creating graphs

		/// <summary>
		/// Set by AddSafePoint so the next AddPoint first adds a raised move over its target; that
		/// AddPoint then clears it.
		/// </summary>
		private bool _addingSafePoint = false;
		
		/// <summary>
		/// When true, GetVectors discards its cached vectors and recomputes them.
		/// </summary>
		private bool _recreateVectors;

		/// <summary>
		/// Unit direction of the last segment checked in AddPoint; a zero vector disables the
		/// collinearity test.
		/// </summary>
		[NonSerialized]
		private Vector3 _lastDir;

		#endregion

		#region Defaults

		/// <summary>
		/// Z height given to every move built by AddPoint.
		/// </summary>
		private float _defaultZ = 45.0f;
		
		private float _safeZ = 90.0f;

		private float _outMaterialWidth = 130f;

		private float _outMaterialHeight = 130f;

		[NonSerialized]
		private float _topLeftX;

		[NonSerialized]
		private float _topLeftY;
		
		[Obsolete]
		public float SafeZ
		{
			get { return _safeZ; }
			set { _safeZ = value;
				_recreateVectors = true;
			}
		}
		
		[Obsolete]
		public float DefaultZ
		{
			get { return _defaultZ; }
			set { _defaultZ = value;
			_recreateVectors  = true;
			}
		}

		[Obsolete]
		public float OutMaterialWidth
		{
			get { return _outMaterialWidth; }
			set { _outMaterialWidth = value; }
		}

		/// <summary>
		/// Output size that the drawing's height is scaled to; getOutPoint applies it to both axes,
		/// which keeps the aspect ratio.
		/// </summary>
		public float OutMaterialHeight
		{
			get { return _outMaterialHeight; }
			set { _outMaterialHeight = value; _recreateVectors = true; }
		}

		public float TopLeftX
		{
			get { return _topLeftX; }
			set { _topLeftX = value; _recreateVectors = true; }
		} 

		public float TopLeftY
		{
			get { return _topLeftY; }
			set { _topLeftY = value; _recreateVectors = true; }
		} 

		#endregion

		#region Constructor / Destructor

		public CNCPath()
		{
			_points = new List<CNCMove>();
			_recreateVectors = true;
			_vectors = new List<HPGLVector>();
			_lastDir = new Vector3();
		}
		
		#endregion

		#region public methods

		public void Clear()
		{
			_points.Clear();
			_lastDir = new Vector3();
			_recreateVectors = true;
		}


		public void AddPoint(Vector2 v2, CNCMoveType mt)
		{
			AddPoint(v2, mt, true);
		}
	

		/// <summary>
		/// The previous point is removed when optimize is on, at least two points exist, and the
		/// new direction is within 0.5 degrees of the last one. A run of collinear points therefore
		/// collapses to its endpoints.
		/// </summary>
		public void AddPoint(Vector2 v2, CNCMoveType mt, bool optimize)
		{
			var move = new CNCMove(new Vector3(v2.x, v2.y, _defaultZ), mt);
			if (_addingSafePoint)
			{
				// The collinearity test is skipped for this point, and the raised move comes
				// before the normal move to the same X,Y.
				_points.Add(new CNCMove(new Vector3(v2.x,v2.y,_safeZ),CNCMoveType.MoveSafe));
				_addingSafePoint = false;
			}
			else if (_points.Count > 1)
			{
				// skip segments when the angle between them is less than 0.5 degrees
				var angleConstrain = (1.0f - (float)Math.Cos(0.5 * Math.PI / 180.0));
				
				var lastMove = _points[_points.Count- 1];
				
				var dir = move.Destination - lastMove.Destination;
				dir.Normalize();
				
				// Compares only once a previous direction exists; Clear and AddPath reset it to
				// zero.
				if (_lastDir.LengthSquared > float.Epsilon && optimize)
				{
					// The dot product of two unit vectors is the cosine of the turn. A straight
					// continuation gives 1 - 1 = 0, which is at most about 3.8e-5, so the middle
					// point is dropped.
					if ((1f - _lastDir.Dot(dir)) <= angleConstrain)
					{
						// skip this point
						RemoveLastPoint();
					}
				}
				_lastDir = dir;
			}
			_points.Add(move);
			_recreateVectors = true;
		}
		
		public void RemoveLastPoint()
		{
			if (_points.Count == 0)
				return;
			
			_points.RemoveAt(_points.Count-1);
			_recreateVectors = true;
		}

		/// <summary>
		/// Writes one line per point in the form N&lt;index&gt;&lt;type&gt;X..Y..Z... X and Y are
		/// the scaled output coordinates, while Z is the stored height. Numbers use '.' and 3
		/// decimals whatever the current culture.
		/// </summary>
		public void Save(string filename)
		{
			Vector3 topLeft;
			float height;
			findBounds(out topLeft, out height);

			var nfi = new System.Globalization.NumberFormatInfo();
			nfi.NumberDecimalSeparator = ".";
			nfi.NumberDecimalDigits = 3;
			
			using (var sr = new StreamWriter(filename))
			{
				for (int i = 0; i < _points.Count; i++)
				{
					var point = getOutPoint(_points[i], topLeft, height);
					writePoint(sr, i, getPointString(_points[i].MoveType, new Vector3(point.x, point.y, _points[i].Destination.z), nfi));
				}
			}
		}

		/// <summary>
		/// Returns vectors of dots to plot
		/// </summary>
		/// <returns>The vectors.</returns>
		public IList<HPGLVector> GetVectors()
		{
			if (_vectors == null) { _vectors = new List<HPGLVector>(); }
			if (_recreateVectors) { _vectors.Clear(); }
			
			if (_points == null || _points.Count == 0)
				return _vectors;

			// A cached non-empty list with no pending change is returned as is, so callers share
			// one list instance.
			if (_vectors.Count > 0)
				return _vectors;
			
			_recreateVectors = false;

			Vector3 topLeft;
			float height;
			findBounds(out topLeft, out height);
			
			var point = getOutPoint(_points[0], topLeft, height);
			
			_vectors.Add(point);

			for (int i =1;i<_points.Count;i++)
			{
				point = getOutPoint(_points[i], topLeft, height);
				_vectors.Add(point);
			}
			
			return _vectors;
		}

		#endregion
		
		#region private methods

		/// <summary>
		/// Divides by the bounding-box height and flips Y so that the top edge maps to 0. It then
		/// scales by _outMaterialHeight and shifts by TopLeftX/Y. Example: topLeft (0,10), height
		/// 10, point (5,0), height setting 130, offsets 0 gives (65,130). A zero or negative height
		/// yields just the offsets.
		/// </summary>
		private HPGLVector getOutPoint(CNCMove m, Vector3 topLeft, float height)
		{
			var outX = 0f;
			var outY = 0f;
			
			if (height > 0f)
			{
				outX = (m.Destination.x - topLeft.x) / height;
				outY = (topLeft.y - m.Destination.y) / height;
			}
			
			return new HPGLVector(outX * _outMaterialHeight + _topLeftX, outY * _outMaterialHeight + _topLeftY, m.MoveType == CNCMoveType.MoveSafe);
		}
		
		private void writePoint(StreamWriter sw, int i, string point)
		{
			sw.WriteLine(string.Format("N{0}{1}",i,point));
		}
		
		private string getPointString(CNCMoveType moveType, Vector3 v3, System.Globalization.NumberFormatInfo nfi)
		{
			return string.Format("{0}X{1}Y{2}Z{3}",CNCMove.GetMoveTypeString(moveType),
			                     v3.x.ToString("f",nfi),
			                     v3.y.ToString("f",nfi),
			                     v3.z.ToString("f",nfi));
		}

		
		/// <summary>
		/// topLeft holds the minimum X and maximum Y, and height is max Y minus min Y. With no
		/// points, height comes out negative.
		/// </summary>
		private void findBounds(out Vector3 topLeft, out float height)
		{
			topLeft = new Vector3(float.MaxValue, float.MinValue, 0);
			var bottomRight = new Vector2(float.MinValue, float.MaxValue);
			for (int i = 0; i < _points.Count; i++)
			{
				if (_points[i].Destination.x < topLeft.x)
					topLeft.x = _points[i].Destination.x;
				
				if (_points[i].Destination.y > topLeft.y)
					topLeft.y = _points[i].Destination.y;
				
				if (_points[i].Destination.x > bottomRight.x)
					bottomRight.x = _points[i].Destination.x;
				
				if (_points[i].Destination.y < bottomRight.y)
					bottomRight.y = _points[i].Destination.y;
				
			}
			
			height = topLeft.y - bottomRight.y;
		}

		#endregion

		
		
		/// <summary>
		/// Appends a raised move at curP and arms _addingSafePoint so the next AddPoint also raises
		/// over its own target.
		/// </summary>
		public void AddSafePoint(Vector2 curP)
		{
			_points.Add(new CNCMove(new Vector3(curP.x, curP.y, _safeZ), CNCMoveType.MoveSafe));
			_addingSafePoint = true;
			_recreateVectors = true;
		}

		/// <summary>
		/// Copies other's X and Y shifted by offset and keeps its move types, but Z becomes
		/// _defaultZ. A non-empty path is first joined with a raised move at its current end, so
		/// another raised move lands above other's first point. rightPointX is other's largest
		/// unshifted X, or float.MinValue when other is empty.
		/// </summary>
		public void AddPath(CNCPath other, Vector2 offset, out float rightPointX)
		{
			rightPointX = float.MinValue;
			if (_points == null || _points.Count == 0)
				_points = new List<CNCMove>();
			
			if (other.Points != null && other.Points.Count > 0)
			{
				if (_points.Count>0)
				{
					var p = _points[_points.Count - 1];
					AddSafePoint(new Vector2(p.Destination.x, p.Destination.y));	
				}
					
				
				_lastDir = new Vector3();
				
				foreach (var cncMove in other.Points)
				{
					AddPoint(new Vector2(cncMove.Destination.x + offset.x, cncMove.Destination.y + offset.y), cncMove.MoveType, false);

					rightPointX = Math.Max(cncMove.Destination.x, rightPointX);
				}
			}
			_recreateVectors = true;
		}
	}
}
