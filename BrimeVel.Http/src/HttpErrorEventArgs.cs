using System;

namespace BrimeVel.Http {
    /// <summary>
    /// The data passed to a <see cref="HttpErrorDelegate"/>: the failed request and its error.
    /// </summary>
    internal class HttpErrorEventArgs : EventArgs { }
}
