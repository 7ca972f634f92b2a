/*
 * Value types for pointer input and chair motion. MouseVector holds two Percentage axes and a
 * click type, and ChairVector holds two axes with a mode flag and a safety-stop flag. The two
 * EventArgs classes carry these vectors to handlers that briveDorConnection registers on a
 * Bluetooth port.
 */
using briveDor.Parameters;
using System;

namespace briveDor.Connectivity
{
    public struct MouseVector
    {
        public Percentage X { get; }
        public Percentage Y { get; }
        public ClickType ClickType { get; }

        /// <summary>
        /// True for every ClickType value except None.
        /// </summary>
        public bool IsInMouseMode { get { return ClickType != ClickType.None; } }

        public MouseVector(Percentage x, Percentage y, ClickType clickType)
        {
            X = x;
            Y = y;
            ClickType = clickType;
        }
    }

    public struct ChairVector
    {
        public Percentage X { get; }
        public Percentage Y { get; }
        public bool Mode { get; }
        public bool SafetyStop { get; }

        public ChairVector(Percentage x, Percentage y, bool mode, bool safetyStop)
        {
            X = x;
            Y = y;
            Mode = mode;
            SafetyStop = safetyStop;
        }
    }

    public class MouseEventArgs : EventArgs
    {
        public MouseVector MouseVector { get; private set; }

        public MouseEventArgs(MouseVector mv)
        {
            this.MouseVector = mv;
        }
    }

    public class ChairEventArgs : EventArgs
    {
        public ChairVector ChairVector { get; private set; }

        public ChairEventArgs(ChairVector cv)
        {
            this.ChairVector = cv;
        }
    }
}
