using System.Windows;
using System.Windows.Media;
using MediaPoint = System.Windows.Point;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;

namespace TortaRio.Views;
