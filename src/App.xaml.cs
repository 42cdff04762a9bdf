using System.Windows;

namespace WindowsDock {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
