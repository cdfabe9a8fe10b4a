/*
 * Carries a list item's name, raw JSON and list ID, and turns them into parsed fields on demand.
 */
using System.Collections.Generic;
using System;
using EPiServer.ConnectForSharePoint.Helpers;

namespace EPiServer.ConnectForSharePoint.Models.ViewModels
{
    public class ListItemViewModel
    {
        public string Name { get; set; }

        public string JsonData { get; set; }

        public Guid ListID { get; set; }

        /// <summary>
        /// Recomputed on every read: it fetches the metadata for the list with ListID, then parses
        /// JsonData against it, with no caching between reads.
        /// </summary>
        public List<ListItemField> Fields
        {
            get
            {
                var helper = new SharePointProcessorHelper();
                var toReturn = helper.ParseRawListItemData(helper.GetMetaData(new SPList { Id = ListID }, false), JsonData);

                return toReturn;
            }
        }
    }
}
