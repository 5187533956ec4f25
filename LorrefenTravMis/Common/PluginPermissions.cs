namespace Lorrefen.TravMis.Common
{
    /// <summary>
    /// What the signed-in user may change, as the login reports it.
    /// </summary>
    public class PluginPermissions
    {
        public bool CanEditUserSettings { get; set; }
        public bool CanEditBranding { get; set; }
    }
}
