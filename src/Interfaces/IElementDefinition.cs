/*
 * Pairs an int atomic number with a WPF Color for one element.
 */
using System.Windows.Media;

namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IElementDefinition
    {
        int AtomicNumber { get; }
        Color Color { get; }
    }
}
