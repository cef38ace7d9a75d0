/*
 * Exception raised for capture failures such as an unknown view name, with the three usual
 * constructors forwarding to Exception.
 */
using System;

namespace PseudorandomForRhino.PseudorandomCapture
{
    public class PseudorandomCaptureException : Exception
    {
        public PseudorandomCaptureException()
        {
        }

        public PseudorandomCaptureException(string message)
            : base(message)
        {
        }

        public PseudorandomCaptureException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
