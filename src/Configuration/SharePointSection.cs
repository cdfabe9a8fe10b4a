/*
 * Loads the sharePoint configuration section from a ConnectForSharePoint.config file found as a
 * module resource through the virtual path provider, and exposes its connection settings, list
 * ids, cache expiry, root assets folder and thumbnail option. The static Instance property builds
 * the section once under a lock and keeps it in a static field shared by every caller;
 * ResetSettings clears that field so the next read loads the file again. A virtual file with a
 * local path is read in place; any other is first copied to a temporary physical file, because
 * OpenMappedExeConfiguration takes a file system path, and that copy is deleted after the section
 * is read.
 */
using EPiServer.Shell;
using EPiServer.Web.Hosting;
using log4net;
using System;
using System.Configuration;
using System.IO;
using VirtualFile = System.Web.Hosting.VirtualFile;
using HostingEnvironment = System.Web.Hosting.HostingEnvironment;

namespace EPiServer.ConnectForSharePoint.Configuration
{
    public class SharePointSection : ConfigurationSection
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(SharePointSection));
        
        public static SharePointSection Instance {
            get {
                // The unlocked test skips locking once loaded; the second test inside the lock
                // stops two threads that both saw null from loading twice.
                if (_settings == null)
                {
                    lock (_lock) {
                        if (_settings == null)
                        {
                            var configFile = Paths.ToResource(typeof(SharePointSection), "ConnectForSharePoint.config");
                            var file = HostingEnvironment.VirtualPathProvider.GetFile(configFile) as VirtualFile;

                            if (file == null)
                            {
                                // Throwing inside the lock leaves the field null, so a later read
                                // tries to load again.
                                throw new InvalidOperationException(configFile + "is missing");
                            }
                            var fileName = string.Empty;
                            if (file is VirtualFileEx)
                            {
                                var ex = (VirtualFileEx)file;
                                fileName = ex.LocalPath;
                            }
                            else
                            {
                                // GetTempFileName creates an empty file, which OpenOrCreate then
                                // opens for writing from its start.
                                fileName = Path.GetTempFileName();

                                using (var fs = File.Open(fileName, FileMode.OpenOrCreate))
                                {
                                    using (var reader = file.Open())
                                    {
                                        var buffer = new byte[1024];
                                        int numBytes;
                                        // Copies in 1024-byte chunks until Read returns 0; a
                                        // 2500-byte file is written as 1024, 1024 and 452 bytes.
                                        while (0 < (numBytes = reader.Read(buffer, 0, 1024)))
                                        {
                                            fs.Write(buffer, 0, numBytes);
                                        }

                                        fs.Flush();
                                        fs.Close();
                                        reader.Close();
                                    }
                                }
                            }

                            var configMap = new ExeConfigurationFileMap
                            {
                                ExeConfigFilename = fileName
                            };

                            var fileConfig = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
                            // If the file has no sharePoint section of this type, the as cast
                            // yields null, the field stays null and every later access reloads the
                            // file.
                            _settings = fileConfig.GetSection("sharePoint") as SharePointSection;
                            // The temporary copy is read by now, so it is removed.
                            if (!(file is VirtualFileEx))
                            {
                                File.Delete(fileName);
                            }
                        }
                    }
                }
                return _settings;
            }
        }

        /// <summary>
        /// Not locked: it only drops the cached section so the next Instance read rebuilds it from
        /// the file.
        /// </summary>
        public static void ResetSettings()
        {
            _settings = null;
        }

        private static object _lock = new object();

        private static SharePointSection _settings = null;

        /// <summary>
        /// Url, Username and Password are required, so loading the section fails if any of these
        /// attributes is absent.
        /// </summary>
        [ConfigurationProperty("url", IsRequired = true)]
        public string Url
        {
            get { return (string)this["url"]; }
            set { this["url"] = value; }
        }

        [ConfigurationProperty("username", IsRequired = true)]
        public string Username
        {
            get { return (string)this["username"]; }
            set { this["username"] = value; }
        }

        [ConfigurationProperty("password", IsRequired = true)]
        public string Password
        {
            get { return (string)this["password"]; }
            set { this["password"] = value; }
        }

        /// <summary>
        /// Defaults to an empty string when the attribute is not given.
        /// </summary>
        [ConfigurationProperty("listIds", IsRequired = false, DefaultValue = "")]
        public string ListIds
        {
            get { return (string)this["listIds"]; }
            set { this["listIds"] = value; }
        }

        [ConfigurationProperty("expirationInMinutes", IsRequired = false)]
        public double ExpirationInMinutes
        {
            // Clamps to a minimum of 3 minutes: 1.5 reads as 3 and 10 as 10; the negated
            // comparison also maps NaN to 3.
            get { var timeInDours = (double)this["expirationInMinutes"]; return !(timeInDours >= 3) ? 3 : timeInDours; }
            set { this["expirationInMinutes"] = value; }
        }

        /// <summary>
        /// Required; its entryPoint attribute inside is optional.
        /// </summary>
        [ConfigurationProperty("rootAssetsFolder", IsRequired = true)]
        public RootAssetsFolderElement RootAssetsFolder
        {
            get { return (RootAssetsFolderElement)this["rootAssetsFolder"]; }
            set { this["rootAssetsFolder"] = value; }
        }

        [ConfigurationProperty("thumbnailOption", IsRequired=false)]

        public ThumbnailOptions SelectedThumbnailOption
        {
            get {
                try
                {
                    // Any exception while reading or casting the stored value falls back to
                    // CreateThumbnailForAll.
                    return (ThumbnailOptions)this["thumbnailOption"];
                }
                catch (Exception)
                {
                    return ThumbnailOptions.CreateThumbnailForAll;
                }

            }
            set { this["thumbnailOption"] = value; }
        }
    }
}
