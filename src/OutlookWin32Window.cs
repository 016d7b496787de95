using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PlannerAddIn
{
    /// <summary>
    /// Certain functions require an HWND (for example OutlookApplication.GetNamespace("MAPI").Logon) so in order to pass this we need to wrap the IDispatch window in a class to
    /// satisfy the need on an IWin32Window object
    /// </summary>
    internal class OutlookWin32Window : IWin32Window
    {
        private IntPtr _windowHandle;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public OutlookWin32Window(object windowObject)
        {
            _windowHandle = IntPtr.Zero;

            // Get the window's caption and call FindWindow
            string windowCaption = windowObject.GetType().InvokeMember("Caption", System.Reflection.BindingFlags.GetProperty, null, windowObject, null).ToString();
            // FindWindow matches only top-level windows of this class whose title equals the
            // caption exactly. It returns IntPtr.Zero when none matches, and just one when several
            // share the caption.
            _windowHandle = FindWindow("rctrl_renwnd32", windowCaption);
        }

        /// <summary>
        /// Windows API call to find a window by its class name and window name.
        /// </summary>
        [DllImport("user32", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        public IntPtr Handle
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Fixed at construction, so a later caption change is not reflected, and this may
                // be IntPtr.Zero.
                return _windowHandle;
            }
        }
    }
}
