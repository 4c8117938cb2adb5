using System.Reflection;
using System.Threading;

namespace LogonDisplayControl.Tests
{
    /// <summary>
    /// Entry point of the test exe, for the second-instance test: Mono's named mutex is seen only
    /// within one process, so this process holds it, as a running instance would, and then starts
    /// the program's Main.
    /// </summary>
    static class SecondInstance
    {
        static void Main()
        {
            using (new Mutex(true, Program.AppName))
            {
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
        }
    }
}
