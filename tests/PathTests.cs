/*
 * Tests for CNCPath as a list of moves. Cutting moves sit at z 45 and safe moves at z 90. The
 * moves are turned into plot vectors whose y is flipped and whose position is set by
 * OutMaterialHeight and TopLeft. The tests also check merging of straight runs, appending a
 * shifted path, segment intersection, and a G-code file with one line for each move.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CNCFont.Tests
{
	public class PathTests
	{
		[Fact]
		public void BuildsAPathByHandAndPlotsIt()
		{
			var path = new CNCPath();
			path.AddPoint(new Vector2(0, 0), CNCMoveType.MoveNormal);
			path.AddPoint(new Vector2(0, 10), CNCMoveType.MoveNormal);
			path.AddSafePoint(new Vector2(0, 10));
			path.AddPoint(new Vector2(10, 10), CNCMoveType.MoveNormal);
			// The four calls give five moves; the path travels to (10, 10) at height 90, then
			// drops to 45 there.
			Assert.Equal(new[] { 45f, 45f, 90f, 90f, 45f }, path.Points.Select(m => m.Destination.z));
			// With the defaults the point at y 0 plots at y 130.
			Assert.Equal(130f, path.GetVectors()[0].y);

			path.OutMaterialHeight = 100f;
			path.TopLeftX = 5f;
			path.TopLeftY = 5f;
			var vectors = path.GetVectors();
			Assert.Equal(5, vectors.Count);
			// With height 100 and top-left (5, 5), the 0..10 box maps so that (0, 0) goes to (5,
			// 105), (0, 10) to (5, 5) and (10, 10) to (105, 5). Y is flipped and each unit spans
			// 10 plot units; up is true only for the raised move.
			Assert.Equal(new HPGLVector(5f, 105f, false), vectors[0]);
			Assert.Equal(new HPGLVector(5f, 5f, false), vectors[1]);
			Assert.Equal(new HPGLVector(105f, 5f, true), vectors[3]);
			Assert.Equal(new HPGLVector(105f, 5f, false), vectors[4]);

			path.RemoveLastPoint();
			Assert.Equal(4, path.GetVectors().Count);

			var other = new CNCPath();
			other.AddPoint(new Vector2(0, 0), CNCMoveType.MoveNormal);
			other.AddPoint(new Vector2(5, 0), CNCMoveType.MoveNormal);
			float right;
			// The appended path is shifted by (20, 0), so its last x is 25, and right gives its
			// own width of 5. Its first move, at index 4, is a safe travel.
			path.AddPath(other, new Vector2(20, 0), out right);
			Assert.Equal(5f, right);
			var last = path.Points.Last().Destination;
			Assert.Equal(25f, last.x);
			Assert.Equal(CNCMoveType.MoveSafe, path.Points[4].MoveType);
			Assert.Equal(path.Points.Count, path.GetVectors().Count);

			path.Clear();
			Assert.Empty(path.Points);
			Assert.Empty(path.GetVectors());
		}

		[Fact]
		public void AddPointDropsTheMiddleOfAStraightRunButKeepsACorner()
		{
			var path = new CNCPath();
			foreach (var x in new[] { 0f, 1f, 2f, 3f })
				path.AddPoint(new Vector2(x, 0), CNCMoveType.MoveNormal);
			path.AddPoint(new Vector2(3, 5), CNCMoveType.MoveNormal);
			// Of the moves at x 0, 1, 2 and 3 the one at 2 is dropped, while (3, 0) stays because
			// the path then turns upward.
			Assert.Equal(new[] { 0f, 1f, 3f, 3f }, path.Points.Select(m => m.Destination.x));

			// False turns merging off, so (3, 8) is added even though it goes on straight from (3,
			// 5).
			path.AddPoint(new Vector2(3, 8), CNCMoveType.MoveNormal, false);
			Assert.Equal(5, path.Points.Count);

			path.AddPoint(new Vector2(3, 2), CNCMoveType.MoveNormal);
			// Going back down from 8 to 2 turns back along the same line and is kept like a
			// corner.
			Assert.Equal(new[] { 0f, 0f, 0f, 5f, 8f, 2f }, path.Points.Select(m => m.Destination.y));
		}

		[Fact]
		public void SegmentIntersection()
		{
			Vector2 point;
			// The crossing diagonals meet at (5, 5).
			Assert.True(new Segment(0, 0, 10, 10).Intersection(new Segment(0, 10, 10, 0), out point));
			Assert.Equal(5f, point.x, 4);
			Assert.Equal(5f, point.y, 4);

			// The lines would meet at (5, 5), but the second segment starts at x 6, so they miss.
			// Parallel and overlapping collinear segments also give false, and the collinear case
			// leaves the point as NaN.
			Assert.False(new Segment(0, 0, 10, 10).Intersection(new Segment(6, 4, 10, 0), out point));
			Assert.False(new Segment(0, 0, 10, 0).Intersection(new Segment(0, 1, 10, 1), out point));
			Assert.False(new Segment(0, 0, 10, 0).Intersection(new Segment(5, 0, 15, 0), out point));
			Assert.True(float.IsNaN(point.x) && float.IsNaN(point.y));
		}

		[Fact]
		public void SavesOneGCodeLineForEachMove()
		{
			var path = new CNCPath();
			path.AddPoint(new Vector2(0, 0), CNCMoveType.MoveNormal);
			path.AddPoint(new Vector2(0, 10), CNCMoveType.MoveNormal);
			path.AddSafePoint(new Vector2(0, 10));
			path.AddPoint(new Vector2(10, 4), CNCMoveType.MoveNormal);
			// The temporary file is deleted in the finally block even when an assert fails.
			var file = Path.GetTempFileName();
			try
			{
				path.Save(file);
				var lines = File.ReadAllLines(file);
				var vectors = path.GetVectors();

				Assert.Equal(path.Points.Count, lines.Length);
				for (var i = 0; i < lines.Length; i++)
				{
					// Each line is N plus its index, an optional G0 code, then X, Y and Z. X and Y
					// must match the plot vectors and Z the move's height.
					var match = Regex.Match(lines[i], @"^N(\d+)(G0\d)?X([-\d.]+)Y([-\d.]+)Z([-\d.]+)$");
					Assert.True(match.Success, lines[i]);
					Assert.Equal(i.ToString(), match.Groups[1].Value);
					Assert.Equal(vectors[i].x, float.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture), 3);
					Assert.Equal(vectors[i].y, float.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture), 3);
					Assert.Equal(path.Points[i].Destination.z, float.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture), 3);
				}
				// The first move is a cutting move, so the first line carries G01.
				Assert.StartsWith("N0G01", lines[0]);
			}
			finally
			{
				File.Delete(file);
			}
		}
	}
}
