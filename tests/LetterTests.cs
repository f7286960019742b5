/*
 * Tests for CNCLetter, in the order the letter does its work. Tracing gives outline segments of at
 * most 5 units, one perpendicular for each segment, and path points with distances. Filtering then
 * shows only the points whose distance lies near the median. Points can also be picked, hidden or
 * shown by hand. Extra connections (safe, interpolation and two-way) change the tool path that
 * GenerateCNCPath builds, and the interpolation curve is checked on its own against hand-made
 * points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

// Letters number their points from one shared counter, so tests that trace letters run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CNCFont.Tests
{
	public class LetterTests
	{
		/// <summary>
		/// Also used by FontTests.
		/// </summary>
		internal const string FontName = "DejaVu Sans";

		/// <summary>
		/// Visible points are the ones the filter keeps; the other tests pick their start, end and
		/// connection points from these.
		/// </summary>
		private static List<PathPoint> visiblePoints(CNCLetter letter)
		{
			return letter.PathPoints.Values.Where(p => p.Visible).ToList();
		}

		private static bool hasMoveAt(CNCPath path, Vector2 point)
		{
			// Path moves are floats, so a point counts as reached when a move lands within 0.01 of
			// it on both axes.
			return path.Points.Any(m => Math.Abs(m.Destination.x - point.x) < 0.01f && Math.Abs(m.Destination.y - point.y) < 0.01f);
		}

		[Fact]
		public void TracesTheCentreLineOfALetter()
		{
			var letter = new CNCLetter("T", FontName);

			Assert.True(letter.Bounds.Width > 0 && letter.Bounds.Height > 0);
			Assert.NotEmpty(letter.LetterOutline);
			// The 0.001 slack allows for float rounding in segment lengths.
			Assert.All(letter.LetterOutline, s => Assert.True((s.End - s.Begin).Length <= 5.001f));
			Assert.Equal(letter.LetterOutline.Count, letter.Perpends.Count);
			Assert.NotEmpty(letter.PathPoints);
			// Top is at most Bottom, so y grows downward, as in screen coordinates.
			Assert.All(letter.PathPoints.Values, p => Assert.True(p.DistToParents > 0f
				&& p.Point.x >= letter.Bounds.Left && p.Point.x <= letter.Bounds.Right
				&& p.Point.y >= letter.Bounds.Top && p.Point.y <= letter.Bounds.Bottom));
			Assert.True(letter.Median > 0f && letter.StdDev > 0f);
			var visible = visiblePoints(letter);
			Assert.NotEmpty(visible);
			// Filtering hides some points, so fewer are visible than traced.
			Assert.True(visible.Count < letter.PathPoints.Count);

			var space = new CNCLetter(" ", FontName);
			Assert.Empty(space.PathPoints);
		}

		[Fact]
		public void RefilteringHidesAndShowsPointsAgain()
		{
			var letter = new CNCLetter("C", FontName);
			var before = visiblePoints(letter).Count;

			letter.LowCutoffFactor = 4f;
			letter.HiCutoffFactor = 4f;
			letter.FilterPath();
			var narrow = visiblePoints(letter);
			Assert.True(narrow.Count < before);
			Assert.All(narrow, p => Assert.True(Math.Abs(p.DistToParents - letter.Median) <= letter.StdDev / 4f + 0.001f));

			letter.LowCutoffFactor = 1f;
			letter.HiCutoffFactor = 1f;
			// Going back to factor 1 restores the first count, so filtering works from all points
			// again, not only from those still visible.
			letter.FilterPath();
			Assert.Equal(before, visiblePoints(letter).Count);
		}

		[Fact]
		public void FilterCutoffsAreSetApartAndAZeroFactorMeansOneStdDev()
		{
			var letter = new CNCLetter("C", FontName);
			letter.LowCutoffFactor = 0f;
			letter.HiCutoffFactor = 4f;
			letter.FilterPath();

			var low = letter.Median - letter.StdDev;
			var high = letter.Median + letter.StdDev / 4f;
			Assert.Contains(letter.PathPoints.Values, p => p.DistToParents < letter.Median - letter.StdDev / 4f && p.Visible);
			Assert.All(letter.PathPoints.Values, p => Assert.Equal(p.DistToParents >= low && p.DistToParents <= high, p.Visible));
		}

		[Fact]
		public void PicksTogglesAndStartsAtAPointByHand()
		{
			var letter = new CNCLetter("T", FontName);
			var target = visiblePoints(letter)[10].Point;
			// Rounding moves the point by at most 0.5 on each axis and the query adds 3 in y, so
			// it is at most about 3.54 away, inside the radius of 5.
			var query = new System.Drawing.Point((int)Math.Round(target.x), (int)Math.Round(target.y) + 3);

			var id = letter.GetPathPointIdFromPos(query, 5f);
			Assert.NotEqual(-1, id);
			Assert.True((letter.PathPoints[id].Point - new Vector2(query.X, query.Y)).Length <= 5f);
			// A point far from every path point gives −1.
			Assert.Equal(-1, letter.GetPathPointIdFromPos(new System.Drawing.Point(-10000, -10000), 5f));

			letter.TogglePointVisible(id, false);
			Assert.False(letter.PathPoints[id].Visible);
			letter.TogglePointVisible(id, true);
			Assert.True(letter.PathPoints[id].Visible);

			letter.StartPointId = id;
			letter.GenerateCNCPath();
			var first = letter.LetterCNCPath.Points[0].Destination;
			Assert.Equal(letter.PathPoints[id].Point.x, first.x);
			Assert.Equal(letter.PathPoints[id].Point.y, first.y);
		}

		[Fact]
		public void SafeConnectionLiftsBetweenItsPointsAndCanBeRemoved()
		{
			var letter = new CNCLetter("T", FontName);
			var visible = visiblePoints(letter);
			var a = visible[5];
			var b = visible[200];
			// Starting at a makes the safe connection the first step. Move 2 lifts to z 90 above
			// a, move 3 travels safe, and move 4 comes down to z 45 at b.
			letter.StartPointId = a.Id;
			letter.AddOneWayConnection(a.Id, b.Id, PathPointConnectionType.Safe);

			letter.GenerateCNCPath();
			var moves = letter.LetterCNCPath.Points;
			Assert.Equal(CNCMoveType.MoveSafe, moves[2].MoveType);
			Assert.Equal(a.Point.x, moves[2].Destination.x);
			Assert.Equal(90f, moves[2].Destination.z);
			Assert.Equal(CNCMoveType.MoveSafe, moves[3].MoveType);
			Assert.Equal(b.Point.x, moves[4].Destination.x);
			Assert.Equal(b.Point.y, moves[4].Destination.y);
			Assert.Equal(45f, moves[4].Destination.z);

			// RemoveConnection drops only a's connection, and RemoveAllConnections clears every
			// extra connection.
			letter.RemoveConnection(a.Id);
			Assert.Null(letter.GetConnection(a.Id));
			letter.AddTwoWayConnection(a.Id, b.Id, PathPointConnectionType.Normal);
			letter.RemoveAllConnections();
			Assert.Empty(letter.ExtraConnections);
		}

		[Fact]
		public void InterpolationConnectionCutsItsCurve()
		{
			var letter = new CNCLetter("O", FontName);
			var visible = visiblePoints(letter);
			var a = visible[0];
			var c = visible[30];
			var b = visible[60];
			letter.StartPointId = a.Id;
			letter.AddInterpolationConnection(a.Id, b.Id);
			((PathPointInterpolationConnection)letter.GetConnection(a.Id)).AddCtrlPt(c.Id);

			letter.GenerateCNCPath();
			var curve = ((PathPointInterpolationConnection)letter.GetConnection(a.Id)).GetCurve(letter.PathPoints);
			Assert.NotEmpty(curve);
			Assert.All(curve, p => Assert.True(hasMoveAt(letter.LetterCNCPath, p)));
		}

		[Fact]
		public void TwoWayConnectionIsCrossedOnce()
		{
			var letter = new CNCLetter("T", FontName);
			var visible = visiblePoints(letter);
			var a = visible[4];
			// b is the first visible point below y 300, so the connection spans the letter.
			var b = visible.First(p => p.Point.y > 300f);
			letter.AddTwoWayConnection(a.Id, b.Id, PathPointConnectionType.Normal);
			letter.StartPointId = a.Id;

#pragma warning disable xUnit1031 // the wait is the time-out: the walk used to run for ever
			// If the walk loops, Wait gives false after 20 seconds and the test fails instead of
			// hanging; the task itself is not stopped.
			Assert.True(Task.Run(() => letter.GenerateCNCPath()).Wait(20000), "GenerateCNCPath did not end");
#pragma warning restore xUnit1031
			Assert.True(hasMoveAt(letter.LetterCNCPath, a.Point));
			Assert.True(hasMoveAt(letter.LetterCNCPath, b.Point));
		}

		[Fact]
		public void GeneratesAMergedToolPathFromStartToEnd()
		{
			var letter = new CNCLetter("T", FontName);
			var visible = visiblePoints(letter);
			// The end point is the visible point lowest in the letter, the one with the largest y.
			var end = visible.OrderBy(p => p.Point.y).Last();
			letter.StartPointId = visible[0].Id;
			letter.EndPointId = end.Id;

			letter.GenerateCNCPath();
			var moves = letter.LetterCNCPath.Points;
			Assert.Equal(CNCMoveType.MoveSafe, moves[0].MoveType);
			Assert.Equal(visible[0].Point.x, moves[0].Destination.x);
			Assert.Equal(CNCMoveType.MoveNormal, moves[1].MoveType);
			// Straight runs are merged, so the moves number fewer than a tenth of the visible
			// points.
			Assert.True(moves.Count < visible.Count / 10);
			var last = moves[moves.Count - 1].Destination;
			Assert.Equal(end.Point.x, last.x);
			Assert.Equal(end.Point.y, last.y);
		}

		[Fact]
		public void CurvePassesThroughItsControlPoints()
		{
			var points = new Dictionary<int, PathPoint>();
			var pts = new[] { new Vector2(0, 0), new Vector2(10, 20), new Vector2(30, 5), new Vector2(50, 30) };
			foreach (var p in pts)
			{
				// The points are built by hand without a letter; each gets its Id from the
				// PathPoint itself.
				var pp = new PathPoint(p, 1f);
				points.Add(pp.Id, pp);
			}
			var ids = points.Keys.ToList();
			var connection = new PathPointInterpolationConnection(ids[0], ids[3]);
			// Without control points the curve is empty.
			Assert.Empty(connection.GetCurve(points));

			connection.AddCtrlPt(ids[1]);
			connection.AddCtrlPt(ids[2]);
			var curve = connection.GetCurve(points);
			// Four points give three spans of 101 samples each, so 303 in all.
			Assert.Equal(3 * 101, curve.Count);
			for (var i = 0; i < pts.Length; i++)
			{
				// Sample i·101 starts span i; for i = 3 the index 303 is clamped to 302, the last
				// sample, which must be the end point.
				var onCurve = curve[Math.Min(i * 101, curve.Count - 1)];
				Assert.True((onCurve - pts[i]).Length < 0.01f, "curve misses point " + i);
			}
			// Sample 150 lies 49 steps into the second span, well away from its start at (10, 20).
			Assert.True((curve[150] - new Vector2(10, 20)).Length > 1f);
		}
	}
}
