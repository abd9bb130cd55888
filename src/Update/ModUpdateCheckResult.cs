namespace ModSettingsMenu.Update
{
    /// <summary>
    /// Result of one mod's update check. Only UpdateAvailable and UpToDate carry LatestVersion. The
    /// factory methods leave every other property at its default.
    /// </summary>
    internal sealed class ModUpdateCheckResult
    {
        public ModUpdateCheckStatus Status { get; set; }
        public string LatestVersion { get; set; }
        public int? NexusModsId { get; set; }
        public string NexusAuthor { get; set; }
        public string NexusSummary { get; set; }

        public static ModUpdateCheckResult NotConfigured()
        {
            return new ModUpdateCheckResult
            {
                Status = ModUpdateCheckStatus.NotConfigured,
            };
        }

        public static ModUpdateCheckResult Checking()
        {
            return new ModUpdateCheckResult
            {
                Status = ModUpdateCheckStatus.Checking,
            };
        }
    }
}
