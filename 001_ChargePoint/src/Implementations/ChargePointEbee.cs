/*
 * Declares a charge point type built on ChargePointBenderBase whose only addition is polling a car
 * identifier. Every constructor forwards its arguments unchanged. When CarIDChanged has a handler,
 * SetupPolling queues an extra job ahead of the base jobs. That job reads three 32-bit values,
 * unpacks them into characters and raises CarIDChanged with the result.
 */
namespace ChargePoint.Implementations
{
    using System;
    using ErrorHandler;
    using Events;
    using Exceptions;
    using Interfaces;
    using log4net;
    using Schedulers;
    using Timers;

    public sealed class ChargePointEbee : ChargePointBenderBase
    {
        public ChargePointEbee(
            uint slot,
            IPConfig ipConfig,
            byte clientId,
            CurrentLimits loadCurrentLimits,
            ErrorCallbacks errorCallbackFuncs)
            : base(slot, ipConfig, clientId, loadCurrentLimits, errorCallbackFuncs)
        {
        }

        public ChargePointEbee(
            uint slot,
            IPConfig ipConfig,
            byte clientId,
            CurrentLimits loadCurrentLimits,
            ErrorCallbacks errorCallbackFuncs,
            IChargingCompletedMonitoring chargingCompletedMonitoring)
            : base(slot, ipConfig, clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring)
        {
        }

        public ChargePointEbee(
            uint slot,
            IPConfig ipConfig,
            byte clientId,
            CurrentLimits loadCurrentLimits,
            IScheduler scheduler,
            ErrorCallbacks errorCallbackFuncs)
            : base(slot, ipConfig, clientId, loadCurrentLimits, scheduler, errorCallbackFuncs)
        {
        }

        public ChargePointEbee(
            uint slot,
            IPConfig ipConfig,
            byte clientId,
            CurrentLimits loadCurrentLimits,
            IScheduler scheduler,
            ErrorCallbacks errorCallbackFuncs,
            ITimer connectingTimer)
            : base(
                slot, ipConfig, clientId, loadCurrentLimits, scheduler, errorCallbackFuncs,
                connectingTimer)
        {
        }

        /// <summary>
        /// Must be subscribed before SetupPolling runs, since the car-ID job is queued only if a
        /// handler exists at that moment.
        /// </summary>
        public override event EventHandler<CarIDEventArgs> CarIDChanged;

        protected override void SetupPolling()
        {
            if (this.CarIDChanged != null)
            {
                this._scheduler.Add(() => this.ReadCarId(), TimeSpan.FromSeconds(5));
            }

            base.SetupPolling();
        }

        /// <summary>
        /// Reads three 32-bit values starting at register 741, using the base class's
        /// ReadRegisters32 and its read-error handler. A null result means the read failed, and no
        /// event is raised.
        /// </summary>
        private void ReadCarId()
        {
            const ushort Register = 741;
            const ushort RegisterNumber = 3;

            var result = this.ReadRegisters32(Register, RegisterNumber, this.HandleReadException);

            if (result == null)
            {
                return;
            }

            var carId = "";

            // If all three values are zero, the identifier is reported as "-".
            if (result[0] == 0 && result[1] == 0 && result[2] == 0)
            {
                carId = "-";
            }
            else
            {
                // Otherwise each value yields four characters, most significant byte first, so
                // three values give twelve characters. For example, 0x41424344 yields "ABCD". Zero
                // bytes are kept as U+0000 characters, not trimmed.
                foreach (var element in result)
                {
                    var actualCarRegister = element;
                    for (var shift = 24; shift >= 0; shift -= 8)
                    {
                        carId += char.ConvertFromUtf32((int)((actualCarRegister >> shift) & 0xFF));
                    }
                }
            }

            this.OnCarIdChanged(new CarIDEventArgs(carId));
        }

        /// <summary>
        /// Copies the delegate to a local before invoking it, like the On methods in
        /// ChargePointABL.
        /// </summary>
        private void OnCarIdChanged(CarIDEventArgs e)
        {
            EventHandler<CarIDEventArgs> handler = this.CarIDChanged;
            handler?.Invoke(this, e);
        }
    }
}
