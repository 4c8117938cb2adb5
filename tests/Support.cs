using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// The tests share the display stand-in's state file, the static Logger and the form's instance.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogonDisplayControl.Tests
{
    /// <summary>
    /// The display stand-in's state, and the program's private members, as the tests reach them.
    /// </summary>
    static class Support
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(Support).Assembly.Location);
        public static readonly string StatePath = Path.Combine(NewFolder(), "display_state.txt");

        static Support()
        {
            // Read by the stand-ins in this process and in the programs that the tests start.
            Environment.SetEnvironmentVariable("DISPLAY_STUB_STATE", StatePath);
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "logondisplaycontrol-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A 1280x800 display, turned to portrait for orientations 1 and 3.</summary>
        public static void WriteState(string mode, string topology, int orientation, string driver = "single")
        {
            string size = orientation % 2 == 0 ? "width=1280\nheight=800" : "width=800\nheight=1280";
            File.WriteAllText(StatePath, string.Format("mode={0}\ntopology={1}\n{2}\norientation={3}\nsession=7\ndriver={4}\n", mode, topology, size, orientation, driver));
        }

        public static string State(string key)
        {
            return File.ReadAllLines(StatePath).Last(line => line.StartsWith(key + "=")).Substring(key.Length + 1);
        }

        /// <summary>The display mode as width x height @ orientation.</summary>
        public static string Display
        {
            get { return State("width") + "x" + State("height") + "@" + State("orientation"); }
        }

        public static bool WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 300 && !done(); i++)
            {
                Thread.Sleep(50);
            }
            return done();
        }

        /// <summary>Text of the files that match, read while a writer may hold them open.</summary>
        public static string ReadFiles(string folder, string pattern, SearchOption option = SearchOption.TopDirectoryOnly)
        {
            return string.Concat(Directory.GetFiles(folder, pattern, option).Select(path =>
            {
                using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            }));
        }

        public static object Call(object target, string name, params object[] args)
        {
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            MethodInfo method = (target == null ? typeof(Program.LogonDisplayControlForm) : target.GetType()).GetMethod(name, any);
            return method.Invoke(target, args);
        }
    }

    /// <summary>
    /// Logs of the code under test into a file of its own, as Main's file mode does.
    /// </summary>
    sealed class LogCapture : IDisposable
    {
        private readonly string _folder = Support.NewFolder();

        public LogCapture()
        {
            Logger.init("capture", _folder);
            Logger.enable(-1);
        }

        public string Text
        {
            get { return Support.ReadFiles(_folder, "capture.log"); }
        }

        public void Dispose()
        {
            Logger.close();
        }
    }
}
