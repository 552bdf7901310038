/*
 * Checks that Build on the DLM factory refuses each invalid configuration with
 * InvalidOperationException, and that configuring a slot twice throws ArgumentException from the
 * With call itself, before Build. A known-good setup is built and disposed first, so each failing
 * case differs from it by one setting.
 */
using System;
using DLM.Interfaces;
using Xunit;

namespace EChargeII.Tests.DLM
{
    public class BuildRulesTests
    {
        [Fact]
        public void BuildRefusesAnInvalidConfiguration()
        {
            // Fuse 32 A, reserve 3.2 A, ratio 1, meter timeout 30 s, slot 1 at 6-16 A; each call
            // makes a new factory, so no case inherits another's settings.
            Func<IDynamicLoadManagementFactory> valid = () => DlmRig.Factory(32, 3.2, 1, 30).WithChargingCurrentLimits(1, DlmRig.Limits(6, 16));
            valid().Build().Dispose();

            // No slot, limits outside 6-32 A or without headroom, no monitoring timeout, a reserve
            // above the fuse, a prioritized slot that is not configured.
            Assert.Throws<InvalidOperationException>(() => DlmRig.Factory(32, 3.2, 1, 30).Build());
            Assert.Throws<InvalidOperationException>(() => DlmRig.Factory(32, 3.2, 1, 30).WithChargingCurrentLimits(1, DlmRig.Limits(5, 16)).Build());
            Assert.Throws<InvalidOperationException>(() => DlmRig.Factory(32, 3.2, 1, 30).WithChargingCurrentLimits(1, DlmRig.Limits(6, 33)).Build());
            // A 16-16 A slot has no headroom between its minimum and maximum.
            Assert.Throws<InvalidOperationException>(() => DlmRig.Factory(32, 3.2, 1, 30).WithChargingCurrentLimits(1, DlmRig.Limits(16, 16)).Build());
            Assert.Throws<InvalidOperationException>(() => valid().WithMonitoringTimeout(TimeSpan.Zero).Build());
            Assert.Throws<InvalidOperationException>(() => valid().WithLoadReserve(DlmRig.A(33)).Build());
            Assert.Throws<InvalidOperationException>(() => valid().WithPrioritizedChargePoint(2).Build());
            // Each slot once.
            Assert.Throws<ArgumentException>(() => valid().WithChargingCurrentLimits(1, DlmRig.Limits(6, 16)));
        }
    }
}
