/*
 * Compares network endpoints by address and port, and either side can ask to ignore the port.
 * Hashing uses the address alone, so equal configs share a hash.
 */
using System;
using System.Collections.Generic;

namespace ChargePoint
{
    public class IPConfig
    {
        public System.Net.IPAddress Address;
        public int Port;
        public bool IgnorePortOnCompare;

        public override bool Equals(object obj)
        {
            if (obj == null || !GetType().Equals(obj.GetType()))
            {
                return false;
            }

            IPConfig config = (IPConfig)obj;

            // Either flag suffices: a flagged config with port 502 equals an unflagged one with
            // the same address and port 503.
            if (IgnorePortOnCompare || config.IgnorePortOnCompare)
            {
                return Address.Equals(config.Address);
            }

            return Address.Equals(config.Address) && Port.Equals(config.Port);
        }
        public override int GetHashCode()
        {
            var hashCode = -1704098291;
            // The port is not hashed: a config that ignores it equals one with any port.
            hashCode = hashCode * -1521134295 + EqualityComparer<System.Net.IPAddress>.Default.GetHashCode(Address);
            return hashCode;
        }
    }
}
