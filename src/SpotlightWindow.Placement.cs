/*
 * Centers the window horizontally on the primary screen once it has loaded and puts its top edge
 * at 22% of the screen height.
 */
using System.Windows;

namespace WindowsDock;

internal partial class SpotlightWindow
{
    private void Window_Loaded(object sender, RoutedEventArgs e) => CenterOnScreen();

    private void CenterOnScreen()
    {
        UpdateLayout();
        double w = ActualWidth > 0 ? ActualWidth : Width;
        double ws = SystemParameters.PrimaryScreenWidth;
        double hs = SystemParameters.PrimaryScreenHeight;
        Left = (ws - w) / 2.0;
        Top = hs * 0.22;
    }
}
