/*
 * Extracts a line number from an exception's stack trace by parsing the text after its last space,
 * returning "-1" when that text isn't an integer.
 */
using System;

internal static class ExceptionHelper
    {
        public static String LineNumber(this Exception ex)
        {
            int linenum;
            var lastIndexOf = ex.StackTrace.LastIndexOf(" ");
            if (lastIndexOf > -1)
            {
                var lineString = ex.StackTrace.Substring(lastIndexOf + 1);

                if (int.TryParse(lineString, out linenum))
                    return linenum.ToString();
            }

            return "-1";
        }
    }
