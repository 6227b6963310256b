// Stand-in for the EDS library's colour utilities (ChemiSemSal.Utilities): automatic, mutually distinct element colours.
using System.Collections.Generic;
using System.Linq;
using ChemiSemSal.EdsAnalysis.Interface;

namespace ChemiSemSal.Utilities
{
    public static class AutoColor
    {
        // Saturated hues every 30 degrees, bright then dark.
        private static readonly Color[] Candidates = Enumerable.Range(0, 24).Select(i => FromHue(i % 12 * 30, i < 12 ? 255 : 150)).ToArray();

        // Keeps the assigned colours of the subjects; every other subject gets the candidate farthest from the colours in use.
        public static IEnumerable<SolidColorAssignment> GenerateSolidColorAssignments(IEnumerable<int> subjects, IEnumerable<SolidColorAssignment> assignedColors)
        {
            var assigned = assignedColors.ToDictionary(a => a.Subject, a => a.Color);
            var used = assigned.Values.ToList();
            var result = new List<SolidColorAssignment>();
            foreach (var subject in subjects)
            {
                if (!assigned.TryGetValue(subject, out var color))
                {
                    color = Candidates.OrderByDescending(c => used.Count == 0 ? 0 : used.Min(u => Distance(c, u))).First();
                    used.Add(color);
                }

                result.Add(new SolidColorAssignment(subject, color));
            }

            return result;
        }

        private static int Distance(Color a, Color b) => (a.R - b.R) * (a.R - b.R) + (a.G - b.G) * (a.G - b.G) + (a.B - b.B) * (a.B - b.B);

        private static Color FromHue(int hue, int value)
        {
            var f = hue % 60 / 60.0;
            byte v = (byte)value, rising = (byte)(value * f), falling = (byte)(value * (1 - f));
            switch (hue / 60)
            {
                case 0: return new Color(v, rising, 0);
                case 1: return new Color(falling, v, 0);
                case 2: return new Color(0, v, rising);
                case 3: return new Color(0, falling, v);
                case 4: return new Color(rising, 0, v);
                default: return new Color(v, 0, falling);
            }
        }
    }
}
