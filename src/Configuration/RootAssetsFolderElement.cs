/*
 * Defines the rootAssetsFolder element of the SharePoint configuration section, which holds an
 * optional entryPoint content reference.
 */
using EPiServer.Configuration;
using EPiServer.Core;
using System.Configuration;

namespace EPiServer.ConnectForSharePoint.Configuration
{
    public class RootAssetsFolderElement : ConfigurationElementBase
    {
        public RootAssetsFolderElement() : base("rootAssetsFolder")
        {
        }
        [ConfigurationProperty("entryPoint", IsRequired = false)]
        public ContentReference EntryPoint
        {
            // The as cast yields null instead of throwing when the stored value is not a
            // ContentReference.
            get { return this["entryPoint"] as ContentReference; }
            set { this["entryPoint"] = value; }
        }
    }
}
