/*
 * Startup class for the WPF application; its constructor does nothing.
 */
using System.Windows;

namespace SyraTo
{
    public partial class App : Application
    {
        public App()
        {

        }
    }
}
