/*
 * A scheduled job, hourly by default, rebuilds the search index for SharePoint content below the
 * configured entry point. It first removes indexed items under that entry point's virtual paths,
 * then reindexes. It returns a localized message for the job result, or an empty string when no
 * entry point is set.
 */
using EPiServer.BaseLibrary.Scheduling;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using EPiServer.PlugIn;
using EPiServer.Logging;
using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.DataAbstraction;

namespace EPiServer.ConnectForSharePoint
{
    [ScheduledPlugIn(DefaultEnabled = true, LanguagePath = LanguagePath
        , IntervalType = ScheduledIntervalType.Hours, IntervalLength = 1, InitialTime = "0")]//midnight by default
    public class SPContentIndexJob : JobBase
    {
        public const string LanguagePath = "/sharepoint/plugin/spcontentindexjob";
        private static readonly ILogger _logger = LogManager.GetLogger();
        private readonly LocalizationService _localizationService = LocalizationService.Current;

        public override string Execute()
        {
            if (ContentReference.IsNullOrEmpty(SharePointSettings.Current.EntryPoint))
                return string.Empty;

            var message = _localizationService.GetString(string.Concat(LanguagePath, "/indexcompleted"));
            try
            {
                // Removal runs before ReIndex, so entries for items that no longer exist under the
                // entry point do not stay in the index.
                var virtualPaths = ContentSearchHandler.GetVirtualPathNodes(SharePointSettings.Current.EntryPoint, ServiceLocation.ServiceLocator.Current.GetInstance<IContentRepository>());
                var spContentReindex = ServiceLocation.ServiceLocator.Current.GetInstance<SPContentReindex>();
                spContentReindex.RemoveItemsByVirtualPath(virtualPaths);
                spContentReindex.ReIndex();
            }
            catch (System.Exception ex)
            {
                // Any failure replaces the success text with the failure text, a space and the
                // exception message. The exception is logged and not rethrown, so the job reports
                // the failure instead of throwing.
                message = string.Concat(_localizationService.GetString(string.Concat(LanguagePath, "/indexfailed")), " ", ex.Message);
                _logger.Error("Failed to index SharePoint content", ex);
            }

            return message;
        }
    }
}
