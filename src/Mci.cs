using System;
using System.Runtime.InteropServices;

namespace PochitaTrueForm
{
    /// <summary>
    /// Plays the mod's sound files through Windows' Media Control Interface (winmm.dll), one alias
    /// per file. Every call returns false on failure and leaves the reason in LastError.
    /// </summary>
    internal static class Mci
    {
        internal static string LastError { get; private set; }

        internal static bool Open(string alias, string file, float volume)
        {
            if (!Send("open \"" + file + "\" type mpegvideo alias " + alias))
            {
                return false;
            }
            // MCI volumes run from 0 to 1000.
            int level = (int)Math.Round(Math.Clamp(volume, 0f, 1f) * 1000f);
            if (!Send("setaudio " + alias + " volume to " + level))
            {
                // The reason for the setaudio failure is kept, not the result of the close.
                string error = LastError;
                Close(alias);
                LastError = error;
                return false;
            }
            return true;
        }

        internal static bool Play(string alias)
        {
            return Send("play " + alias + " from 0");
        }

        internal static bool Close(string alias)
        {
            return Send("close " + alias);
        }

        private static bool Send(string command)
        {
            // A missing winmm.dll or entry point (DllNotFoundException,
            // EntryPointNotFoundException) lands in the catch like any other failure.
            try
            {
                int code = mciSendString(command, null, 0, IntPtr.Zero);
                if (code == 0)
                {
                    return true;
                }
                System.Text.StringBuilder buffer = new System.Text.StringBuilder(256);
                bool known = mciGetErrorString(code, buffer, buffer.Capacity);
                LastError = known && buffer.Length > 0 ? buffer.ToString() : "MCI error " + code;
                return false;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return false;
            }
        }

        [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "mciSendStringW")]
        private static extern int mciSendString(string command, System.Text.StringBuilder returnValue,
            int returnLength, IntPtr hwndCallback);

        [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "mciGetErrorStringW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool mciGetErrorString(int errorCode, System.Text.StringBuilder errorText,
            int errorTextSize);
    }
}
