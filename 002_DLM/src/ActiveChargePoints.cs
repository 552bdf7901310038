/*
 * Records active charge point slots as bits of one integer, so snapshots compare with one equality
 * test and print as combined slot flags.
 */
namespace DLM
{
    using System;

    public struct ActiveChargePoints
    {
        [Flags]
        private enum Slots
        {
            None = 0,                       //  0 - 0b00000
            Slot1 = 1 << 0,                 //  1 - 0b00001
            Slot2 = 1 << 1,                 //  2 - 0b00010
            Slot3 = 1 << 2,                 //  4 - 0b00100
            Slot4 = 1 << 3,                 //  8 - 0b01000
            Slot5 = 1 << 4,                 // 16 - 0b10000
        }

        private int _activeSlots;

        public void SetSlotToActive(uint slot) {
            // Slots are 1-based: slot 1 sets bit 0 and slot 3 sets bit 2, value 4; setting a slot
            // twice leaves the bits unchanged.
            var slotIndex = Convert.ToInt32(slot - 1);
            _activeSlots |= 1 << slotIndex;
        }

        public bool IsEqual(ActiveChargePoints other)
        {
            return _activeSlots == other._activeSlots;
        }

        public override string ToString()
        {
            return string.Format("{0}", (Slots) _activeSlots);
        }
    }
}
