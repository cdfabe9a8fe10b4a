/*
 * Maps the tags SharePoint's social data service has on a URL to CMS category ids. The constructor
 * takes the category repository from the service locator and then sets up the SOAP proxy: online
 * connections get cookies, others get a credential cache, and both use an endpoint built from the
 * configured site URL. GetTagsForListItem looks up each returned term name as a category and
 * returns the matching ids sorted.
 */
using EPiServer.ConnectForSharePoint.Authentication;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.SPServices.REST;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System;
using System.Linq;

namespace EPiServer.ConnectForSharePoint.SPServices
{
    [ServiceConfiguration(typeof(ITagsService))]
    public class TagsService : RESTServiceBase, ITagsService
    {
        private static readonly ILogger _logger = LogManager.GetLogger();

        private CategoryRepository _categoryRepository;
        private SocialDataService _socialDataService;

        public TagsService()
        {
            this._categoryRepository = ServiceLocator.Current.GetInstance<CategoryRepository>();

            this.InitSocialDataService();
        }

        public CategoryList GetTagsForListItem(string encodedAbsUrl)
        {
            try
            {
                // The incoming URL is encoded and is decoded before the call. Any exception in
                // this method is logged and turns into an empty list instead of propagating.
                var termSets = this._socialDataService.GetTagTermsOnUrl(Url.Decode(encodedAbsUrl), 999);

                if (!termSets.Any())
                {
                    return new CategoryList();
                }

                var tagNames = termSets.Select(term => term.Term.Name);

                if (!tagNames.Any())
                {
                    return new CategoryList();
                }

                // add tag ids
                var tagIds = new System.Collections.Generic.List<int>();

                Category category;
                foreach (var tag in tagNames)
                {
                    // Term names with no matching category are skipped, so the result can hold
                    // fewer ids than tags. A name that repeats adds its id again.
                    category = this._categoryRepository.Get(tag);
                    if (category != null)
                    {
                        tagIds.Add(category.ID);
                    }
                }

                // Sorting gives ascending ids whatever order SharePoint returned the terms in.
                tagIds.Sort();

                return new CategoryList(tagIds.ToArray());
            }
            catch (Exception ex)
            {
                _logger.Error("Error when getting SharePoint Tags and Notes", ex);
                return new CategoryList();
            }
        }

        private void InitSocialDataService()
        {
            if (this._socialDataService == null)
            {
                this._socialDataService = new SocialDataService();
            }

            // Online versus on-premises is decided from the configured username alone.
            if (SharePointHelper.IsConnectToSharePointOnline(this.SPSettings.Username))
            {
                this._socialDataService.UseDefaultCredentials = false;
                this._socialDataService.CookieContainer = SharePointHelper.GetCookies(this.SPSettings);
            }
            else
            {
                this._socialDataService.Credentials = SharePointHelper.GetCredentialCache(this.SPSettings);
            }

            this._socialDataService.Url = $"{this.SPSettings.SiteUrl}/_vti_bin/SocialDataService.asmx";
        }
    }
}
