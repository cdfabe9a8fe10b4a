/*
 * Replaces the access rights of a content item with a single entry for the "Everyone" group. It
 * reads the item's security descriptor and makes a writable clone. If the rights are inherited, it
 * switches them to local, clears every entry, adds the one entry and saves the result with
 * Replace.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.ServiceLocation;

namespace EPiServer.ConnectForSharePoint.Helpers
{
    [Obsolete("Obsolete : The methods in this class are very specific and assign specified access level to the Everyone group.")]
    //the purpose of this class was to assign some access level to the content contained by Sharepoint folder
    public class AccessRightsHelper : IAccessRightsHelper
    {
        private IServiceLocator _serviceLocator;
        /// <summary>
        /// This field is static, so every constructor call overwrites the repository that all
        /// instances share.
        /// </summary>
        private static IContentSecurityRepository _contentSecurityRepository;

        [ExcludeFromCodeCoverage]
        public AccessRightsHelper()
        {
            _serviceLocator = ServiceLocator.Current;
            _contentSecurityRepository =
                _serviceLocator.GetInstance<IContentSecurityRepository>();
        }

        internal AccessRightsHelper(IServiceLocator serviceLocator)
        {
            _serviceLocator = serviceLocator;
            _contentSecurityRepository =
                _serviceLocator.GetInstance<IContentSecurityRepository>();
        }

        /// <summary>
        /// A null reference or a descriptor that cannot be cast is ignored without error, and
        /// nothing is saved.
        /// </summary>
        public void SetAccessRight(ContentReference contentReference, AccessLevel accessLevel)
        {
            if (contentReference == null)
            {
                return;
            }

            var contentSecurity =
                _contentSecurityRepository.Get(contentReference).CreateWritableClone() as IContentSecurityDescriptor;
            if (contentSecurity == null)
            {
                return;
            }

            // ToLocal copies the inherited entries into a local list, so the Clear below works on
            // rights that belong to this item.
            if (contentSecurity.IsInherited)
            {
                contentSecurity.ToLocal();
            }

            // After this step only the new entry is left. For example, AccessLevel.Read leaves
            // "Everyone: Read" and nothing else.
            contentSecurity.Clear();
            contentSecurity.AddEntry(new AccessControlEntry("Everyone", accessLevel));
            _contentSecurityRepository.Save(contentReference, contentSecurity, SecuritySaveType.Replace);
        }
    }
}
