using System.Windows;

namespace Dordevex.App;

/// <summary>
/// Two credential templates, one in color and one black and white.
/// </summary>
public enum PlantillaCredencial { Color, BlancoNegro }
