/*
 * Main WPF window; its constructor only loads the XAML-defined content.
 */
using System.Windows;

namespace DraviTec
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
