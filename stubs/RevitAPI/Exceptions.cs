// Stand-in for Revit's API (Autodesk.Revit.Exceptions): Revit is a host program and is not rebuilt here.
using System;

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : Exception
    {
        public ApplicationException() { }
        public ApplicationException(string message) : base(message) { }
    }

    /// <summary>Thrown by selection calls when the user presses Esc, as Revit does.</summary>
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException() : base("The user aborted the pick operation.") { }
        public OperationCanceledException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException() { }
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException() { }
        public ArgumentException(string message) : base(message) { }
    }

    public class ArgumentNullException : ArgumentException
    {
        public ArgumentNullException() { }
        public ArgumentNullException(string message) : base(message) { }
    }

    public class ArgumentOutOfRangeException : ArgumentException
    {
        public ArgumentOutOfRangeException() { }
        public ArgumentOutOfRangeException(string message) : base(message) { }
    }

    public class FileNotFoundException : ApplicationException
    {
        public FileNotFoundException() { }
        public FileNotFoundException(string message) : base(message) { }
    }

    public class InvalidObjectException : InvalidOperationException
    {
        public InvalidObjectException() { }
        public InvalidObjectException(string message) : base(message) { }
    }

    public class ModificationForbiddenException : InvalidOperationException
    {
        public ModificationForbiddenException() { }
        public ModificationForbiddenException(string message) : base(message) { }
    }
}
