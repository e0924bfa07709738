/*
 * Holds a timestamp, an integer status code and a message text.
 */
using System;

namespace SVNLib
{
    public class Result
    {
        public DateTime Time { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }

    }
}
