// Stand-in for Bass.Net's Un4seen.Bass.Bass (the BASS audio library, not served by any registry).
// It renders no sound and opens no device: one default device is listed, and a stream is only a
// position in bytes of 16-bit mono 44,100 Hz samples. A playing stream's position follows the
// wall clock; a decode stream hands out silence for DecodeLengthSeconds and then no more bytes.
// Enum values are the stand-in's own.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Un4seen.Bass
{
    public static class Bass
    {
        // Length of the silence a decode stream gives before it ends.
        private const int DecodeLengthSeconds = 10;
        private const int SampleRate = 44100;
        private const int BytesPerSample = 2;

        private static readonly Dictionary<int, Channel> Channels = new Dictionary<int, Channel>();
        private static int NextHandle = 1;
        // -1 while BASS is not initialised; the only device is 0.
        private static int Device = -1;
        private static BASSError LastError = BASSError.BASS_OK;

        // Device -1 means the default device, which is device 0. The frequency is not used.
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            if (device != -1 && device != 0) return Fail(BASSError.BASS_ERROR_DEVICE);
            Device = 0;
            return Succeed();
        }

        // Frees every stream as well.
        public static bool BASS_Free()
        {
            if (Device == -1) return Fail(BASSError.BASS_ERROR_INIT);
            Device = -1;
            Channels.Clear();
            return Succeed();
        }

        // Pauses every stream.
        public static bool BASS_Stop()
        {
            if (Device == -1) return Fail(BASSError.BASS_ERROR_INIT);
            foreach (Channel channel in Channels.Values) channel.Clock.Stop();
            return Succeed();
        }

        public static BASS_DEVICEINFO[] BASS_GetDeviceInfos()
        {
            Succeed();
            return new[] { new BASS_DEVICEINFO("Default") };
        }

        public static int BASS_GetDevice()
        {
            if (Device == -1)
            {
                Fail(BASSError.BASS_ERROR_INIT);
                return -1;
            }
            Succeed();
            return Device;
        }

        public static bool BASS_SetDevice(int device)
        {
            if (device != 0) return Fail(BASSError.BASS_ERROR_DEVICE);
            if (Device == -1) return Fail(BASSError.BASS_ERROR_INIT);
            return Succeed();
        }

        // No BASS plug-ins are ever loaded (the Winamp ones belong to BassWinamp), so handle 0,
        // meaning all of them, frees nothing.
        public static bool BASS_PluginFree(int handle)
        {
            return handle == 0 ? Succeed() : Fail(BASSError.BASS_ERROR_HANDLE);
        }

        public static bool BASS_StreamFree(int handle)
        {
            return Channels.Remove(handle) ? Succeed() : Fail(BASSError.BASS_ERROR_HANDLE);
        }

        // A decode stream cannot be played; its position moves only with BASS_ChannelGetData.
        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            if (!Channels.TryGetValue(handle, out Channel channel)) return Fail(BASSError.BASS_ERROR_HANDLE);
            if (channel.Decode) return Fail(BASSError.BASS_ERROR_DECODE);
            if (restart)
            {
                channel.Position = 0;
                channel.Clock.Reset();
            }
            channel.Clock.Start();
            return Succeed();
        }

        // Stopping and pausing both hold the position.
        public static bool BASS_ChannelStop(int handle)
        {
            return BASS_ChannelPause(handle);
        }

        public static bool BASS_ChannelPause(int handle)
        {
            if (!Channels.TryGetValue(handle, out Channel channel)) return Fail(BASSError.BASS_ERROR_HANDLE);
            channel.Clock.Stop();
            return Succeed();
        }

        public static long BASS_ChannelGetPosition(int handle)
        {
            if (!Channels.TryGetValue(handle, out Channel channel))
            {
                Fail(BASSError.BASS_ERROR_HANDLE);
                return -1;
            }
            Succeed();
            return channel.Position + SecondsToBytes(channel.Clock.Elapsed.TotalSeconds);
        }

        // The position is rounded down to a whole sample; below 0 it becomes 0.
        public static bool BASS_ChannelSetPosition(int handle, long pos)
        {
            if (!Channels.TryGetValue(handle, out Channel channel)) return Fail(BASSError.BASS_ERROR_HANDLE);
            channel.Position = Math.Max(0, pos) / BytesPerSample * BytesPerSample;
            bool playing = channel.Clock.IsRunning;
            channel.Clock.Reset();
            if (playing) channel.Clock.Start();
            return Succeed();
        }

        public static long BASS_ChannelSeconds2Bytes(int handle, double pos)
        {
            if (!Channels.ContainsKey(handle))
            {
                Fail(BASSError.BASS_ERROR_HANDLE);
                return -1;
            }
            Succeed();
            return SecondsToBytes(pos);
        }

        // Fills the buffer with up to length bytes of silence from a decode stream and returns
        // their count, which is 0 once the stream has ended.
        public static int BASS_ChannelGetData(int handle, byte[] buffer, int length)
        {
            if (!Channels.TryGetValue(handle, out Channel channel))
            {
                Fail(BASSError.BASS_ERROR_HANDLE);
                return -1;
            }
            if (!channel.Decode)
            {
                Fail(BASSError.BASS_ERROR_NOTAVAIL);
                return -1;
            }
            long left = SecondsToBytes(DecodeLengthSeconds) - channel.Position;
            int count = (int)Math.Max(0, Math.Min(Math.Min(length, buffer.Length), left)) / BytesPerSample * BytesPerSample;
            Array.Clear(buffer, 0, count);
            channel.Position += count;
            Succeed();
            return count;
        }

        // Why the last call failed, or BASS_OK.
        public static BASSError BASS_ErrorGetCode() => LastError;

        internal static int CreateStream(bool decode)
        {
            int handle = NextHandle++;
            Channels.Add(handle, new Channel(decode));
            Succeed();
            return handle;
        }

        internal static bool Fail(BASSError error)
        {
            LastError = error;
            return false;
        }

        internal static bool Succeed()
        {
            LastError = BASSError.BASS_OK;
            return true;
        }

        private static long SecondsToBytes(double seconds) => (long)(seconds * SampleRate) * BytesPerSample;

        private sealed class Channel
        {
            public readonly bool Decode;
            // Bytes played before Clock was last reset; Clock adds the time played since.
            public long Position;
            public readonly Stopwatch Clock = new Stopwatch();

            public Channel(bool decode)
            {
                Decode = decode;
            }
        }
    }

    public sealed class BASS_DEVICEINFO
    {
        public readonly string name;

        internal BASS_DEVICEINFO(string name)
        {
            this.name = name;
        }
    }

    [Flags]
    public enum BASSFlag
    {
        BASS_DEFAULT = 0,
        BASS_STREAM_DECODE = 1
    }

    [Flags]
    public enum BASSInit
    {
        BASS_DEVICE_DEFAULT = 0
    }

    public enum BASSError
    {
        BASS_OK,
        // The handle names no stream or plug-in.
        BASS_ERROR_HANDLE,
        // BASS_Init has not been called.
        BASS_ERROR_INIT,
        // There is no such device.
        BASS_ERROR_DEVICE,
        // The file does not exist.
        BASS_ERROR_FILEOPEN,
        // No loaded plug-in can read the file.
        BASS_ERROR_FILEFORM,
        // The call does not apply to a decode stream.
        BASS_ERROR_DECODE,
        // The call is not available for this stream or in the stand-in.
        BASS_ERROR_NOTAVAIL
    }
}
