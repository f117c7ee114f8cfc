/*
 * Writes each error message as one line to standard error.
 */
using System;

namespace TorneTro {
    public static class Logger {
        public static void Error(string message) {
            Console.Error.WriteLine(message);
        }
    }
}
