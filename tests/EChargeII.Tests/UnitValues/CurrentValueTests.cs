/*
 * Tests for the unit value types: milli-unit conversion, power-to-current conversion, and equal
 * values sharing one hash.
 */
using System.Collections.Generic;
using UnitValues;
using Xunit;

namespace EChargeII.Tests.UnitValues
{
    public class CurrentValueTests
    {
        [Fact]
        public void MilliampereAndAmpereConvertBothWays()
        {
            // The third argument compares to 6 decimal places.
            Assert.Equal(16000, new CurrentValue(16).AsMilliAmpere, 6);
            Assert.Equal(6, new CurrentValue(6000, CurrentUnit.MilliAmpere).AsAmpere, 6);
        }

        [Fact]
        public void MeterPowerBecomesCurrentAtThePhaseVoltage()
        {
            // The DLM meter input in kW or W is turned into amperes per phase.
            Assert.Equal(10, new CurrentValue(new PowerValue(2.3, PowerUnit.KiloWatt)).AsAmpere, 6);
            // 2.3 kW / 10 A gives 230 V per phase; the reverse is 10 A × 230 V = 2300 W.
            Assert.Equal(2300, new PowerValue(new CurrentValue(10)).AsWatt, 6);
        }

        [Fact]
        public void ValuesThatAreEqualHashAlike()
        {
            // 7.1 and 7.10001 fall into one set, so equality and hashing allow a small tolerance.
            // The two temperatures 0.0001 apart test the same.
            Assert.Single(new HashSet<CurrentValue> { new CurrentValue(7.1), new CurrentValue(7100, CurrentUnit.MilliAmpere), new CurrentValue(7.10001) });
            Assert.Single(new HashSet<PowerValue> { new PowerValue(2.3, PowerUnit.KiloWatt), new PowerValue(2300, PowerUnit.Watt) });
            Assert.Single(new HashSet<EnergyValue> { new EnergyValue(1.5, EnergyUnit.KiloWattHour), new EnergyValue(1500, EnergyUnit.WattHour) });
            Assert.Single(new HashSet<TemperatureValue> { new TemperatureValue(20, TemperatureUnit.DegCelsius), new TemperatureValue(20.0001, TemperatureUnit.DegCelsius) });
        }
    }
}
