/*
 * A plain record for one piano-roll note; fields only, no logic.
 */
using System.Media;

namespace evveto
{
	/// <summary>
	/// ピアノロールに描画するためのノート情報単体を格納するクラス
	/// </summary>
	public class PianoRollNote
	{
		public int Track;
		public int NoteNumber;
		public int StartNote;
		public double GateTime;
		public double StartPoint;
	}
}
