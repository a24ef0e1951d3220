/*
 * Wraps the Windows CE clipboard functions in coredll to exchange Unicode text. SetClipboardText
 * copies a string into a zero-filled LocalAlloc block and hands it to the clipboard, and
 * GetClipboardText reads the current Unicode text back into a managed string. Both open the
 * clipboard with no owner window and close it before returning.
 */
using System;
using System.Runtime.InteropServices;

namespace mChat.Plugins.PassChng
{
    /// <summary>
    /// Values match the standard Win32 clipboard format codes; the shown code uses only
    /// UnicodeText.
    /// </summary>
    enum ClipboardFormats : uint
    {
        Text = 1,
        Bitmap = 2,
        SymbolicLink = 4,
        Dif = 5,
        Tiff = 6,
        OemText = 7,
        Dib = 8,
        Palette = 9,
        PenData = 10,
        Riff = 11,
        WaveAudio = 12,
        UnicodeText = 13
    }


    /// <summary>
    /// LocalAlloc flags; ZeroInit makes the block start filled with zeros.
    /// </summary>
    public enum MemoryAllocFlags : uint
    {
        Fixed = 0x0000,
        ZeroInit = 0x0040,
        LPtr = (Fixed|ZeroInit),
    }
    public class Clipboard
    {
        [DllImport("Coredll.dll")]
        static extern bool OpenClipboard(IntPtr hWndNewOwner);
        [DllImport("Coredll.dll")]
        static extern bool CloseClipboard();
        [DllImport("Coredll.dll")]
        static extern bool EmptyClipboard();
        [DllImport("Coredll.dll")]
        static extern bool IsClipboardFormatAvailable(uint uFormat);
        [DllImport("Coredll.dll")]
        static extern IntPtr GetClipboardData(uint uFormat);
        [DllImport("Coredll.dll")]
        static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        [DllImport("coredll", EntryPoint = "LocalAlloc", SetLastError = true)]
        private static extern IntPtr LocalAllocCE(int uFlags, int uBytes);

        private static IntPtr LocalAlloc(MemoryAllocFlags uFlags, int uBytes)
        {
            IntPtr pointer = IntPtr.Zero;
            // The double cast passes the flag bits unchanged to the int parameter of the native
            // import.
            pointer = LocalAllocCE((int)(uint)uFlags, uBytes);
            return pointer;
        }

        private static IntPtr StringToPointer( string val)
        {
            // A null string yields a zero pointer, so SetClipboardData is then given no memory
            // block.
            if (val == null)
            return IntPtr.Zero;

                // One extra UTF-16 unit is reserved and left zero by ZeroInit, which ends the
                // string: "abc" gets 8 bytes, 6 are copied and the last 2 stay zero.
                IntPtr ptr = LocalAlloc(MemoryAllocFlags.ZeroInit, (val.Length+1)*2);
                if (ptr == IntPtr.Zero)
                    throw new OutOfMemoryException();
                Marshal.Copy(val.ToCharArray(), 0, ptr, val.Length);
                return ptr;
            
        }

        /// <summary>
        /// Places text on the clipboard as Unicode, in the one block StringToPointer makes, which
        /// the clipboard then owns.
        /// </summary>
        public static void SetClipboardText(string text)
        {
            IntPtr ret = IntPtr.Zero;
            IntPtr owner = IntPtr.Zero;
            OpenClipboard(owner);
            ret = StringToPointer(text);
            // EmptyClipboard runs after OpenClipboard and before the new data is set, so the text
            // replaces whatever the clipboard held.
            EmptyClipboard();
            SetClipboardData((uint)ClipboardFormats.UnicodeText, ret);
            CloseClipboard();

          
        }
        public static string GetClipboardText()
        {
            IntPtr owner = IntPtr.Zero;
            OpenClipboard(owner);
            IntPtr ret = GetClipboardData((uint)ClipboardFormats.UnicodeText);
            // When no Unicode text is stored GetClipboardData returns zero and PtrToStringUni
            // gives null, which callers have to handle.
            string text= Marshal.PtrToStringUni(ret);
            CloseClipboard();
            return text;
        }
        public static bool IsClipboardTextAvailable()
        {
            return IsClipboardFormatAvailable((uint)ClipboardFormats.UnicodeText);
        } 
    }
}
