/*
 * Describes a SharePoint list as read from the REST API, together with its views and root folder.
 */
using System;
using System.Collections.Generic;

namespace EPiServer.ConnectForSharePoint.Models
{
    public class SPList
    {
        #region Properties
        public Guid Id { get; set; }

        public String Title { get; set; }

        public int BaseTemplate { get; set; }

        public int BaseType { get; set; }

        /// <summary>
        /// Uri to get collection of views for the list
        /// </summary>
        public String ViewsUrl
        {
            // Builds a site-relative REST path from Id in the Guid's default hyphenated form, such
            // as /_api/web/lists(guid'<Id>')/views. It starts with a slash and has no host.
            get { return String.Format("/_api/web/lists(guid'{0}')/views", this.Id); }
        }

        public IEnumerable<SPListView> Views { get; set; }

        public DateTime Created { get; set; }

        public DateTime LastItemModifiedDate { get; set; }

        public DateTime LastItemDeletedDate { get; set; }

        public Boolean Hidden { get; set; }

        public int ItemCount { get; set; }

        public String Description { get; set; }

        public SPFolder RootFolder { get; set; }

        #endregion
    }
}
