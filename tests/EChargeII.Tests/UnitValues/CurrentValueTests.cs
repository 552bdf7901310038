using UnitValues;
using Xunit;

namespace EChargeII.Tests.UnitValues
{
    public class CurrentValueTests
    {
        [Fact]
        public void MilliampereAndAmpereConvertBothWays()
        {
            Assert.Equal(16000, new CurrentValue(16).AsMilliAmpere, 6);
            Assert.Equal(6, new CurrentValue(6000, CurrentUnit.MilliAmpere).AsAmpere, 6);
        }

        [Fact]
        public void MeterPowerBecomesCurrentAtThePhaseVoltage()
        {
            // The DLM meter input in kW or W is turned into amperes per phase.
            Assert.Equal(10, new CurrentValue(new PowerValue(2.3, PowerUnit.KiloWatt)).AsAmpere, 6);
            Assert.Equal(2300, new PowerValue(new CurrentValue(10)).AsWatt, 6);
        }
    }
}
