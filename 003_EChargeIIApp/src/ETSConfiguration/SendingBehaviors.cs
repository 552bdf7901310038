using System.Collections.Generic;

namespace EChargeIIApp.ETSConfiguration
{
    /// <summary>
    /// The sending behaviour of each group of values.
    /// </summary>
    public class SendingBehaviors
    {
        public Dictionary<SendingBehaviorType, SendingBehavior> Type = new Dictionary<SendingBehaviorType, SendingBehavior>();
    }
}
