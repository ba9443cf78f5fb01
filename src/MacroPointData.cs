/*
 * Plain mutable record of a name, start/end indices, track number and macro line, without
 * validation.
 */
namespace evveto
{
    public class MacroPointData
    {
        public string Name;
        public int StartIndex;
        public int EndIndex;
        public int TrackNumber;
        public int MacroLine;
    }
}
