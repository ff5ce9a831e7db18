/*
 * Writes the given items, joined by single spaces, as one standard-error line.
 */
using System;

namespace Util {
    public static class Logger {
        public static void Write(params object[] items) {
            Console.Error.WriteLine(string.Join(" ", items));
        }
    }
}
