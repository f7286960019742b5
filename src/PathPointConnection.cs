/*
 * Connections between path points, referenced by Id and tagged with a type. The interpolation
 * subclass keeps ordered control-point Ids and samples a natural cubic spline through start,
 * controls and end. Each piece is parameterized by its chord length, and a tridiagonal solve gives
 * the second derivatives.
 */
using System;
using System.Collections.Generic;

namespace CNCFont
{
	[Serializable]
	public enum PathPointConnectionType
	{
		Normal,
		Safe,
		Interpolation
	}

	[Serializable]
	public class PathPointConnection
	{
		private int _fromId;
		public int FromId
		{
			get { return _fromId; }
		} 
			
		private int _toId;
		public int ToId
		{
			get { return _toId; }
		} 
			
		private PathPointConnectionType _connectionType;
		public PathPointConnectionType ConnectionType
		{
			get { return _connectionType; }
		}

		public PathPointConnection(int fromId, int toId, PathPointConnectionType type)
		{
			_fromId = fromId;
			_toId = toId;
			_connectionType = type;
		}
	}

	[Serializable]
	public class PathPointInterpolationConnection : PathPointConnection
	{
		List<int> _ctrlIds = new List<int>();
		private int _k;

		public PathPointInterpolationConnection(int startId, int endId)
			: base(startId, endId, PathPointConnectionType.Interpolation)
		{

		}

		public void AddCtrlPt(int id)
		{
			_ctrlIds.Add(id);
		}

		/// <summary>
		/// Returns an empty list without control points, and throws for Ids missing from
		/// pathPoints. Each of the n chords is sampled at _k+1 = 101 values of t from 0 to its
		/// length, so each joint between chords appears twice. Example: one control point gives 2
		/// chords and 202 samples.
		/// </summary>
		public List<Vector2> GetCurve(Dictionary<int, PathPoint> pathPoints)
		{
			_k = 100;

			var resp = new List<Vector2>();
			if (_ctrlIds.Count < 1)
			{
				return resp;
			}
			
			var p = new Vector2[_ctrlIds.Count + 2];
			p[0] = pathPoints[FromId].Point;
			for (var i = 0; i < _ctrlIds.Count; i ++)
			{
				p[i + 1] = pathPoints[_ctrlIds[i]].Point;
			}
			p[p.Length - 1] = pathPoints[ToId].Point;
				
			var n = p.Length - 1;
			var L = new float[n];
			for (int i = 0; i <= n - 1; i++)
				L[i] = (p[i + 1] - p[i]).Length;
			var D = new Vector2[n - 1];
			float[] sub_dia = new float[n - 1];
			float[] dia = new float[n - 1];
			float[] sup_dia = new float[n - 1];
			for (int i = 0; i <= n - 2; i++)
			{
				// Six times the change of unit chord slope at each inner point.
				D[i] = (p[i + 2] - p[i + 1]) * (1f / L[i + 1]) - (p[i + 1] - p[i]) * (1f / L[i]);
				D[i] *= 6f;
				dia[i] = 2 * (L[i] + L[i + 1]);
				sub_dia[i] = L[i];
				sup_dia[i] = L[i];
			}
			// solve matrix
			var sigma = solveMatrix(dia, sub_dia, sup_dia, D);
			for (var i = 0; i < n; i++)
			{
				var t = 0.0f;
				var delta_t = L[i] / _k;
				var a3 = (sigma[i + 1] - sigma[i]) * (1f / (6 * L[i]));
				var a2 = sigma[i] * 0.5f;
				var a1 = (p[i + 1] - p[i]) * (1f / L[i]) - (sigma[i + 1] + sigma[i] * 2) * L[i] * (1f / 6f);
				var a0 = p[i];
				for (int j = 0; j <= _k; j++)
				{
					// Clamps accumulated rounding so the last sample stays at the chord's end.
					if (t > L[i])
						t = L[i];

					resp.Add(a3 * t * t * t + a2 * t * t + a1 * t + a0);
					t += delta_t;
				}
			}
			
			return resp;
		}
		
		/// <summary>
		/// Uses forward elimination and back substitution with a as the diagonal, b below it and c
		/// above it. Returns null on mismatched lengths, and otherwise pads the result with zero at
		/// both ends.
		/// </summary>
		Vector2[] solveMatrix(float[] a, float[] b, float[] c, Vector2[] y)
		{
			if (y.Length != a.Length)
				return null;
			int n = a.Length;
			Vector2[] f = new Vector2[n + 2];
			f[0] = Vector2.Zero;
			f[n + 1] = Vector2.Zero;
			float[] alpha = new float[n];
			float[] z = new float[n];
			alpha[0] = a[0];
			for (int i = 1; i < n; i++)
			{
				z[i] = b[i] / alpha[i - 1];
				alpha[i] = a[i] - z[i] * c[i];
			}
			Vector2[] h = new Vector2[n];
			h[0] = y[0];
			for (int i = 1; i < n; i++)
				h[i] = y[i] - h[i - 1] * z[i];
			f[n] = h[n - 1] * (1f / alpha[n - 1]);
			for (int i = n - 2; i >= 0; i--)
				f[i + 1] = (h[i] - f[i + 2] * c[i + 1]) * (1f / alpha[i]);
			return f;
		}
	}
}
