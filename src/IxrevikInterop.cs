/*
 * Declares the C entry points of libsx.dll with cdecl calls and UTF-8 string arguments. Three
 * wrappers cover the functions that return strings, and each passes the returned pointer to
 * PtrToStringUtf8. A caller gets events in one of two ways: it can poll Recv, or it can register a
 * delegate with sx_set_callback, which receives a pointer to each event's JSON text.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace galrador
{
    /// <summary>
    /// P/Invoke surface of libsx.dll. Strings go in and out as UTF-8; a string the library
    /// returns stays its own, so the wrappers copy it at once.
    /// </summary>
    public static class IxrevikInterop
    {
        private const string LibName = "libsx.dll";

        /// <summary>
        /// Pass the pointer to PtrToStringUtf8 to read it. The managed delegate must stay
        /// referenced while it is registered, or the garbage collector can collect it while native
        /// code still calls it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SxEventCallback(IntPtr json);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sx_init([MarshalAs(UnmanagedType.LPUTF8Str)] string repo, [MarshalAs(UnmanagedType.LPUTF8Str)] string model, [MarshalAs(UnmanagedType.LPUTF8Str)] string provider);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sx_set_callback(SxEventCallback callback);

        /// <summary>
        /// The int results follow one pattern in the tests: 0 means the call was accepted, and
        /// nonzero means it was refused, as with a send while a turn is running.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sx_send([MarshalAs(UnmanagedType.LPUTF8Str)] string text);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sx_enqueue([MarshalAs(UnmanagedType.LPUTF8Str)] string text);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sx_interrupt();

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sx_interrupt_message([MarshalAs(UnmanagedType.LPUTF8Str)] string text);

        /// <summary>
        /// Returns 1 while a turn runs and 0 once the turn's done event has been produced.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sx_is_busy();

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sx_slashcmd_exec([MarshalAs(UnmanagedType.LPUTF8Str)] string cmd);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sx_chdir([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sx_shutdown();

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sx_recv();

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sx_getcwd();

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sx_slashcmd_suggest([MarshalAs(UnmanagedType.LPUTF8Str)] string prefix);

        /// <summary>
        /// Gives null for a zero pointer, which the tests treat as no event waiting yet.
        /// </summary>
        public static string Recv()
        {
            return PtrToStringUtf8(sx_recv());
        }

        public static string GetCwd()
        {
            return PtrToStringUtf8(sx_getcwd());
        }

        public static string SlashCmdSuggest(string prefix)
        {
            return PtrToStringUtf8(sx_slashcmd_suggest(prefix));
        }

        public static string PtrToStringUtf8(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return null;
            // Counts bytes up to the first zero byte. For example, "Grüße" is 7 bytes, because ü
            // and ß take two bytes each in UTF-8.
            int length = 0;
            while (Marshal.ReadByte(ptr, length) != 0) length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, length);
            // Decoding the whole run at once rejoins multi-byte sequences, so the 7 bytes come
            // back as 5 characters.
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
