// Stand-in for DevExpress MVVM (outside code that no registry serves): ThemedWindow of DevExpress.Xpf.Core, here a plain Window.
namespace DevExpress.Xpf.Core
{
    public class ThemedWindow : System.Windows.Window
    {
    }
}
