namespace LogonDisplayControl
{
    /// <summary>
    /// Sets the display configuration through the graphics driver's CUI configuration server.
    /// </summary>
    static class CUIWrapperCode
    {
        /// <summary>
        /// Sets the driver's system configuration to clone. True only when the driver accepts it.
        /// </summary>
        public static bool setCloneByCUISystemConfig()
        {
            CUILib.CUIConfig cui = new CUILib.CUIConfig();
            CUILib.SystemConfig config;

            if (cui.GetSystemConfig(out config) != CUILib.CUIConfig.STATUS_SUCCESS)
            {
                return false;
            }

            config.OperatingMode = CUILib.OperatingMode.Clone;

            return cui.SetSystemConfig(ref config) == CUILib.CUIConfig.STATUS_SUCCESS;
        }
    }
}
