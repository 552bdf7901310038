using System;
using System.Collections.Generic;

namespace EChargeIIApp
{
    /// <summary>
    /// Collects the COs whose bus values are read at start-up and requests them; the answers come
    /// back as received values.
    /// </summary>
    public class ValueInitializationHandler
    {
        private readonly Action<uint> _readRequest;
        private readonly List<uint> _initializeCos = new List<uint>();

        public ValueInitializationHandler(Action<uint> readRequest)
        {
            _readRequest = readRequest;
        }

        public void AddInitializeCo(uint co)
        {
            _initializeCos.Add(co);
        }

        /// <summary>
        /// Sends one read request per CO, in the order they were added.
        /// </summary>
        public void ExecuteInitialization()
        {
            foreach (var co in _initializeCos)
            {
                _readRequest(co);
            }
        }
    }
}
