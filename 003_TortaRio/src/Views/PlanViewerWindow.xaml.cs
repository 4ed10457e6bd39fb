using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TortaRio.SDK;
using WinClipboard = System.Windows.Clipboard;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MediaPoint = System.Windows.Point;
using WinMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WinKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WinKeyboard = System.Windows.Input.Keyboard;

namespace TortaRio.Views;
