/*
 * Chooses display colors for chemical elements. A single element takes its color from the analysis
 * parameters' ElementColors, otherwise from a built-in table of ARGB hex strings keyed by atomic
 * number, and white when the number is missing from the table. For a list, parameter colors
 * override the caller's current assignments. AutoColor then generates assignments for the listed
 * elements around those fixed colors. Colors are converted between WPF colors and the ChemiSemSal
 * color type on the way in and out.
 */
using System.Collections.Generic;
using System.Linq;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using System.Windows.Media;
using ChemiSemSal.Utilities;

namespace Maps.Plugin.ChemiSem.Manager
{
    public class ElementColorProvider : IElementColorProvider
    {
        public Color GetElementColor(Element element, IEdsAnalysisParameters edsAnalysisParameters)
        {
            // The Element enum value is cast to the int used as the key of ElementColors.
            var atomicNumber = (int)element;
            return !edsAnalysisParameters.ElementColors.ContainsKey(atomicNumber) ? GetColorFromDefaults(atomicNumber) : edsAnalysisParameters.ElementColors[atomicNumber];
        }
        public IDictionary<int, Color> GetElementColors(IList<int> elements, IEdsAnalysisParameters edsAnalysisParameters)
        {
            // Starts from an empty assignment map, so only the parameter colors are fixed before
            // auto-colouring.
            return GetElementColors(elements, edsAnalysisParameters, new Dictionary<int, Color>());
        }

        /// <summary>
        /// currentColorAssignments is changed in place. For each listed element that has a
        /// parameter color, that color replaces or adds the entry. Entries for unlisted elements
        /// are kept and are also passed on as assigned colors.
        /// </summary>
        public IDictionary<int, Color> GetElementColors(IList<int> elements, IEdsAnalysisParameters edsAnalysisParameters, IDictionary<int, Color> currentColorAssignments)
        {
            foreach (var atomicNumber in elements)
            {
                if (edsAnalysisParameters.ElementColors.ContainsKey(atomicNumber))
                {
                    if (currentColorAssignments.ContainsKey(atomicNumber))
                    {
                        currentColorAssignments[atomicNumber] = edsAnalysisParameters.ElementColors[atomicNumber];
                    }
                    else
                    {
                        currentColorAssignments.Add(atomicNumber, edsAnalysisParameters.ElementColors[atomicNumber]);
                    }
                }
            }

            // Only R, G and B are passed on and the result is rebuilt with FromRgb, so every
            // returned color is fully opaque whatever alpha it had.
            var assignedColors = currentColorAssignments.Select(ca => new ChemiSemSal.EdsAnalysis.Interface.SolidColorAssignment(ca.Key, new ChemiSemSal.EdsAnalysis.Interface.Color(ca.Value.R, ca.Value.G, ca.Value.B)));
            var colors = AutoColor.GenerateSolidColorAssignments(elements, assignedColors);
            // ToDictionary throws if the generated assignments contain the same subject twice.
            return colors.ToDictionary(ca => ca.Subject, ca => Color.FromRgb(ca.Color.R, ca.Color.G, ca.Color.B));
        }

        /// <summary>
        /// The table is rebuilt on every call. An atomic number not listed in it gets white.
        /// </summary>
        private Color GetColorFromDefaults(int atomicNumber)
        {
            var defauls = new Dictionary<int, string>()
            {
                {1, "#FF70D70A"},
                {2, "#FFFF00FF"},
                {3, "#FF2E7ED5"},
                {4, "#FF943510"},
                {5, "#FF690937"},
                {6, "#FF333333"},
                {7, "#FF7543E7"},
                {8, "#FF1405B6"},
                {9, "#FF903919"},
                {10, "#FFFF00FF"},
                {11, "#FFFF6600"},
                {12, "#FFFF00FF"},
                {13, "#FF00FFFF"},
                {14, "#FFC9C57C"},
                {15, "#FF990033"},
                {16, "#FFFFFF00"},
                {17, "#FF249A53"},
                {18, "#FFFF00FF"},
                {19, "#FF0000FF"},
                {20, "#FFFF0000"},
                {21, "#FF9AFB51"},
                {22, "#FFFF9933"},
                {23, "#FF3D861E"},
                {24, "#FFA13FD0"},
                {25, "#FF993300"},
                {26, "#FF00FF00"},
                {27, "#FFA209E6"},
                {28, "#FF701586"},
                {29, "#FFF23A67"},
                {30, "#FFC24FDD"},
                {31, "#FF4EF76F"},
                {32, "#FFF48227"},
                {33, "#FF0D3184"},
                {34, "#FF0CBEFC"},
                {35, "#FF496608"},
                {36, "#FFFF00FF"},
                {37, "#FF55E645"},
                {38, "#FF43E491"},
                {39, "#FF761BDC"},
                {40, "#FF9900FF"},
                {41, "#FFB7ED60"},
                {42, "#FF138F77"},
                {43, "#FFFF00FF"},
                {44, "#FF95790C"},
                {45, "#FF6EE364"},
                {46, "#FFEC2A9A"},
                {47, "#FFDEE565"},
                {48, "#FF9543E9"},
                {49, "#FFCD0702"},
                {50, "#FF9C7718"},
                {51, "#FF9A8402"},
                {52, "#FF1E2FBD"},
                {53, "#FF3D0893"},
                {54, "#FFFF00FF"},
                {55, "#FFDCA94D"},
                {56, "#FF195B6F"},
                {57, "#FFF94DCF"},
                {58, "#FF6E0C54"},
                {59, "#FF7593EF"},
                {60, "#FFC49918"},
                {61, "#FFFF00FF"},
                {62, "#FF1D63FE"},
                {63, "#FFF4705F"},
                {64, "#FF5BDFA2"},
                {65, "#FF19AF9E"},
                {66, "#FF0DA628"},
                {67, "#FFEB6256"},
                {68, "#FF55C022"},
                {69, "#FF1EB071"},
                {70, "#FFD9C161"},
                {71, "#FF0EA280"},
                {72, "#FF4C01A0"},
                {73, "#FF0F4689"},
                {74, "#FFBE4B14"},
                {75, "#FFBCE52C"},
                {76, "#FF792F11"},
                {77, "#FF725AE2"},
                {78, "#FF9281E4"},
                {79, "#FFFFD700"},
                {80, "#FF44DBB0"},
                {81, "#FF40F912"},
                {82, "#FFF58F02"},
                {83, "#FF0B95C2"},
                {84, "#FFFF00FF"},
                {85, "#FFFF00FF"},
                {86, "#FFFF00FF"},
                {87, "#FFFF00FF"},
                {88, "#FFFF00FF"},
                {89, "#FFFF00FF"},
                {90, "#FF47AE24"},
                {91, "#FF831F95"},
                {92, "#FF15F3CE"},
                {93, "#FFFFFFFF"},
                {94, "#FFFFFFFF"},
                {95, "#FFFFFFFF"},
                {96, "#FFFFFFFF"},
                {97, "#FFFFFFFF"},
                {98, "#FFFFFFFF"},
                {99, "#FFFFFFFF"},
                {100, "#FFFFFFFF"},
                {101, "#FFFFFFFF"},
                {102, "#FFFFFFFF"},
                {103, "#FFFFFFFF"},
                {104, "#FFFFFFFF"},
                {105, "#FFFFFFFF"},
                {106, "#FFFFFFFF"},
                {107, "#FFFFFFFF"},
                {108, "#FFFFFFFF"},
                {109, "#FFFFFFFF"},
                {110, "#FFFFFFFF"},
            };

            // ConvertFromString returns an object, so it is cast to Color; the table strings are
            // in the #AARRGGBB form it accepts.
            return !defauls.ContainsKey(atomicNumber) ? Colors.White : (Color)ColorConverter.ConvertFromString(defauls[atomicNumber]);
        }
    }
}
