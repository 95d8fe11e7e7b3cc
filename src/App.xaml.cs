namespace SolteVex
{
    using System.Windows;

    public partial class App : Application
    {
    }
}
