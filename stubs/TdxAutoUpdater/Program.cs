// Stand-in for the separate updater program: it only says what it is and exits.
namespace TdxAutoUpdater
{
    static class Program
    {
        static void Main()
        {
            System.Console.WriteLine("TdxAutoUpdater stand-in: nothing is updated.");
        }
    }
}
