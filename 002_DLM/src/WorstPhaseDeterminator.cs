/*
 * Reduces a smart meter reading to the single current that SmartMeterManager passes on: the
 * one-phase variant uses L1, and the three-phase variant uses the largest of L1 to L3. Both keep
 * the last value per phase, starting at 0 A, so a reading that omits a phase reuses the stored
 * value. A null result marks the reading as unusable, and only the one-phase variant returns null.
 * Each instance holds state, so one instance serves one stream of readings.
 */
using log4net;
using UnitValues;

namespace DLM
{
    internal abstract class WorstPhaseDeterminator
    {
        protected ILog Logger { get; private set; }

        protected WorstPhaseDeterminator()
        {
            // The logger name comes from the runtime type, so each subclass logs under its own
            // name.
            Logger = LogManager.GetLogger(GetType().FullName);
        }

        /// <summary>
        /// newValue must not be null, since both overrides read its phases. A null return means the
        /// reading is rejected.
        /// </summary>
        public abstract CurrentValue DetermineWorstPhaseCurrent(SmartMeterReading newValue);
    }

    internal class WorstPhaseDeterminatorOnePhase : WorstPhaseDeterminator
    {
        private CurrentValue _current = new CurrentValue(0, CurrentUnit.Ampere);

        public override CurrentValue DetermineWorstPhaseCurrent(SmartMeterReading newValue)
        {
            Logger.Debug(string.Format("Received {0}.", newValue));

            // Stays true only when no unexpected L2 or L3 value is present.
            bool isCurrentUpdateTriggered = true;

            if (newValue.CurrentL2 != null)
            {
                Logger.Warn("Received current value for unexpected phase L2. Ignoring");
                isCurrentUpdateTriggered = false;
            }

            if (newValue.CurrentL3 != null)
            {
                Logger.Warn("Received current value for unexpected phase L3. Ignoring");
                isCurrentUpdateTriggered = false;
            }

            // L1 is used even when L2 or L3 were also sent; those are only warned about. For
            // example, {L1=8 A, L2=3 A} returns 8 A.
            if (newValue.CurrentL1 != null)
            {
                Logger.Debug(string.Format("Received {0}. Forward it.", newValue.CurrentL1));
                _current = newValue.CurrentL1;
            }
            else if (isCurrentUpdateTriggered)
            {
                // All phases null: the stored L1 value is returned again, which is 0 A before any
                // L1 has arrived.
                Logger.Debug(string.Format("Forward {0}", _current));
            }
            else
            {
                // L1 is missing but L2 or L3 is present, for example {L2=3 A}. The reading is
                // rejected with null, and the stored value is left unchanged.
                Logger.Error("Invalid reading");
                return null;
            }

            return _current;
        }
    }

    internal class WorstPhaseDeterminatorThreePhases : WorstPhaseDeterminator
    {
        private CurrentValue _currentL1 = new CurrentValue(0, CurrentUnit.Ampere);
        private CurrentValue _currentL2 = new CurrentValue(0, CurrentUnit.Ampere);
        private CurrentValue _currentL3 = new CurrentValue(0, CurrentUnit.Ampere);

        public override CurrentValue DetermineWorstPhaseCurrent(SmartMeterReading newValue)
        {
            Logger.Debug(string.Format("Received {0}.", newValue));

            // Only present phases overwrite the stored values. For example, with 10, 12 and 9 A
            // stored, a reading with only L3=14 A gives 14 A.
            if (newValue.CurrentL1 != null)
            {
                _currentL1 = newValue.CurrentL1;
            }
            if (newValue.CurrentL2 != null)
            {
                _currentL2 = newValue.CurrentL2;
            }
            if (newValue.CurrentL3 != null)
            {
                _currentL3 = newValue.CurrentL3;
            }

            // A tie between L1 and L2 yields L2, and L3 replaces the maximum only when it is
            // strictly greater; the result is never null.
            var max = (_currentL1 > _currentL2) ? _currentL1 : _currentL2;
            if (_currentL3 > max)
            {
                max = _currentL3;
            }

            Logger.Debug(string.Format("Forward {0}", max));
            return max;
        }
    }
}
