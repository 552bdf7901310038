/*
 * Validates per-slot current limits, builds a ChargingCurrentDistributorImpl with or without a
 * prioritized slot, and passes allowance and base-current changes on to it. Each per-slot
 * ChargingCurrentChanged event from the implementation is raised again with the slot number as
 * sender. A distributor made with the parameterless constructor must get ConfigureWithPrio or
 * ConfigureWithoutPrio before either change method is called, or those calls throw
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using ChargePoint;
using ChargePoint.Events;
using DLM.Events;
using DLM.Interfaces;
using UnitValues;

namespace DLM
{
    /// <summary>
    /// Distribute the available station current
    /// throws 
    /// - InvalidOperationException on 
    ///        - use before configuration
    ///        - empty currentLimits
    ///        - prioritized slot missing from currentLimits
    /// - ArgumentNullException on
    ///         - missing limits
    /// </summary>
    public class ChargingCurrentDistributor : IChargingCurrentDistributor, IChargingCurrentDistributorImplementation, IDisposable
    {
        public ChargingCurrentDistributor()
        {
        }

        /// <summary>
        /// Uses the given implementation as it is, with no limit checks, and subscribes to its
        /// events at once; this is how another implementation can be put in place of
        /// ChargingCurrentDistributorImpl.
        /// </summary>
        public ChargingCurrentDistributor(IChargingCurrentDistributorImplementation impl)
        {
            SetupImpl(impl);
        }

        public void ConfigureWithPrio(Dictionary<uint, CurrentLimits> currentLimits, uint prioritizedSlot)
        {
            // The null and empty checks run first, so CheckPrioSanity can rely on a non-null
            // dictionary. For limits with keys {1, 2} and prioritized slot 3, it throws
            // InvalidOperationException before any implementation is built.
            CheckCurrentLimits(currentLimits);
            CheckPrioSanity(prioritizedSlot, ref currentLimits);
            var impl1 = new ChargingCurrentDistributorImpl(currentLimits, prioritizedSlot);
            SetupImpl(impl1);
        }

        public void ConfigureWithoutPrio(Dictionary<uint, CurrentLimits> currentLimits)
        {
            CheckCurrentLimits(currentLimits);
            // With no priority slot, the implementation distributes nothing in advance and shares
            // the current among the allowed charge points only.
            var implObj = new ChargingCurrentDistributorImpl(currentLimits);
            SetupImpl(implObj);
        }

        /// <summary>
        /// Change the *send allowance at the charging point.
        /// Throws an exception if not configured yet.
        /// 
        /// </summary>
        /// <param name="slot">charging point id</param>
        /// <param name="allowance">allowed/not allowed to send</param>
        public void ChargePointAllowanceChanged(uint slot, Allowance allowance)
        {
            if (_impl == null)
            {
                throw new InvalidOperationException("Not configured yet.");
            }

            // An unknown slot is not checked here; the implementation looks it up in its own
            // limits dictionary.
            _impl.ChargePointAllowanceChanged(slot, allowance);
        }

        /// <summary>
        /// Update base current available at the global limiter
        /// </summary>
        public void AvailableBaseCurrentChanged(CurrentValue baseCurrent)
        {
            if (_impl == null)
            {
                throw new InvalidOperationException("Not configured yet.");
            }
            _impl.AvailableBaseCurrentChanged(baseCurrent);
        }

        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentChanged;

        /// <summary>
        /// The sender is the slot number, not this distributor, so subscribers can tell which
        /// charge point the new current belongs to.
        /// </summary>
        protected virtual void OnChargingCurrentChanged(uint slot, ChargingCurrentEventArgs e)
        {
            ChargingCurrentChanged?.Invoke(slot, e);
        }

        private static void CheckPrioSanity(uint prioritizedSlot, ref Dictionary<uint, CurrentLimits> currentLimits)
        {
            // Slot 0 is rejected, which matches the other classes, where slot 0 counts as invalid.
            if (prioritizedSlot == 0)
            {
                throw new InvalidOperationException($"Invalid slot for prioritized slot: {prioritizedSlot}");
            }
            if (!currentLimits.ContainsKey(prioritizedSlot))
            {
                throw new InvalidOperationException($"Current limits does not contain value fo prioritized slot {prioritizedSlot}");
            }
        }

        private static void CheckCurrentLimits(Dictionary<uint, CurrentLimits> currentLimits)
        {
            if (currentLimits == null)
            {
                throw new ArgumentNullException(nameof(currentLimits));
            }
            if (currentLimits.Count == 0)
            {
                throw new InvalidOperationException($"Current limits must not be empty");
            }
        }

        private void SetupImpl(IChargingCurrentDistributorImplementation impl)
        {
            _impl = impl;
            // Configuring again subscribes to the newly built implementation, which then takes
            // over all later calls.
            _impl.ChargingCurrentChanged += ForwardChargingCurrent;
        }

        private void ForwardChargingCurrent(object sender, ChargingCurrentEventArgs args)
        {
            // The cast needs the implementation to raise its event with the boxed uint slot as
            // sender, as ChargingCurrentDistributorImpl does; any other sender type throws
            // InvalidCastException here.
            var slot = (uint) sender;
            OnChargingCurrentChanged(slot, args);
        }

        public void Dispose()
        {
            // Only the forwarding subscription is removed; _impl stays assigned.
            if (_impl != null)
            {
                _impl.ChargingCurrentChanged -= ForwardChargingCurrent;
            }
        }

        private IChargingCurrentDistributorImplementation _impl;
    }
}
