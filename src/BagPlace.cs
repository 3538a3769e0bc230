/*
 * An immutable value that holds five placement numbers for a saddlebag, each set once by the
 * constructor and never changed afterwards.
 */
using UnityEngine;

namespace PegasusMod
{
    // Where a saddlebag sits on the pegasus.
    internal readonly struct BagPlace
    {
        internal readonly float Out;
        internal readonly float Up;
        internal readonly float Forward;
        internal readonly float Turn;
        internal readonly float Tip;

        /// <summary>
        /// The arguments are taken in the order Out, Up, Forward, Turn, Tip, so callers must pass
        /// them in that order.
        /// </summary>
        internal BagPlace(float o, float u, float f, float turn, float tip)
        {
            Out = o;
            Up = u;
            Forward = f;
            Turn = turn;
            Tip = tip;
        }
    }

}
