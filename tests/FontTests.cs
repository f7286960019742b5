/*
 * Tests for CNCFont covering four behaviours: replacing a letter by name, saving and loading in a
 * compact form and a full form, getting null for a font that is absent, and laying out text as
 * plot vectors. Each test instance gets its own temporary folder. The save and layout tests need
 * letters whose tool path has already been generated.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CNCFont.Tests
{
	public class FontTests : IDisposable
	{
		/// <summary>
		/// The GUID makes the folder unique, so tests that save fonts never read each other's
		/// files; xUnit builds a new instance for each test.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "cncfont-tests-" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// Runs after each test and deletes the folder with everything written into it.
		/// </summary>
		public void Dispose()
		{
			if (Directory.Exists(_dir))
				Directory.Delete(_dir, true);
		}

		/// <summary>
		/// Traces the letter and fills its LetterCNCPath, which the save and layout tests read.
		/// </summary>
		private static CNCLetter generated(string letter)
		{
			var cncLetter = new CNCLetter(letter, LetterTests.FontName);
			cncLetter.GenerateCNCPath();
			return cncLetter;
		}

		[Fact]
		public void AddingALetterAgainReplacesIt()
		{
			var font = new CNCFont("Test");
			var first = new CNCLetter("T", LetterTests.FontName);
			var second = new CNCLetter("T", LetterTests.FontName);
			font.AddLetter("T", first);
			font.AddLetter("T", second);

			Assert.Equal("Test", font.FontName);
			// Adding "T" a second time must leave one entry, the second letter, not two.
			Assert.Same(second, Assert.Single(font.Letters));
		}

		[Fact]
		public void SavesAndLoadsCompactAndFullFonts()
		{
			var font = new CNCFont("Test");
			var letter = generated("T");
			var ids = letter.PathPoints.Keys.ToList();
			// An extra safe connection lets the test check that the full form keeps connections.
			letter.AddOneWayConnection(ids[0], ids[1], PathPointConnectionType.Safe);
			font.AddLetter("T", letter);

			// False writes under CNCFonts and true under CNCFonts_debug, as the asserts below
			// check.
			CNCFont.SaveToFile(_dir, font, false);
			CNCFont.SaveToFile(_dir, font, true);
			var compact = CNCFont.LoadFromFile(_dir, "Test", false);
			var full = CNCFont.LoadFromFile(_dir, "Test", true);

			Assert.True(File.Exists(Path.Combine(_dir, "CNCFonts", "Test.cncfont")));
			Assert.True(File.Exists(Path.Combine(_dir, "CNCFonts_debug", "Test.cncfont")));
			var compactLetter = Assert.Single(compact.Letters);
			Assert.Equal("T", compactLetter.Letter);
			Assert.Equal(letter.LetterCNCPath.Points, compactLetter.LetterCNCPath.Points);
			// The compact form keeps only the tool path, so the traced points come back empty.
			Assert.Empty(compactLetter.PathPoints);
			Assert.Equal(letter.LetterCNCPath.GetVectors(), compactLetter.LetterCNCPath.GetVectors());
			var fullLetter = Assert.Single(full.Letters);
			Assert.Equal(letter.LetterCNCPath.Points, fullLetter.LetterCNCPath.Points);
			Assert.Equal(ids, fullLetter.PathPoints.Keys.ToList());
			Assert.Equal(ids[1], fullLetter.GetConnection(ids[0]).ToId);
		}

		[Fact]
		public void LoadingAFontThatIsNotThereGivesNull()
		{
			Assert.Null(CNCFont.LoadFromFile(_dir, "Test", false));
			var font = new CNCFont("Test");
			font.AddLetter("T", generated("T"));
			CNCFont.SaveToFile(_dir, font, true);

			// Only the full form exists now, so a compact load still gives null, and so does a
			// full load under another name.
			Assert.Null(CNCFont.LoadFromFile(_dir, "Test", false));
			Assert.Null(CNCFont.LoadFromFile(_dir, "Other", true));
		}

		[Fact]
		public void LaysOutTextAsScaledPlotVectors()
		{
			var font = new CNCFont("Test");
			font.AddLetter("T", generated("T"));
			font.AddLetter(" ", generated(" "));
			// The unknown "?" and the space, whose traced letter has no points, are expected to
			// add nothing, so the result equals the result for "TT".
			var one = font.GetPath("T", 130f, 10f, 20f);
			var two = font.GetPath("T? T", 130f, 10f, 20f);

			Assert.Equal(font.GetPath("TT", 130f, 10f, 20f), two);
			// The offsets 10 and 20 set the lowest x and y, and y reaches 150 = 20 + 130, so 130
			// sets the plotted height.
			Assert.Equal(10f, two.Min(v => v.x), 3);
			Assert.Equal(20f, two.Min(v => v.y), 3);
			Assert.Equal(150f, two.Max(v => v.y), 3);
			Assert.True(two.Max(v => v.x) - 10f > 1.9f * (one.Max(v => v.x) - 10f));
			// Some vector after the first letter's vectors has the pen up, which is the lift
			// between the two letters.
			Assert.Contains(two.Skip(one.Count), v => v.up);
		}
	}
}
