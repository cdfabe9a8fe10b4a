<%@ Page Language="C#" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.IO" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="EPiServer" %>
<%@ Import Namespace="EPiServer.Core" %>
<%@ Import Namespace="EPiServer.Framework.Initialization" %>
<%@ Import Namespace="EPiServer.Framework.Localization" %>
<%@ Import Namespace="EPiServer.PlugIn" %>
<%@ Import Namespace="EPiServer.Scheduler" %>
<%@ Import Namespace="EPiServer.ServiceLocation" %>
<%@ Import Namespace="EPiServer.Web" %>
<%@ Import Namespace="EPiServer.Web.Mvc" %>
<%@ Import Namespace="System.Web.Mvc" %>
<script runat="server">
    // The example host's page: the admin plug-ins of the started add-ons, the scheduled jobs (run by name)
    // and the content below the global assets root.
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (IsPostBack)
        {
            return;
        }
        Jobs.DataSource = ServiceLocator.Current.GetInstance<ScheduledJobRepository>().List().Select(j => j.Name);
        Jobs.DataBind();
    }

    void RunJob(object sender, CommandEventArgs e)
    {
        var job = ServiceLocator.Current.GetInstance<ScheduledJobRepository>().Get((string)e.CommandArgument);
        var message = ServiceLocator.Current.GetInstance<ScheduledJobExecutor>().Run(job);
        JobResult.Text = Server.HtmlEncode(job.Name + (job.HasLastExecutionFailed ? " failed: " : ": ") + message);
    }

    IEnumerable<KeyValuePair<string, string>> AdminPlugIns()
    {
        foreach (var type in InitializationEngine.Current.Assemblies.SelectMany(InitializationEngine.LoadableTypes))
        {
            var plugIn = type.GetCustomAttributes(typeof(GuiPlugInAttribute), false).Cast<GuiPlugInAttribute>().FirstOrDefault();
            if (plugIn != null && (plugIn.Area & PlugInArea.AdminConfigMenu) != 0)
            {
                var name = string.IsNullOrEmpty(plugIn.LanguagePath) ? (plugIn.DisplayName ?? type.Name) : LocalizationService.Current.GetString(plugIn.LanguagePath + "/displayname");
                yield return new KeyValuePair<string, string>(plugIn.ResolveUrl(type), name);
            }
        }
    }

    void WriteContent(ContentReference parent, int depth)
    {
        var repository = ServiceLocator.Current.GetInstance<IContentRepository>();
        foreach (var content in repository.GetChildren<IContent>(parent))
        {
            Response.Write(string.Format("<tr><td>{0}</td><td style=\"padding-left: {1}em\">{2}</td><td>{3}</td><td>{4}</td><td>{5}</td></tr>\n",
                content.ContentLink.ID, depth * 2 + 0.5, Server.HtmlEncode(content.Name), content.GetType().Name, Bytes(content as MediaData),
                content is ContentFolder ? string.Empty : "<a href=\"?render=" + Server.UrlEncode(content.ContentLink.ToString()) + "\">render</a>"));
            WriteContent(content.ContentLink, depth + 1);
        }
    }

    // Renders a content item as a page that shows it would: through the controller of its model type and its view.
    void WriteRendered()
    {
        ContentReference link;
        if (!ContentReference.TryParse(Request.QueryString["render"], out link))
        {
            return;
        }
        var content = ServiceLocator.Current.GetInstance<IContentRepository>().Get<IContent>(link);
        Response.Write("<h2>" + Server.HtmlEncode(content.Name) + " rendered</h2>\n<div id=\"rendered\">");
        ServiceLocator.Current.GetInstance<ContentRenderer>().Render(new ControllerContext { HttpContext = new HttpContextWrapper(Context) }, content);
        Response.Write("</div>\n");
    }

    string Bytes(MediaData media)
    {
        if (media == null || media.BinaryData == null)
        {
            return string.Empty;
        }
        try
        {
            using (var stream = media.BinaryData.OpenRead())
            {
                long count = 0;
                var buffer = new byte[8192];
                for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0; ) count += read;
                return count.ToString();
            }
        }
        catch (Exception ex)
        {
            return Server.HtmlEncode(ex.Message);
        }
    }
</script>
<!DOCTYPE html>
<html>
<head><title>Example host</title>
<style type="text/css">body { font-family: sans-serif; font-size: 0.9em; } td, th { padding: 2px 8px; text-align: left; }</style>
</head>
<body>
<form runat="server">
    <h1>Example host</h1>
    <p>Signed in as <%= Server.HtmlEncode(User.Identity.Name) %>. <a href="<%= FormsAuthentication.LoginUrl %>">Sign in again</a></p>

    <h2>Admin plug-ins</h2>
    <ul>
    <% foreach (var plugIn in AdminPlugIns()) { %>
        <li><a href="<%= plugIn.Key %>"><%= Server.HtmlEncode(plugIn.Value) %></a> (<%= plugIn.Key %>)</li>
    <% } %>
    </ul>

    <h2>Scheduled jobs</h2>
    <asp:Repeater ID="Jobs" runat="server">
        <ItemTemplate>
            <asp:Button runat="server" Text='<%# "Run " + Container.DataItem %>' CommandArgument='<%# Container.DataItem %>' OnCommand="RunJob" />
        </ItemTemplate>
    </asp:Repeater>
    <p id="jobResult"><asp:Literal ID="JobResult" runat="server" /></p>

    <% WriteRendered(); %>

    <h2>Content below the global assets root</h2>
    <table id="content">
        <tr><th>ID</th><th>Name</th><th>Type</th><th>Bytes</th><th></th></tr>
        <% WriteContent(SiteDefinition.Current.GlobalAssetsRoot, 0); %>
    </table>
</form>
</body>
</html>
