/*
 * Contract for creating charge points from the ETS configuration, with error callbacks handed out
 * per uint key by getter functions. GetChargePointForCo resolves a CO number to a charge point, a
 * uint and the matching CoChargePoint member. Implementations are disposable.
 */
using System;
using System.Collections.Generic;
using ChargePoint;
using ChargePoint.Interfaces;
using EChargeIIApp.ETSConfiguration;
using ErrorHandler;

namespace EChargeIIApp
{
    public interface IChargePointFactory : IDisposable
    {
        Dictionary<uint, ChargePointEntry?> ChargePointEntryCollection { get; }

        void CreateChargePoints(EtsConfiguration etsConfiguration,
            Func<uint, Action<ChargePointErrors, ushort>> errorCallbackGetterFunc,
            Func<uint, Action<InternalChargePointErrorState>> internalErrorCallbackGetterFunc);

        Tuple<IGridInterruptableChargePoint, uint, CoChargePoint> GetChargePointForCo(uint co);
    }
}
