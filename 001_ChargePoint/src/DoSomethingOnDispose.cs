using System;

namespace ChargePoint
{
    /// <summary>
    /// Class which allows the caller to perform an arbitrary action when the instance is disposed.
    /// </summary>
    internal class DoSomethingOnDispose : IDisposable
    {
        /// <summary>
        /// Runs on every Dispose call; nothing guards against running it twice.
        /// </summary>
        private readonly Action _do;

        /// <summary>
        /// Initializes a new instance enclosing the given <paramref name="doThis"/> action.
        /// </summary>
        /// <param name="doThis">The action to be run on dispose.</param>
        public DoSomethingOnDispose(Action doThis)
        {
            _do = doThis;
        }

        /// <summary>
        /// Called when object needs to be disposed.
        /// </summary>
        public void Dispose()
        {
            // The action is called directly, so a null action passed to the constructor throws
            // here.
            _do();
        }
    }
}
