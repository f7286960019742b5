using System;
using System.Globalization;
using System.IO;

namespace CNCFont.Example
{
    /// <summary>
    /// Traces the letters of a text, keeps them in a font file, plots the text and writes the
    /// first letter as G-code. Arguments: font name, text, output folder.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string fontName = args.Length > 0 ? args[0] : "DejaVu Sans";
            string text = args.Length > 1 ? args[1] : "CNC";
            string outDir = args.Length > 2 ? args[2] : Directory.GetCurrentDirectory();

            CNCFont font = new CNCFont(fontName);
            foreach (char c in text)
            {
                string letter = c.ToString();
                // a space has no outline to trace
                if (char.IsWhiteSpace(c) || font.Letters.Exists(l => l.Letter == letter))
                    continue;
                CNCLetter cncLetter = new CNCLetter(letter, fontName);
                cncLetter.GenerateCNCPath();
                font.AddLetter(letter, cncLetter);
            }

            CNCFont.SaveToFile(outDir, font, false);
            CNCFont loaded = CNCFont.LoadFromFile(outDir, fontName, false);

            foreach (HPGLVector v in loaded.GetPath(text, 130f, 0f, 0f))
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", v.x, v.y, v.up));

            string gcodeFile = Path.Combine(outDir, fontName + ".nc");
            loaded.Letters[0].LetterCNCPath.Save(gcodeFile);
            Console.WriteLine(gcodeFile);
        }
    }
}
