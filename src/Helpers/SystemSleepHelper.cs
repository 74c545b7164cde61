/*
 * Keeps Windows from idle sleep through SetThreadExecutionState, with a flag so repeated
 * PreventSystemSleep calls act once. The state returned by the first successful call is saved and
 * AllowSystemSleep passes it back to restore it.
 */
using System.Runtime.InteropServices;

namespace SeldeRo.Helpers
{
    public static class SystemSleepHelper
    {
        // read at link
        // http://msdn.microsoft.com/en-us/library/windows/desktop/aa373208(v=vs.85).aspx
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        static bool SystemSleepIsPrevented = false;
        static uint originalExecutionState = 0;

        public static void PreventSystemSleep()
        {
            if (!SystemSleepIsPrevented)
            {
                SystemSleepIsPrevented = true;

                // ES_CONTINUOUS keeps the request in force until the next call; the function
                // returns the previous state, or 0 on failure, in which case nothing is saved and
                // AllowSystemSleep does nothing.
                uint execState = SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
                if (originalExecutionState == 0)
                {
                    originalExecutionState = execState;
                }
            }
        }

        public static void AllowSystemSleep()
        {
            if (SystemSleepIsPrevented && originalExecutionState != 0)
            {
                SystemSleepIsPrevented = false;

                SetThreadExecutionState(originalExecutionState);
            }
        }
    }
}
