// Stand-in for the instrument's front-panel diodes (a device): keeps the state of the diodes and prints each change.
using System;

namespace PanelDiodes
{
    public class PanelDiode
    {
        private const short ALL_DIODES = 16;

        private int lit = 0;     // one bit a diode

        // diode 0 to 15 goes on when state is not 0; ALL_DIODES sets every diode from the bits of state
        public void SetPanelDiodes(short diode, int state)
        {
            lock (this)
            {
                int now = diode == ALL_DIODES ? state : state != 0 ? lit | (1 << diode) : lit & ~(1 << diode);
                if (now != lit)
                {
                    lit = now;
                    Console.WriteLine("Panel diodes: 0x{0:X4}", lit);
                }
            }
        }
    }
}
