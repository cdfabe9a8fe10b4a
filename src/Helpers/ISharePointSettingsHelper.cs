using EPiServer.Core;

namespace EPiServer.ConnectForSharePoint.Helpers
{
    /// <summary>
    /// Helper service for getting the <see cref="ContentReference"/> of the settings content in CMS (entry point of connect).
    /// </summary>
    public interface ISharePointSettingsHelper
    {
        /// <summary>
        /// Gets the <see cref="ContentReference"/> instance representing the entry point of connect for SharePoint.
        /// </summary>
        ContentReference GetEntryPoint();
    }
}
