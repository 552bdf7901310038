/*
 * Keeps four unsigned 32-bit fault words, fixed at construction. Each one can be read only as a
 * hexadecimal string, never as the raw number.
 */
namespace ChargePoint
{
    public class FaultState
    {
        private readonly uint _info1;
        private readonly uint _info2;
        private readonly uint _info3;
        private readonly uint _info4;

        public FaultState(uint info1, uint info2, uint info3, uint info4)
        {
            _info1 = info1;
            _info2 = info2;
            _info3 = info3;
            _info4 = info4;
        }

        public string Info1AsString
        {
            // X8 pads to eight upper-case hex digits, so 255 reads 0x000000FF. The other three
            // getters format their values the same way.
            get { return string.Format("0x{0:X8}", _info1); }
        }
        public string Info2AsString
        {
            get { return string.Format("0x{0:X8}", _info2); }
        }
        public string Info3AsString
        {
            get { return string.Format("0x{0:X8}", _info3); }
        }
        public string Info4AsString
        {
            get { return string.Format("0x{0:X8}", _info4); }
        }
    }
}
