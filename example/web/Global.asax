<%@ Application Language="C#" %>
<%@ Import Namespace="System.Security.Principal" %>
<%@ Import Namespace="EPiServer.Framework.Initialization" %>
<script runat="server">
    // Starts the CMS host stand-in once, as the CMS does when the site starts: every [InitializableModule]
    // of the add-on runs, Web.config's providers are registered, and the add-ons' module folders
    // (~/modules/_protected) are served under the protected root path (/EPiServer/EPiServer.ConnectForSharePoint/...).
    void Application_Start(object sender, EventArgs e)
    {
        InitializationEngine.Start(engine => engine.LanguageFolders.Add(Server.MapPath("~/bin/lang")));
    }

    // The accounts of Web.config's forms credentials are the site's administrators.
    void Application_PostAuthenticateRequest(object sender, EventArgs e)
    {
        if (User != null && User.Identity.IsAuthenticated)
        {
            Context.User = new GenericPrincipal(User.Identity, new[] { "Administrators" });
        }
    }
</script>
