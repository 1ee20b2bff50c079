namespace GameBlockService
{
    /// <summary>
    /// One program kept by AppRegistryScanner, with the fields it reads from the Uninstall entry
    /// and the MD5 of its representative executable ("" when none was found).
    /// </summary>
    public class InstalledApp
    {
        public string AppName { get; set; }
        public string Version { get; set; }
        public string Publisher { get; set; }
        public string UninstallString { get; set; }
        public string AppHash { get; set; }
    }
}
