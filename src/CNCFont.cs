/*
 * Turns glyph outlines of a named font family into machining paths and stores them per character
 * for engraving text. Each CNCLetter traces a glyph's GraphicsPath into short outline segments. It
 * drops a point midway between each segment start and the nearest intersection its perpendicular
 * finds, hides points whose DistToParents lies outside a median-centred band, and links the
 * visible rest, greedily or through added connections, into a CNCPath. CNCFont maps characters to
 * letters, serializes the set with BinaryFormatter and lays letters side by side in GetPath, and
 * CNCMove formats one move as a G-code style line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization.Formatters.Binary;

namespace CNCFont
{
    /// <summary>
    /// Serialized as a whole by BinaryFormatter in SaveToFile; GetPath looks letters up by
    /// converting each input char to a one-character string, so keys meant for text must have that
    /// form.
    /// </summary>
    [Serializable]
    public class CNCFont
    {
        private const string _fileExt = ".cncfont";
        /// <summary>
        /// Compact and full saves go to separate subfolders under the chosen directory, so both can
        /// exist side by side and LoadFromFile must be given the same flag that was used to save.
        /// </summary>
        private const string _subDirName = "CNCFonts\\";
        private const string _debugSubDirName = "CNCFonts_debug\\";

        private string _fontName;
        /// <summary>
        /// Keyed by the character text; AddLetter keeps at most one letter per key.
        /// </summary>
        private Dictionary<string, CNCLetter> _elements;


        public string FontName { get { return _fontName; } }

        /// <summary>
        /// Builds a new list on each call, so changing the list does not change the font; order
        /// follows the dictionary's enumeration.
        /// </summary>
        public List<CNCLetter> Letters
        {
            get
            {
                List<CNCLetter> cncLetters = new List<CNCLetter>();
                foreach (KeyValuePair<string, CNCLetter> keyvalpair in _elements)
                {
                    cncLetters.Add(keyvalpair.Value);
                }
                return cncLetters;
            }
        }


        public CNCFont()
        {
            _elements = new Dictionary<string, CNCLetter>();
        }

        public CNCFont(string fontName)
        {
            _elements = new Dictionary<string, CNCLetter>();
            _fontName = fontName;
        }

        /// <summary>
        /// Writes the file into the flag's subfolder, overwriting any existing one through
        /// FileMode.Create. The SaveAllInfo flag is set on every letter first because
        /// CNCLetter.GetObjectData reads it to decide whether outline and point data are written;
        /// the flag stays changed on the letters after the call.
        /// </summary>
        public static void SaveToFile(string dir, CNCFont font, bool saveAllInfo)
        {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Paths are built by plain string concatenation, so the trailing backslash must be
            // present before the subfolder name is appended.
            if (!dir.EndsWith("\\"))
                dir += "\\";

            if (saveAllInfo)
                dir += _debugSubDirName;
            else
                dir += _subDirName;

            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            foreach (KeyValuePair<string, CNCLetter> keyvalpair in font._elements)
            {
                keyvalpair.Value.SaveAllInfo = saveAllInfo;
            }

            using (System.IO.Stream stream = File.Open(dir + font.FontName + _fileExt, FileMode.Create))
            {
                BinaryFormatter bformatter = new BinaryFormatter();
                bformatter.Serialize(stream, font);
            }
        }

        /// <summary>
        /// Returns null when the directory, the flag's subfolder or the file is missing; a file
        /// that exists but cannot be read lets the formatter's exception propagate.
        /// </summary>
        public static CNCFont LoadFromFile(string dir, string fontName, bool loadAllInfo)
        {
            if (!Directory.Exists(dir))
                return null;

            if (!dir.EndsWith("\\"))
                dir += "\\";

            if (loadAllInfo)
                dir += _debugSubDirName;
            else
                dir += _subDirName;

            if (!Directory.Exists(dir))
                return null;

            string fullpath = dir + fontName + _fileExt;

            if (!File.Exists(fullpath))
                return null;

            CNCFont font = null;
            using (System.IO.Stream stream = File.Open(fullpath, FileMode.Open))
            {
                BinaryFormatter bformatter = new BinaryFormatter();
                font = (CNCFont)bformatter.Deserialize(stream);
            }

            // Raises the static PathPoint._curId above every path point key of the loaded letters:
            // for each letter with points it becomes at least that letter's largest key and is
            // then incremented, and later letters can only raise it. Example: keys up to 40, then
            // up to 25, give 41 and then 42. Letters saved without full info come back with empty
            // PathPoints and are skipped.
            foreach (CNCLetter letter in font.Letters)
            {
                if (letter.PathPoints != null && letter.PathPoints.Count > 0)
                {
                    foreach (KeyValuePair<int, PathPoint> keyvalpair in letter.PathPoints)
                        PathPoint._curId = Math.Max(PathPoint._curId, keyvalpair.Key);
                    PathPoint._curId++;  //this should give access to a free Id
                }
            }

            return font;
        }

        /// <summary>
        /// Replaces any letter already stored under the same key, so the latest call wins.
        /// </summary>
        public void AddLetter(string l, CNCLetter letter)
        {
            if (_elements.ContainsKey(l))
                _elements.Remove(l);
            _elements.Add(l, letter);
        }

        /// <summary>
        /// Concatenates the stored paths of the input's characters into one CNCPath placed at the
        /// given top-left corner and material height, then returns its vectors. Characters with no
        /// letter, or whose letter has an empty path, are skipped and do not move the cursor, so a
        /// space only adds room if the font holds a letter for it with a non-empty path.
        /// </summary>
        public IList<HPGLVector> GetPath(string inputText, float outMaterialHeight, float topLeftX, float topLeftY)
        {
            CNCPath cncPath = new CNCPath();

            cncPath.TopLeftX = topLeftX;
            cncPath.TopLeftY = topLeftY;
            cncPath.OutMaterialHeight = outMaterialHeight;

            Vector2 pos = new Vector2();
            float curWidth = 0f;

            for (int i = 0; i < inputText.Length; i++)
            {
                string cs = inputText[i].ToString();
                CNCLetter cncLetter = null;
                if (_elements.TryGetValue(cs, out cncLetter))
                {
                    CNCPath path = cncLetter.LetterCNCPath;
                    if (path != null && path.Points.Count > 0)
                    {
                        // pos.x is the running sum of the widths AddPath reported for earlier
                        // letters: with widths 30 and 25 the first letter starts at 0, the second
                        // at 30 and the third at 55.
                        pos.x += curWidth;
                        cncPath.AddPath(path, pos, out curWidth);    //get curWidth from method and use that to move next letter
                    }
                }

            }

            return cncPath.GetVectors();
        }




    }

    /// <summary>
    /// Implements ISerializable so the amount of saved data depends on SaveAllInfo; see
    /// GetObjectData and deserialize.
    /// </summary>
    [Serializable]
    public class CNCLetter : System.Runtime.Serialization.ISerializable
    {
        #region Properties
        /// <summary>
        /// Glyph outline split into pieces no longer than _maxSegmentLen; createPerpends makes one
        /// PerpendicularSegment per entry, in the same order.
        /// </summary>
        private List<Segment> _segments = new List<Segment>();
        public List<Segment> LetterOutline { get { return _segments; } }


        /// <summary>
        /// Rays built by GenerateCNCPath when it bridges a gap between distant points, exposed
        /// through Extras.
        /// </summary>
        private List<Segment> _extraSegments = new List<Segment>();
        public List<Segment> Extras { get { return _extraSegments; } }


        private List<PerpendicularSegment> _perpends = new List<PerpendicularSegment>();
        public List<PerpendicularSegment> Perpends { get { return _perpends; } }


        /// <summary>
        /// Candidate path points keyed by their Id; Visible is set by FilterPath,
        /// TogglePointVisible and addInterpolationPath, and only visible points are routed.
        /// </summary>
        private Dictionary<int, PathPoint> _pathPoints = new Dictionary<int, PathPoint>();
        public Dictionary<int, PathPoint> PathPoints { get { return _pathPoints; } }

        /// <summary>
        /// At most one outgoing connection per point, keyed by the source Id; every Add method
        /// ignores a second connection from the same source.
        /// </summary>
        private Dictionary<int, PathPointConnection> _extraConnections = new Dictionary<int, PathPointConnection>();
        public Dictionary<int, PathPointConnection> ExtraConnections { get { return _extraConnections; } }


        private CNCPath _cncPath;
        public CNCPath LetterCNCPath { get { return _cncPath; } }


        private System.Drawing.RectangleF _bounds;
        public System.Drawing.RectangleF Bounds { get { return _bounds; } }

        /// <summary>
        /// Upper bound on the length of every outline segment, in GraphicsPath units.
        /// </summary>
        private float _maxSegmentLen = 5f;

        /// <summary>
        /// -1 marks the statistics as not yet computed; FilterPath fills both once and reuses them
        /// afterwards, including after loading, since both are saved.
        /// </summary>
        private float _curMedian = -1f;
        public float Median { get { return _curMedian; } }

        private float _curDeviation = -1f;
        public float StdDev { get { return _curDeviation; } }

        /// <summary>
        /// Divisors for the deviation in FilterPath; a value at or below float.Epsilon falls back
        /// to a band of one full deviation on that side.
        /// </summary>
        private float _lowCutoffFactor = 1f;
        public float LowCutoffFactor { get { return _lowCutoffFactor; } set { _lowCutoffFactor = value; } }

        private float _hiCutoffFactor = 1f;
        public float HiCutoffFactor { get { return _hiCutoffFactor; } set { _hiCutoffFactor = value; } }


        private string _letter;
        public string Letter { get { return _letter; } }

        private bool _saveAllInfo;
        public bool SaveAllInfo { get { return _saveAllInfo; } set { _saveAllInfo = value; } }


        /// <summary>
        /// Chosen start and end point Ids, -1 when unset. GenerateCNCPath replaces a start that is
        /// 0 or below or not visible, and stops routing once it reaches the end Id.
        /// </summary>
        private int _startPathPointId;
        public int StartPointId { get { return _startPathPointId; } set { _startPathPointId = value; } }

        private int _endPathPointId;
        public int EndPointId { get { return _endPathPointId; } set { _endPathPointId = value; } }
        #endregion

        #region Constructor / Destructor
        /// <summary>
        /// Deserialization constructor called by the formatter; field initializers still run, so
        /// collections absent from the stream stay empty rather than null.
        /// </summary>
        public CNCLetter(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            deserialize(info);
        }

        /// <summary>
        /// Builds the glyph at em size 800, converts it to outline segments and runs the point
        /// pipeline. A glyph with no outline gives no segments and no path points, so FilterPath
        /// returns at once and both point Ids stay -1.
        /// </summary>
        public CNCLetter(string letter, string fontname)
        {
            _letter = letter;

            System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath();
            gp.AddString(letter, new System.Drawing.FontFamily(fontname), (int)System.Drawing.FontStyle.Regular, 800f, new System.Drawing.Point(0, -100), System.Drawing.StringFormat.GenericDefault);

            _bounds = gp.GetBounds();
            // Both arrays are empty when the path has no points, so the loop below does not run.
            byte[] types = gp.PointCount > 0 ? gp.PathTypes : new byte[0];
            System.Drawing.PointF[] pathPoints = gp.PointCount > 0 ? gp.PathPoints : new System.Drawing.PointF[0];
            // Index of the first point of the current figure, -1 when the next point opens a new
            // one; needed to close the figure back to its start.
            int figureStart = -1;

            int bezierPointCount = 0;

            for (int i = 0; i < pathPoints.Length; i++)
            {
                if (figureStart < 0)
                {
                    figureStart = i;
                }
                byte ptype = types[i];
                // CloseSubpath and PathMarker are flag bits; clearing them leaves the base type,
                // so the comparisons below can match Line or Bezier3. A Start point adds nothing
                // itself and only becomes the begin of the next piece.
                bool ending = (ptype & (byte)PathPointType.CloseSubpath) > 0;
                if (ending)
                    ptype = (byte)(ptype & (0xFF ^ (byte)PathPointType.CloseSubpath));

                ptype = (byte)(ptype & (0xFF ^ (byte)PathPointType.PathMarker));

                if (ptype == (byte)PathPointType.Bezier3)  //bezier points come in 3's
                {
                    bezierPointCount++;
                    // On the third consecutive Bezier3 point, the anchor at i-3 plus the three
                    // points form one cubic. A Line point resets the count so a partial run is not
                    // joined with later points.
                    if (bezierPointCount == 3)
                    {
                        addBezierSegment(new Vector2(pathPoints[i - 3].X, pathPoints[i - 3].Y),
                                         new Vector2(pathPoints[i - 2].X, pathPoints[i - 2].Y),
                                         new Vector2(pathPoints[i - 1].X, pathPoints[i - 1].Y),
                                         new Vector2(pathPoints[i].X, pathPoints[i].Y));
                        bezierPointCount = 0;
                    }
                }
                else if (ptype == (byte)PathPointType.Line)
                {
                    bezierPointCount = 0;
                    if (i > 0)
                        addSegment(new Vector2(pathPoints[i - 1].X, pathPoints[i - 1].Y),
                                   new Vector2(pathPoints[i].X, pathPoints[i].Y));
                }

                // A point carrying CloseSubpath ends the figure: a segment back to its first point
                // closes the outline, and figureStart is reset for the next figure.
                if (ending)
                {
                    addSegment(new Vector2(pathPoints[i].X, pathPoints[i].Y),
                               new Vector2(pathPoints[figureStart].X, pathPoints[figureStart].Y));
                    figureStart = -1;
                }
            }

            gp.Dispose();

            _startPathPointId = -1;
            _endPathPointId = -1;

            // Order matters: perpendiculars are built from _segments, path points from the
            // perpendiculars, and filtering from the path points.
            createPerpends();

            findPath();

            FilterPath();
        }
        #endregion

        /// <summary>
        /// Samples the cubic at subDivide+1 evenly spaced t values and joins consecutive samples.
        /// subDivide is the control polygon length over _maxSegmentLen, rounded up: legs 4, 6 and 5
        /// give 15/5 = 3 pieces at t = 0, 1/3, 2/3 and 1. addSegment still splits any chord that
        /// comes out longer.
        /// </summary>
        private void addBezierSegment(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4)
        {
            int subDivide = (int)Math.Ceiling(((p2 - p1).Length + (p3 - p2).Length + (p4 - p3).Length) / _maxSegmentLen);

            Vector2 startPt = new Vector2();
            for (int s = 0; s <= subDivide; s++)
            {
                //Bezier Segments are subdivided into smaller segments so that all Segments have length <= _maxSegmentLen
                float t = (float)s / subDivide;
                // Clamps t against rounding above 1 at the last sample.
                t = Math.Min(t, 1f);
                Vector2 littlePt = (1f - t) * (1f - t) * (1f - t) * p1 +
                                   3f * (1f - t) * (1f - t) * t * p2 +
                                   3f * (1f - t) * t * t * p3 +
                                   t * t * t * p4;

                if (s > 0)
                {
                    addSegment(startPt, littlePt);
                }
                startPt = littlePt;
            }
        }

        /// <summary>
        /// Adds begin to end as one segment if it is at most _maxSegmentLen long; otherwise as
        /// equal steps along the same direction, with the remainder in the last piece, so length 12
        /// gives pieces of 5, 5 and 2. A zero-length input is added as one zero-length segment.
        /// </summary>
        private void addSegment(Vector2 begin, Vector2 end)
        {
            Vector2 diff = end - begin;
            float length = diff.Length;

            if (length <= _maxSegmentLen)
            {
                _segments.Add(new Segment(begin, end));
                return;
            }

            int subDivideTimes = (int)Math.Ceiling(length / _maxSegmentLen);

            float distSoFar = 0f;
            diff.Normalize();
            Vector2 curBegin = begin;
            Vector2 curEnd;
            for (int i = 0; i < subDivideTimes; i++)
            {
                // Capping by the remaining distance makes the last piece end exactly at end rather
                // than past it.
                float distToTravel = Math.Min(_maxSegmentLen, (length - distSoFar));
                curEnd = curBegin + (distToTravel * diff);
                _segments.Add(new Segment(curBegin, curEnd));
                curBegin = curEnd;
                distSoFar += distToTravel;
            }

        }

        private void createPerpends()
        {
            for (int i = 0; i < _segments.Count; i++)
            {
                _perpends.Add(new PerpendicularSegment(_segments[i]));
            }
        }

        /// <summary>
        /// For each perpendicular, takes the intersection nearest to its segment's Begin and adds a
        /// PathPoint at their midpoint, passing half their distance as the second argument. A
        /// perpendicular with no intersection adds no point.
        /// </summary>
        private void findPath()
        {
            List<Vector2> perpendicularIntersections = new List<Vector2>();

            foreach (PerpendicularSegment ps in _perpends)
            {
                ps.FindPerpendicularIntersectionWith(_segments, perpendicularIntersections);
                Vector2 segmentPoint = ps.Segment.Begin;
                if (perpendicularIntersections.Count > 0)
                {
                    Vector2 closestIntersection = perpendicularIntersections[0];
                    // Squared lengths are compared to avoid square roots; they order candidates
                    // the same way real distances would.
                    float distToCheckSquared = (closestIntersection - segmentPoint).LengthSquared;
                    foreach (Vector2 pt in perpendicularIntersections)
                    {
                        Vector2 distVec = pt - segmentPoint;
                        if (distVec.LengthSquared < distToCheckSquared)
                        {
                            distToCheckSquared = distVec.LengthSquared;
                            closestIntersection = pt;
                        }
                    }

                    PathPoint pp = new PathPoint(0.5f * (closestIntersection + segmentPoint), (closestIntersection - segmentPoint).Length / 2f);
                    _pathPoints.Add(pp.Id, pp);
                }
            }
        }

        /// <summary>
        /// Hides path points whose DistToParents falls outside a band around the median and shows
        /// all others, so calling it again undoes manual visibility changes. The band is median ±
        /// deviation / factor: median 10, deviation 4, HiCutoffFactor 2 and LowCutoffFactor 0 give
        /// an upper limit of 12 and a lower one of 6. Larger factors narrow the band.
        /// </summary>
        public void FilterPath()
        {
            if (_pathPoints.Count == 0)
                return;

            // The spread is a population standard deviation around the mean, while the band centre
            // is the median. Both are computed once; later calls, such as after changing a cutoff
            // factor, reuse them.
            if (_curMedian < 0f || _curDeviation < 0f)
            {
                //computes mean and standard deviation
                float mean = 0f;
                float deviation = 0f;

                foreach (KeyValuePair<int, PathPoint> keyvalpair in _pathPoints)
                    mean += keyvalpair.Value.DistToParents;
                mean /= _pathPoints.Count;

                foreach (KeyValuePair<int, PathPoint> keyvalpair in _pathPoints)
                    deviation += ((keyvalpair.Value.DistToParents - mean) * (keyvalpair.Value.DistToParents - mean));

                _curDeviation = (float)Math.Sqrt(deviation / _pathPoints.Count);


                _curMedian = calcMedian();
            }

            //one standard deviation... can be changed
            float hiCutoff = _curMedian + _curDeviation;
            float lowCutoff = _curMedian - _curDeviation;

            if (_hiCutoffFactor > float.Epsilon)
                hiCutoff = _curMedian + _curDeviation / _hiCutoffFactor;

            if (_lowCutoffFactor > float.Epsilon)
                lowCutoff = _curMedian - _curDeviation / _lowCutoffFactor;

            foreach (KeyValuePair<int, PathPoint> keyvalpair in _pathPoints)
            {
                if (keyvalpair.Value.DistToParents > hiCutoff)
                    keyvalpair.Value.Visible = false;
                else if (keyvalpair.Value.DistToParents < lowCutoff)
                    keyvalpair.Value.Visible = false;
                else
                    keyvalpair.Value.Visible = true;
            }
        }

        private void hideNearestTo(Dictionary<int, PathPoint> points, Vector2 pt, int excludeId, float maxDist)
        {
            foreach (KeyValuePair<int, PathPoint> keyvalpair in _pathPoints)
            {
                if (keyvalpair.Key == excludeId)
                    continue;
                float dist = (keyvalpair.Value.Point - pt).Length;
                if (dist <= maxDist)
                {
                    keyvalpair.Value.Visible = false;
                }
            }
        }

        /// <summary>
        /// Middle DistToParents of the list after its default sort, or the average of the two
        /// middle ones: 5 entries give index 2, and 4 entries average indexes 1 and 2. Only reached
        /// with at least one point, since FilterPath returns on an empty set.
        /// </summary>
        private float calcMedian()
        {
            List<PathPoint> values = new List<PathPoint>(_pathPoints.Values);
            values.Sort();

            if (values.Count % 2 > 0)
            {
                int idx = (values.Count + 1) / 2 - 1;
                return values[idx].DistToParents;
            }
            else
            {
                int idx = values.Count / 2;
                return (values[idx].DistToParents + values[idx - 1].DistToParents) / 2f;
            }
        }

        /// <summary>
        /// Replaces the letter's CNCPath with a route through the visible path points. Starting at
        /// StartPointId or the first visible point, it follows an extra connection leaving the
        /// current point or jumps to the nearest unvisited visible point, until it reaches
        /// EndPointId or no candidate is left. On a letter loaded without full info the point set
        /// is empty, so this leaves an empty path in place of the loaded one.
        /// </summary>
        public void GenerateCNCPath()
        {
            if (_cncPath != null)
                _cncPath.Clear();

            _cncPath = new CNCPath();

            int id;
            // points holds the same PathPoint objects as _pathPoints, so Visible changes made
            // through it persist in the letter.
            Dictionary<int, PathPoint> points = getVisiblePoints(out id);
            if (points == null || points.Count == 0 || id < 0)
                return;

            // A stored start of 0 or below, or one no longer visible, falls back to the first
            // visible point in the dictionary's enumeration order.
            if (_startPathPointId <= 0 || !points.ContainsKey(_startPathPointId))
                _startPathPointId = id;

            PathPoint pt = points[_startPathPointId];
            _cncPath.AddPoint(pt.Point, CNCMoveType.MoveSafe);
            _cncPath.AddPoint(pt.Point, CNCMoveType.MoveNormal);
            PathPoint prev = pt;

            // prevPts keeps the most recent points as a spacing reference; with lookAheadLen 5 it
            // holds at most four, since the oldest is dropped once the count reaches five.
            int lookAheadLen = 5;
            List<PathPoint> prevPts = new List<PathPoint>();
            pt = points[_startPathPointId];
            points.Remove(_startPathPointId);
            PathPointConnection takenConnection = null;

            // The condition is always true; the loop ends only through the break and return
            // statements below.
            while (points.Count >= 0)
            {
                // -1 while fewer than two recent points exist, which turns off both the gap check
                // below and point absorption in addInterpolationPath.
                float avgPrevPtsDist = getAvgPointsDist(prevPts);

                PathPointConnection ppc = getConnection(pt.Id);
                // The other half of the two-way connection last crossed is not taken back.
                if (ppc != null && takenConnection != null && ppc.FromId == takenConnection.ToId && ppc.ToId == takenConnection.FromId)
                    ppc = null;
                if (ppc != null)
                {
                    PathPoint fromPoint = _pathPoints[ppc.FromId];
                    PathPoint toPoint = _pathPoints[ppc.ToId];
                    // A connection is used only if both endpoints are visible; otherwise routing
                    // falls through to the nearest-neighbour step from the current point.
                    if (fromPoint.Visible && toPoint.Visible)
                    {
                        if (ppc.ConnectionType == PathPointConnectionType.Normal)
                        {
                            _cncPath.AddPoint(fromPoint.Point, CNCMoveType.MoveNormal);
                            _cncPath.AddPoint(toPoint.Point, CNCMoveType.MoveNormal);
                        }
                        else if (ppc.ConnectionType == PathPointConnectionType.Safe)
                        {
                            _cncPath.AddSafePoint(fromPoint.Point);
                            _cncPath.AddPoint(toPoint.Point, CNCMoveType.MoveNormal);
                        }
                        else if (ppc.ConnectionType == PathPointConnectionType.Interpolation)
                        {
                            addInterpolationPath((PathPointInterpolationConnection)ppc, points, avgPrevPtsDist);
                        }

                        prev = fromPoint;
                        pt = toPoint;

                        // The target leaves the working set so the nearest-neighbour search will
                        // not return to it.
                        points.Remove(toPoint.Id);
                        takenConnection = ppc;
                        if (pt.Id == _endPathPointId)
                            return;
                        continue;
                    }
                }

                if (pt.Id == _endPathPointId)
                    break;

                int nearestPtId = getNearestTo(points, pt);
                if (nearestPtId < 0)
                    break;
                PathPoint next = points[nearestPtId];


                Vector2 dist = next.Point - pt.Point;

                float distLength = dist.Length;

                bool addPoint = true;

                // Gap bridging: if next is more than three times the recent average spacing away
                // (average 2, gap 7 > 6), a 100-unit ray goes forward from the current point along
                // its last direction, and another from next along the direction from next's own
                // nearest neighbour toward it. Their intersection, if any, becomes an extra corner
                // move and resets the spacing history.
                if (avgPrevPtsDist > 0f && distLength > avgPrevPtsDist * 3f)
                {
                    int newPathPt = getNearestTo(points, next, nearestPtId);
                    if (newPathPt >= 0)
                    {
                        Vector2 nextLineDir = next.Point - points[newPathPt].Point;
                        nextLineDir.Normalize();
                        Vector2 lastLineDir = pt.Point - prev.Point;
                        lastLineDir.Normalize();
                        Segment extraSeg1 = new Segment(pt.Point, pt.Point + 100 * lastLineDir);
                        Segment extraSeg2 = new Segment(next.Point, next.Point + 100 * nextLineDir);
                        _extraSegments.Add(extraSeg1);
                        _extraSegments.Add(extraSeg2);

                        Vector2 intersection;
                        if (extraSeg1.Intersection(extraSeg2, out intersection))
                        {
                            _cncPath.AddPoint(intersection, CNCMoveType.MoveNormal);
                            prevPts.Clear();
                            addPoint = false;
                        }
                    }
                }

                // The current point enters the history only when no corner was inserted, so the
                // average restarts from points after the bridge.
                if (addPoint)
                {
                    prevPts.Add(pt);
                    if (prevPts.Count >= lookAheadLen)
                        prevPts.RemoveAt(0);
                }

                // next is always added, after any corner point.
                _cncPath.AddPoint(next.Point, CNCMoveType.MoveNormal);

                points.Remove(nearestPtId);
                prev = pt;
                pt = next;
            }
        }

        /// <summary>
        /// Emits the connection's curve points, then walks from the source point to its nearest
        /// remaining visible point while each step is at most three times avgPrevPointsDist. Each
        /// reached point is removed from vps, the caller's working set, and the point left behind
        /// is hidden. The walk stops at the connection's target, when no visible point remains, or
        /// at a longer step, and the last point reached stays visible: with average 2 a neighbour 5
        /// away is absorbed, one 7 away stops it.
        /// </summary>
        private void addInterpolationPath(PathPointInterpolationConnection ppic, Dictionary<int, PathPoint> vps, float avgPrevPointsDist)
        {
            List<Vector2> pts = ppic.GetCurve(_pathPoints);
            for (int i = 0; i < pts.Count; i++)
                _cncPath.AddPoint(pts[i], CNCMoveType.MoveNormal, false);

            PathPoint prev = _pathPoints[ppic.FromId];
            while (vps.Count > 0)
            {
                int otherId = getNearestTo(vps, prev);
                if (otherId < 0 || otherId == ppic.ToId)
                    return;

                PathPoint other = vps[otherId];

                if (!((other.Point - prev.Point).Length <= avgPrevPointsDist * 3f))
                    break;


                prev.Visible = false;
                vps.Remove(otherId);
                prev = other;
            }
        }

        /// <summary>
        /// Mean distance between consecutive points in list order: points at 0, 2 and 6 along a
        /// line give (2 + 4) / 2 = 3; fewer than two points return -1.
        /// </summary>
        private float getAvgPointsDist(List<PathPoint> points)
        {
            if (points.Count < 2)
                return -1f;

            float dist = 0f;
            for (int i = 1; i < points.Count; i++)
            {
                dist += (points[i - 1].Point - points[i].Point).Length;
            }
            dist /= (points.Count - 1);

            return dist;
        }

        private PathPointConnection getConnection(int fromId)
        {
            if (_extraConnections.ContainsKey(fromId))
                return _extraConnections[fromId];
            return null;
        }

        /// <summary>
        /// Copies the visible points into a new dictionary so GenerateCNCPath can remove visited
        /// ones without touching _pathPoints; firstVisibleId is the first visible Id in enumeration
        /// order, -1 if none.
        /// </summary>
        private Dictionary<int, PathPoint> getVisiblePoints(out int firstVisibleId)
        {
            Dictionary<int, PathPoint> points = new Dictionary<int, PathPoint>();
            firstVisibleId = -1;

            foreach (KeyValuePair<int, PathPoint> keyvalpair in _pathPoints)
            {
                PathPoint pp = keyvalpair.Value;
                if (pp.Visible)
                {
                    points.Add(pp.Id, pp);
                    if (firstVisibleId < 0)
                        firstVisibleId = pp.Id;
                }
            }
            return points;
        }

        private int getNearestTo(Dictionary<int, PathPoint> points, PathPoint pt)
        {
            return getNearestTo(points, pt, -1);
        }
        /// <summary>
        /// Linear scan for the nearest visible point other than excludeId; ties keep the first one
        /// met, and -1 means no visible candidate.
        /// </summary>
        private int getNearestTo(Dictionary<int, PathPoint> points, PathPoint pt, int excludeId)
        {
            float distToCheck = float.MaxValue;
            int closestId = -1;
            foreach (KeyValuePair<int, PathPoint> keyvalpair in points)
            {
                PathPoint point = keyvalpair.Value;
                if (point.Id == excludeId)
                    continue;

                float dist = (point.Point - pt.Point).Length;
                if (dist < distToCheck && point.Visible)
                {
                    distToCheck = dist;
                    closestId = point.Id;
                }
            }

            return closestId;
        }

        /// <summary>
        /// Finds the path point nearest to a screen position regardless of visibility and returns
        /// its Id only if it lies within radius, comparing squared values: radius 3 accepts a
        /// squared distance up to 9. Returns -1 when no point is close enough or the letter has no
        /// points.
        /// </summary>
        public int GetPathPointIdFromPos(System.Drawing.Point point, float radius)
        {
            Vector2 pt = new Vector2(point.X, point.Y);
            float distToCheck = float.MaxValue;
            int closestId = -1;
            foreach (KeyValuePair<int, PathPoint> keyvalpair in _pathPoints)
            {
                float dist = (keyvalpair.Value.Point - pt).LengthSquared;
                if (dist < distToCheck)
                {
                    distToCheck = dist;
                    closestId = keyvalpair.Key;
                }

            }

            if (distToCheck <= radius * radius)
                return closestId;
            return -1;
        }

        /// <summary>
        /// Keeps the first connection from a point: a later call with the same from is ignored
        /// rather than replacing it, so RemoveConnection must come first to change it.
        /// </summary>
        public void AddOneWayConnection(int from, int to, PathPointConnectionType type)
        {
            if (_extraConnections.ContainsKey(from))
                return;

            PathPointConnection ppc = new PathPointConnection(from, to, type);
            _extraConnections.Add(from, ppc);
        }
        /// <summary>
        /// Each direction is added separately, so if one end already has an outgoing connection
        /// only the other direction is created.
        /// </summary>
        public void AddTwoWayConnection(int from, int to, PathPointConnectionType type)
        {
            AddOneWayConnection(from, to, type);
            AddOneWayConnection(to, from, type);
        }

        /// <summary>
        /// Removes only the connection leaving endpoint; the reverse half of a two-way connection
        /// stays.
        /// </summary>
        public void RemoveConnection(int endpoint)
        {
            _extraConnections.Remove(endpoint);
        }

        public void RemoveAllConnections()
        {
            _extraConnections.Clear();
        }

        /// <summary>
        /// Throws KeyNotFoundException for an Id not in _pathPoints; the change lasts until the
        /// next FilterPath call.
        /// </summary>
        public void TogglePointVisible(int ptId, bool visible)
        {
            _pathPoints[ptId].Visible = visible;
        }

        /// <summary>
        /// Always writes the generated path, bounds, letter, start and end Ids and filter
        /// statistics; outline, perpendiculars, path points, rays and connections are written only
        /// when SaveAllInfo is set. Keys must match those read in deserialize.
        /// </summary>
        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            info.AddValue("_saveAllInfo", _saveAllInfo);

            info.AddValue("_cncPath", _cncPath);
            info.AddValue("_bounds", _bounds);
            info.AddValue("_letter", _letter);

            info.AddValue("_startPathPointId", _startPathPointId);
            info.AddValue("_endPathPointId", _endPathPointId);

            info.AddValue("_curMedian", _curMedian);
            info.AddValue("_curDeviation", _curDeviation);
            info.AddValue("_lowCutoffFactor", _lowCutoffFactor);
            info.AddValue("_hiCutoffFactor", _hiCutoffFactor);

            if (_saveAllInfo)
            {
                info.AddValue("_segments", _segments);
                info.AddValue("_perpends", _perpends);
                info.AddValue("_pathPoints", _pathPoints);
                info.AddValue("_extraSegments", _extraSegments);
                info.AddValue("_extraConnections", _extraConnections);
            }
        }

        /// <summary>
        /// Mirrors GetObjectData; the flag is read first because it decides whether the geometry
        /// entries exist in the stream.
        /// </summary>
        private void deserialize(System.Runtime.Serialization.SerializationInfo info)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            _saveAllInfo = (bool)(info.GetValue("_saveAllInfo", typeof(bool)));

            _cncPath = (CNCPath)info.GetValue("_cncPath", typeof(CNCPath));
            _bounds = (System.Drawing.RectangleF)info.GetValue("_bounds", typeof(System.Drawing.RectangleF));
            _letter = (string)info.GetValue("_letter", typeof(string));

            _startPathPointId = (int)info.GetValue("_startPathPointId", typeof(int));
            _endPathPointId = (int)info.GetValue("_endPathPointId", typeof(int));

            _curMedian = (float)info.GetValue("_curMedian", typeof(float));
            _curDeviation = (float)info.GetValue("_curDeviation", typeof(float));
            _lowCutoffFactor = (float)info.GetValue("_lowCutoffFactor", typeof(float));
            _hiCutoffFactor = (float)info.GetValue("_hiCutoffFactor", typeof(float));

            if (_saveAllInfo)
            {
                _segments = (List<Segment>)info.GetValue("_segments", typeof(List<Segment>));
                _perpends = (List<PerpendicularSegment>)info.GetValue("_perpends", typeof(List<PerpendicularSegment>));
                _pathPoints = (Dictionary<int, PathPoint>)info.GetValue("_pathPoints", typeof(Dictionary<int, PathPoint>));

                _extraSegments = (List<Segment>)info.GetValue("_extraSegments", typeof(List<Segment>));
                _extraConnections = (Dictionary<int, PathPointConnection>)info.GetValue("_extraConnections", typeof(Dictionary<int, PathPointConnection>));
            }
        }

        /// <summary>
        /// Same first-wins rule as AddOneWayConnection, but stores a
        /// PathPointInterpolationConnection, which GenerateCNCPath casts to in its Interpolation
        /// branch.
        /// </summary>
        public void AddInterpolationConnection(int id1, int id2)
        {
            if (_extraConnections.ContainsKey(id1))
                return;

            PathPointInterpolationConnection ppic = new PathPointInterpolationConnection(id1, id2);
            _extraConnections.Add(id1, ppic);
        }

        /// <summary>
        /// Public form of getConnection: the connection leaving startId, or null when none exists.
        /// </summary>
        public PathPointConnection GetConnection(int startId)
        {
            if (_extraConnections.ContainsKey(startId))
                return _extraConnections[startId];

            return null;
        }
    }


    /// <summary>
    /// One machine move, a move type plus a 3D destination, printed by ToString as a single G-code
    /// style line.
    /// </summary>
    [Serializable]
    public struct CNCMove
    {
        private CNCMoveType _moveType;
        public CNCMoveType MoveType { get { return _moveType; } set { _moveType = value; } }

        private Vector3 _destination;
        public Vector3 Destination { get { return _destination; } set { _destination = value; } }


        public CNCMove(Vector3 dest, CNCMoveType mt)
        {
            _moveType = mt;
            _destination = dest;
        }

        /// <summary>
        /// Uses its own NumberFormatInfo so the decimal separator is a dot whatever the current
        /// culture, with three decimals: MoveNormal to (1.5, 2, -0.25) gives
        /// G01X1.500Y2.000Z-0.250.
        /// </summary>
        public override string ToString()
        {
            System.Globalization.NumberFormatInfo numFormat = new System.Globalization.NumberFormatInfo();
            numFormat.NumberDecimalSeparator = ".";
            numFormat.NumberDecimalDigits = 3;
            return string.Format("{0}X{1}Y{2}Z{3}", GetMoveTypeString(_moveType), _destination.x.ToString("f", numFormat),
                                     _destination.y.ToString("f", numFormat), _destination.z.ToString("f", numFormat));
        }

        /// <summary>
        /// Only MoveFast and MoveNormal map to a code; any other type, such as MoveSafe, returns
        /// null, which string.Format in ToString prints as an empty string.
        /// </summary>
        public static string GetMoveTypeString(CNCMoveType moveType)
        {
            switch (moveType)
            {
                case CNCMoveType.MoveFast: return "G00";
                case CNCMoveType.MoveNormal: return "G01";
            }
            return null;
        }
    }
}
