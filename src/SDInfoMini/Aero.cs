/*
 * Asks the desktop window manager through dwmapi.dll whether composition is enabled, and returns
 * false whenever the call itself fails.
 */
using System.Runtime.InteropServices;

namespace SDInfoMini
{
    public static class Aero
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmIsCompositionEnabled(out bool Enabled);

        public static bool IsEnabled()
        {
            var result = false;
            try
            {
                DwmIsCompositionEnabled(out result);

                return result;
            }
            catch
            {
                return result;
            }

        }
    }
}
