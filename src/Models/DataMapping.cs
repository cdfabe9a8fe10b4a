/*
 * Groups IModelWrapper lists by string key, one dictionary for files and one for folders.
 */
using EPiServer.Shell;
using System.Collections.Generic;
using EPiServer.Data.Dynamic;
using EPiServer.Data;

namespace EPiServer.ConnectForSharePoint.Models
{
    public class DataMapping
    {
        public Dictionary<string, List<IModelWrapper>> Files;
        public Dictionary<string, List<IModelWrapper>> Folders;

        public DataMapping()
            : this(new Dictionary<string, List<IModelWrapper>>(), new Dictionary<string, List<IModelWrapper>>())
        {
        }

        /// <summary>
        /// Keeps the given dictionaries themselves, so later changes by the caller show here.
        /// </summary>
        public DataMapping(Dictionary<string, List<IModelWrapper>> files, Dictionary<string, List<IModelWrapper>> folders)
        {
            Files = files;
            Folders = folders;
        }
    }
}
