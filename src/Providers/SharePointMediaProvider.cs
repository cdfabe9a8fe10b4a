/*
 * Serves SharePoint lists and files as CMS content through a content provider that stores nothing
 * itself. Loading first needs a mapped identity and then prefers the CMS cache. Otherwise it
 * builds the cache mapping, finds the item's wrapper in the cached Files and then Folders
 * dictionaries, and runs every data builder that handles the item's type over a fresh default
 * instance. Child listings come from the same dictionaries, keyed by the parent link's string. A
 * CreatedContent handler evicts the cache entry of content copied out of this provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using EPiServer.Construction;
using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Providers.Constructions;
using EPiServer.Core;
using EPiServer.Core.Transfer;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Cache;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Security;
using EPiServer.Validation;
using EPiServer.Web;
using System.Web.UI;
using System.Web;

namespace EPiServer.ConnectForSharePoint.Providers
{
    public class SharePointMediaProvider : ContentProvider
    {
        static readonly ILogger _logger = LogManager.GetLogger();

        readonly IContentEvents _contentEvents;
        readonly ContentMediaResolver _contentMediaResolver;
        readonly IContentRepository _contentRepository;
        IEnumerable<ISharePointDataBuilder> _contentBuilders;
        ISharePointContentCacheProvider _contentCache;
        ISharePointContentMappingRepository _sharePointRepository;

        /// <summary>
        /// Returns whatever the CMS cache holds for a link. A result that is an IContent ends
        /// loading before any SharePoint mapping work. The default constructor reads the
        /// master-language cache entry.
        /// </summary>
        Func<ContentReference, object> _getCMSCachedContent;
        /// <summary>
        /// Called on every use rather than read once, so the default constructor's lambda consults
        /// SharePointSettings.Current each time.
        /// </summary>
        Func<ContentReference> _getEntryPoint;

        /// <summary>
        /// Compared with a copied item's ProviderName to recognise content that came from this
        /// provider.
        /// </summary>
        readonly string _providerKey;

        public override string ProviderKey
        {
            get { return _providerKey; }
        }

        public ISharePointContentCacheProvider ContentCache
        {
            get
            {
                return _contentCache;
            }
        }

        /// <summary>
        /// This constructor will be located by CMS create provider instance.
        /// </summary>
        /// <param name="providerKey"></param>
        public SharePointMediaProvider(string providerKey)
            : this(providerKey,
                   ServiceLocator.Current.GetInstance<ContentFactory>(),
                   ServiceLocator.Current.GetInstance<ServiceAccessor<IContentTypeRepository>>(),
                   ServiceLocator.Current.GetInstance<TemplateResolver>(),
                   ServiceLocator.Current.GetInstance<UrlSegmentHandler>(),
                   ServiceLocator.Current.GetInstance<ILanguageBranchRepository>(),
                   ServiceLocator.Current.GetInstance<IFolderIDGenerator>(),
                   ServiceLocator.Current.GetInstance<IContentCopyHandler>(),
                   ServiceLocator.Current.GetInstance<IValidationService>(),
                   ServiceLocator.Current.GetInstance<IContentEvents>(),
                   ServiceLocator.Current.GetInstance<ContentMediaResolver>(),
                   ServiceLocator.Current.GetInstance<IContentRepository>(),
                   ServiceLocator.Current.GetAllInstances<ISharePointDataBuilder>(),
                   ServiceLocator.Current.GetInstance<ISharePointContentMappingRepository>(),
                   contentLink => { return CacheManager.Get(DataFactoryCache.PageMasterLanguageCacheKey(contentLink)); },
                   () => { return SharePointSettings.Current.EntryPoint; },
                   ServiceLocator.Current.GetInstance<ISharePointContentCacheProvider>())
        {

        }

        public SharePointMediaProvider(string providerKey,
                                       ContentFactory contentFactory,
                                       ServiceAccessor<IContentTypeRepository> serviceAccessor,
                                       TemplateResolver templateResolver,
                                       UrlSegmentHandler urlSegmentHandler,
                                       ILanguageBranchRepository languageBranchRepository,
                                       IFolderIDGenerator folderIDGenerator,
                                       IContentCopyHandler contentCopyHandler,
                                       IValidationService validationService,
                                       IContentEvents contentEvents,
                                       ContentMediaResolver contentMediaResolver,
                                       IContentRepository contentRepository,
                                       IEnumerable<ISharePointDataBuilder> sharePointDataBuilders,
                                       ISharePointContentMappingRepository sharePointRepository,
                                       Func<ContentReference, object> getCMSCachedContent,
                                       Func<ContentReference> getEntryPoint,
                                       ISharePointContentCacheProvider contentCache)
            : base(contentFactory, serviceAccessor, templateResolver, urlSegmentHandler, languageBranchRepository, folderIDGenerator, contentCopyHandler, validationService)
        {
            _providerKey = providerKey;

            _contentEvents = contentEvents;
            _contentCache = contentCache;
            _contentMediaResolver = contentMediaResolver;

            _contentRepository = contentRepository;
            _contentBuilders = sharePointDataBuilders;
            _sharePointRepository = sharePointRepository;
            _getCMSCachedContent = getCMSCachedContent;
            _getEntryPoint = getEntryPoint;

            // Subscribing is the only side effect of construction. With no events service, copies
            // of this provider's content leave their cache entries in place.
            if (_contentEvents != null)
                _contentEvents.CreatedContent += ContentEvents_CreatedContent;
        }

        /// <summary>
        /// Resolves a list key to the link of a folder directly under the entry point. Only the
        /// second element that GetListAndViewIds yields is used, compared ordinally with each
        /// folder wrapper's View.Id string. An unparsable key or no match gives EmptyReference.
        /// </summary>
        public ContentReference LookupList(string key)
        {
            var ids = key.GetListAndViewIds();
            if (ids == null)
                return ContentReference.EmptyReference;

            List<IModelWrapper> wrappers;
            // Reads the cache as it stands, with no BuildMapping call, so a match needs mappings
            // built by earlier loads. A missing entry-point key leaves wrappers null.
            _contentCache.Folders.TryGetValue(_getEntryPoint().ToString(), out wrappers);
            if (wrappers != null)
            {
                foreach (IModelWrapper wrapper in wrappers)
                {
                    if (ids[1].Equals(wrapper.View.Id.ToString()))
                        return wrapper.ContentLink;
                }
            }

            return ContentReference.EmptyReference;
        }

        /// <summary>
        /// modelWrapper is null when no identity is mapped or no wrapper is found. It is also null
        /// when the content comes from the CMS cache, so a non-null result does not guarantee a
        /// wrapper.
        /// </summary>
        public IContent LoadContent(ContentReference contentLink, out IModelWrapper modelWrapper)
        {
            return LoadOrBuildContent(contentLink, out modelWrapper);
        }

        /// <summary>
        /// Searches the cached mappings without building them first and drops the parent link found
        /// alongside the wrapper.
        /// </summary>
        public IModelWrapper GetModelWrapper(ContentReference contentLink)
        {
            ContentReference parentLink;
            return GetModelWrapper(contentLink, out parentLink);
        }

        public override ContentReference Save(IContent content, SaveAction action)
        {
            // Saving stores nothing; it rebuilds the item from the mapping and returns its link,
            // or the saved item's own link when the link is no longer mapped.
            _logger.Information("SharePointMediaProvider Save - contentLink: {0}", content.ContentLink);

            // Passing null without out selects the ILanguageSelector overload. The SaveAction is
            // ignored.
            return (LoadOrBuildContent(content.ContentLink, null) ?? content).ContentLink;
        }

        /// <summary>
        /// Creates a blank instance of the requested type. parentContent is only logged and the
        /// language selector is unused, so no parent link or language is set here.
        /// </summary>
        public override IContent GetDefaultContent(IContent parentContent, int contentTypeID, ILanguageSelector languageSelector)
        {
            _logger.Information("SharePointMediaProvider GetDefaultContent - parentContent: {0} - contentTypeID: {1}", parentContent.ContentLink, contentTypeID);

            //get the contenttype being requested
            IContent content = ContentFactory.CreateContent(ContentTypeRepository.Load(contentTypeID));
            content.ContentTypeID = contentTypeID;

            return content;
        }

        /// <summary>
        /// The language selector is passed to LoadOrBuildContent but not used there, so every
        /// language gets the same content.
        /// </summary>
        protected override IContent LoadContent(ContentReference contentLink, ILanguageSelector languageSelector)
        {
            _logger.Information("SharePointMediaProvider LoadContent - contentLink: {0}", contentLink);

            return LoadOrBuildContent(contentLink, languageSelector);
        }

        private IContent LoadOrBuildContent(ContentReference contentLink, ILanguageSelector languageSelector)
        {
            IModelWrapper modelWrapper;
            return LoadOrBuildContent(contentLink, out modelWrapper);
        }

        private IContent LoadOrBuildContent(ContentReference contentLink, out IModelWrapper modelWrapper)
        {
            modelWrapper = null;

            // A link with no mapped identity is not managed here, so loading returns before the
            // cache or SharePoint mappings are touched.
            var identity = _sharePointRepository.GetIdentity(contentLink);
            if (identity == null)
            {
                _logger.Information("Not found MappedIdentity for contentLink: {0}. Return null.", contentLink);
                return null;
            }

            // A cache hit skips the build entirely and leaves modelWrapper null.
            var content = _getCMSCachedContent(contentLink) as IContent;
            if (content != null)
            {
                _logger.Information("Found content for contentLink: {0} in CMS cache, return.", contentLink);
                return content;
            }

            // Build mapping data for the entry points.
            _contentCache.BuildMapping(contentLink);

            ContentReference parentLink;
            // Files are searched before folders. parentLink becomes the dictionary key that holds
            // the wrapper, or EmptyReference when none is found.
            modelWrapper = GetModelWrapper(contentLink, out parentLink);

            if (modelWrapper == null)
            {
                _logger.Information("Cannot get the modelWrapper for contentLink: {0}, return null", contentLink);
                return null;
            }

            // Files map to a media type chosen by their name's extension, and every other wrapper
            // is treated as a folder. A file wrapper with no SPFile yields a null type, which then
            // goes to each HandleType.
            Type sharePointType = modelWrapper.IsFile ? GetFileType(modelWrapper.ListItem.File) : typeof(ContentFolder);
            // Where is deferred, so each builder's HandleType runs again when Count is called and
            // again in the build loop below.
            var builders = _contentBuilders.Where(b => b.HandleType(sharePointType));
            if (builders == null || builders.Count() <= 0)
            {
                var error = String.Format("ContentLink '{0}' maps to not supported sharepoint content type.", contentLink);
                _logger.Error(error);
                throw new NotSupportedException(error);
            }

            // Takes the repository's default instance for the type under the parent. It then
            // overwrites the parent, GUID and link with the mapped identity, so repeated builds of
            // one item carry the same identifiers.
            var contentType = ContentTypeRepository.Load(sharePointType);
            content = _contentRepository.GetDefault<IContent>(parentLink, contentType.ID);
            content.ParentLink = parentLink;
            content.ContentGuid = identity.ContentGuid;
            content.ContentLink = identity.ContentLink;

            // Marks the security descriptor as inherited so access rights follow the parent, and
            // points it at the mapped link. The cast throws InvalidCastException for a descriptor
            // that does not implement IEditableSecurityDescriptor.
            var securable = content as IContentSecurable;
            if (securable != null)
            {
                var descriptor = securable.GetContentSecurityDescriptor();
                if (descriptor != null)
                {
                    ((IEditableSecurityDescriptor)descriptor).IsInherited = true;
                    descriptor.ContentLink = content.ContentLink;
                }
            }

            _logger.Information("Build content for contentLink: {0}", contentLink);
            // Builders run in enumeration order, each receiving the previous one's result, so a
            // builder may replace the instance that the next one sees.
            foreach (var builder in builders)
            {
                content = builder.Build(content, contentLink, parentLink, modelWrapper);
            }

            return content;
        }

        /// <summary>
        /// Scans every cached list in turn. A link present in both dictionaries resolves as a file
        /// because Files is scanned first. The parent is parsed from the dictionary key by the
        /// ContentReference string constructor, so keys must be valid content reference strings.
        /// </summary>
        private IModelWrapper GetModelWrapper(ContentReference contentLink, out ContentReference parentContentLink)
        {
            IModelWrapper wrapper = null;
            parentContentLink = ContentReference.EmptyReference;

            IModelWrapper wrapperInFiles;
            foreach (var kvp in _contentCache.Files)
            {
                wrapperInFiles = kvp.Value.Where(v => v.ContentLink.Equals(contentLink)).FirstOrDefault();
                if (wrapperInFiles != null)
                {
                    parentContentLink = new ContentReference(kvp.Key);
                    wrapper = wrapperInFiles;
                    _logger.Information("The content link {0} is file. The mapping url {1}", contentLink, wrapperInFiles.ToMappingUrl());
                    return wrapper;
                }
            }

            if (wrapper == null)
            {
                IModelWrapper wrapperInFolders;
                foreach (var kvp in _contentCache.Folders)
                {
                    wrapperInFolders = kvp.Value.Where(v => v.ContentLink.Equals(contentLink)).FirstOrDefault();
                    if (wrapperInFolders != null)
                    {
                        parentContentLink = new ContentReference(kvp.Key);
                        wrapper = wrapperInFolders;
                        _logger.Information("The content link {0} is folder. The mapping url {1}", contentLink, wrapperInFolders.ToMappingUrl());
                        return wrapper;
                    }
                }
            }

            return wrapper;
        }

        /// <summary>
        /// Children are the same for every language, so languageSpecific is always false. Files are
        /// listed before folders.
        /// </summary>
        protected override IList<GetChildrenReferenceResult> LoadChildrenReferencesAndTypes(ContentReference contentLink, string languageID, out bool languageSpecific)
        {
            languageSpecific = false;
            var children = new List<GetChildrenReferenceResult>();

            try
            {
                // Loaded only to confirm the link exists. A missing item yields an empty list,
                // while other exceptions propagate.
                _contentRepository.Get<IContent>(contentLink);
            }
            catch (ContentNotFoundException)
            {
                _logger.Error("Content not found for contentLink: {0}. Return no children.", contentLink);
                return children;
            }

            // Build mapping data for the entry points.
            _contentCache.BuildMapping(contentLink);

            string urlMappingKey = contentLink.ToString();

            var entryPointLink = _getEntryPoint();
            // A link to the entry point that differs only in work id is mapped to the entry
            // point's own string, so its children are still found under the key the cache uses.
            if (contentLink.CompareToIgnoreWorkID(entryPointLink))
                urlMappingKey = entryPointLink.ToString();

            // When no key matches, FirstOrDefault on a dictionary returns a default pair whose
            // Value is null, which the check below relies on.
            var collections = _contentCache.Files.Where(f => f.Key.Equals(urlMappingKey)).FirstOrDefault();
            if (collections.Value != null)
            {
                foreach (var w in collections.Value)
                {
                    // Files are marked as leaves, and their model type comes from the extension.
                    children.Add(new GetChildrenReferenceResult()
                    {
                        ContentLink = w.ContentLink,
                        IsLeafNode = true,
                        ModelType = GetFileType(w.ListItem.File)
                    });
                }
            }

            collections = _contentCache.Folders.Where(f => f.Key.Equals(urlMappingKey)).FirstOrDefault();
            if (collections.Value != null)
            {
                foreach (var w in collections.Value)
                {
                    children.Add(new GetChildrenReferenceResult()
                    {
                        ContentLink = w.ContentLink,
                        IsLeafNode = false,
                        ModelType = typeof(ContentFolder)
                    });
                }
            }

            _logger.Information("Return children for contentLink: {0} - childrenCount: {1}", contentLink, children.Count);

            return children;
        }

        /// <summary>
        /// Returns the model type of the first media content type the resolver matches for the
        /// name's extension. For example, "report.pdf" resolves by ".pdf", and a name with no
        /// extension resolves by "." instead. A null file gives null.
        /// </summary>
        private Type GetFileType(SPFile file)
        {
            if (file == null)
            {
                return null;
            }

            FileInfo fileInfo = new FileInfo(file.Name);

            return ContentTypeRepository.Load(_contentMediaResolver.GetFirstMatching(String.IsNullOrWhiteSpace(fileInfo.Extension) ? "." : fileInfo.Extension)).ModelType;
        }

        private void ContentEvents_CreatedContent(object sender, ContentEventArgs e)
        {
            var copyEventArgs = e as CopyContentEventArgs;
            if (copyEventArgs == null)
                return;

            var contentLink = copyEventArgs.SourceContentLink;
            // Only copies whose source link belongs to this provider are handled. The null test
            // runs first, so ProviderName is never read on a null link.
            if ((contentLink == null) || !contentLink.IsExternalProvider || !contentLink.ProviderName.Equals(ProviderKey))
                return;

            // Evicts the copied source's common cache entry from the local cache only.
            CacheManager.RemoveLocalOnly(DataFactoryCache.PageCommonCacheKey(contentLink));
        }
    }
}
