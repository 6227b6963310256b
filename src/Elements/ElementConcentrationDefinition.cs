/*
 * Describes how one element's concentration is displayed: a name taken from its atomic number, its
 * colour, a gradient colour and three concentration values. Only the two colours can change after
 * construction, and each raises PropertyChanged with its own property name. The name and the
 * concentrations are fixed once the object is built.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Fei.SharedProjects.EdsSettings.Definitions;
using Element = Fei.SharedProjects.EdsSettings.Definitions.Element;

namespace Maps.Plugin.ChemiSem.Manager.Elements;

/// <summary>
/// Class representing the concentration definition of an Element
/// </summary>
public class ElementConcentrationDefinition : INotifyPropertyChanged
{
  private Color elementColor;
  private Color gradientColor;

  public ElementConcentrationDefinition(ElementDefinition element,
    Color gradientColor,
    double tileConcetrnation,
    double gradientConcentration,
    double? tileSetConcentration = null)
  {
    // The atomic number is cast to the Element enum, and the enum member's name becomes the
    // display name.
    ElementName = ((Element)element.AtomicNumber).ToString();
    ElementColor = element.Color;
    GradientColor = gradientColor;
    TileConcentration = tileConcetrnation;
    // When no tile-set value is given, the tile concentration is reused, so both read the same,
    // for example 0.4 and 0.4.
    TileSetConcentration = tileSetConcentration ?? tileConcetrnation;
    GradientConcentration = gradientConcentration;
  }

  protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
  {
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }

  #region properties

  public Color ElementColor
  {
    get => elementColor;
    set
    {
      if (elementColor != value)
      {
        elementColor = value;
        OnPropertyChanged("ElementColor");
      }
    }
  }

  public Color GradientColor
  {
    get => gradientColor;
    set
    {
      if (gradientColor != value)
      {
        gradientColor = value;
        OnPropertyChanged("GradientColor");
      }
    }
  }

  public string ElementName { get; }

  public double TileConcentration { get; }

  public double TileSetConcentration { get; }

  public double GradientConcentration { get; }

  #endregion
  public event PropertyChangedEventHandler PropertyChanged;
}
