/*
 * Describes one view of a SharePoint list, plus Views, a wrapper for a set of such views.
 */
using System;
using System.Collections.Generic;
using EPiServer.ConnectForSharePoint.Models.FileTypes;

namespace EPiServer.ConnectForSharePoint.Models
{
    public class SPListView
    {
        #region Properties

        public Guid Id { get; set; }

        public String Title { get; set; }

        public String BaseViewId { get; set; }

        public String ViewType { get; set; }

        public String ListViewXml { get; set; }

        public String ViewQuery { get; set; }

        public Boolean Hidden { get; set; }

        public Boolean IncludeRootFolder { get; set; }

        public int Scope { get; set; }

        #endregion
    }

    public class Views
    {
        /// <summary>
        /// The lowercase name results matches the OData verbose collection key during
        /// deserialization.
        /// </summary>
        public List<SPListView> results { get; set; }
    }
}
