/*
 * Immutable pairing of an element's atomic number with its display color, set once in the
 * constructor and exposed read-only.
 */
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using System.Windows.Media;

namespace Maps.Plugin.ChemiSem.Manager
{
    public class ElementDefinition : IElementDefinition
    {
        public int AtomicNumber { get; }

        public Color Color { get; }

        public ElementDefinition(int atomicNumber, Color color)
        {
            AtomicNumber = atomicNumber;
            Color = color;
        }
    }
}
