// Stand-in for the interop assembly of the graphics driver's CUI configuration server (a COM
// server, which neither this machine nor Mono has). It keeps the driver's operating mode as the
// key "driver" of the display stand-in's state file: the file that DISPLAY_STUB_STATE names, else
// display_state.txt in the current folder.
using System;
using System.IO;
using System.Linq;

namespace CUILib
{
    public enum OperatingMode
    {
        Single,
        Clone,
        Extended,
    }

    public struct SystemConfig
    {
        public OperatingMode OperatingMode;
    }

    public class CUIConfig
    {
        public const uint STATUS_SUCCESS = 0;
        public const uint STATUS_FAILED = 1;

        private const string Key = "driver=";

        private static string StatePath
        {
            get { return Environment.GetEnvironmentVariable("DISPLAY_STUB_STATE") ?? "display_state.txt"; }
        }

        public uint GetSystemConfig(out SystemConfig config)
        {
            config = new SystemConfig();
            try
            {
                string line = File.ReadAllLines(StatePath).LastOrDefault(l => l.StartsWith(Key));
                config.OperatingMode = (OperatingMode)Enum.Parse(typeof(OperatingMode), line.Substring(Key.Length).Trim(), true);
                return STATUS_SUCCESS;
            }
            catch (Exception)
            {
                return STATUS_FAILED;
            }
        }

        public uint SetSystemConfig(ref SystemConfig config)
        {
            try
            {
                string[] lines = File.Exists(StatePath) ? File.ReadAllLines(StatePath) : new string[0];
                File.WriteAllLines(StatePath, lines.Where(l => !l.StartsWith(Key)).Concat(new[] { Key + config.OperatingMode.ToString().ToLower() }));
                return STATUS_SUCCESS;
            }
            catch (Exception)
            {
                return STATUS_FAILED;
            }
        }
    }
}
