// Stand-in for Bass.Net's Winamp add-on (Un4seen.Bass.AddOn.Winamp, not served by any registry).
// A plug-in is only a handle for an existing file: no plug-in code is loaded or run, so streams
// are the silent stand-in streams of Un4seen.Bass.Bass and no dialog is ever shown.
using System;
using System.Collections.Generic;
using System.IO;

namespace Un4seen.Bass.AddOn.Winamp
{
    public static class BassWinamp
    {
        private static readonly HashSet<int> Plugins = new HashSet<int>();
        private static int NextHandle = 1;

        // 0 when the plug-in file does not exist.
        public static int BASS_WINAMP_LoadPlugin(string file)
        {
            if (!File.Exists(file))
            {
                Bass.Fail(BASSError.BASS_ERROR_FILEOPEN);
                return 0;
            }
            int handle = NextHandle++;
            Plugins.Add(handle);
            Bass.Succeed();
            return handle;
        }

        public static bool BASS_WINAMP_UnloadPlugin(int handle)
        {
            return Plugins.Remove(handle) ? Bass.Succeed() : Bass.Fail(BASSError.BASS_ERROR_HANDLE);
        }

        // 0 unless the file exists and a plug-in is loaded; BASS_ErrorGetCode then says which.
        public static int BASS_WINAMP_StreamCreate(string file, BASSFlag flags)
        {
            if (!File.Exists(file))
            {
                Bass.Fail(BASSError.BASS_ERROR_FILEOPEN);
                return 0;
            }
            if (Plugins.Count == 0)
            {
                Bass.Fail(BASSError.BASS_ERROR_FILEFORM);
                return 0;
            }
            return Bass.CreateStream((flags & BASSFlag.BASS_STREAM_DECODE) != 0);
        }

        // There is no plug-in to show its information dialog.
        public static bool BASS_WINAMP_InfoDlg(string file, IntPtr win)
        {
            return Bass.Fail(BASSError.BASS_ERROR_NOTAVAIL);
        }
    }
}
