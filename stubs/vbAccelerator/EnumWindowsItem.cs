// Stand-in for vbAccelerator's EnumWindowsItem, a Win32 window helper that no package registry
// serves. It does the two calls the client makes with Mono's WinForms: the Form that owns the
// handle is brought to the front and activated.
using System;
using System.Windows.Forms;

namespace vbAccelerator.Components.Win32
{
    public class EnumWindowsItem
    {
        private readonly IntPtr hWnd;

        public EnumWindowsItem(IntPtr hWnd)
        {
            this.hWnd = hWnd;
        }

        public void BringWindowToTop()
        {
            Form form = Control.FromHandle(hWnd) as Form;
            if (form != null)
            {
                form.BringToFront();
            }
        }

        public void SetForegroundWindow()
        {
            Form form = Control.FromHandle(hWnd) as Form;
            if (form != null)
            {
                form.Activate();
            }
        }
    }
}
