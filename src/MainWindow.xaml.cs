/*
 * Creates the main window and binds all of its content to one new MainViewModel.
 */
using System.Windows;

namespace MTGLifeCounter;
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new ViewModels.MainViewModel();
    }
}
