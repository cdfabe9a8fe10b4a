namespace EPiServer.ConnectForSharePoint.Helpers
{
    using EPiServer.Core;
    using EPiServer.Security;

    /// <summary>
    /// Defines setting of AccessRights for content
    /// </summary>
    public interface IAccessRightsHelper
    {
        /// <summary>
        /// Sets the access right.
        /// </summary>
        /// <param name="contentReference">The content reference.</param>
        /// <param name="accessLevel">The access level.</param>
        void SetAccessRight(ContentReference contentReference, AccessLevel accessLevel);
    }
}
