// Stand-in for the standalone installer, for the web installer's tests: writes the arguments
// it was started with, one a line, to <its own path>.args and exits.
using System.IO;
using System.Reflection;

namespace Installer
{
    class Program
    {
        static void Main(string[] args)
        {
            File.WriteAllLines(Assembly.GetEntryAssembly().Location + ".args", args);
        }
    }
}
