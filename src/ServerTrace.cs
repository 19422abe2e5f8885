/*
 * Passes debug text to the form held in _frm, or silently drops it while none is set.
 */
namespace MDEServer
{
    public class ServerTrace
    {
        internal static ServerForm _frm; // to handle debugging

        public static void DebugOut(string txt)
        {
            if (_frm != null) _frm.DebugOut(txt);
        }
    }
}
