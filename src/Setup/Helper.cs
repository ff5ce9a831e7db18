/*
 * Passes setup log text to Logger, which writes it to standard error.
 */
using Util;

namespace Setup {
    public static class Helper {
        public static void WriteLog(string text) {
            Logger.Write(text);
        }
    }
}
