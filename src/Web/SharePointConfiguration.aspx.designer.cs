namespace EPiServer.ConnectForSharePoint.Web
{
    public partial class SharePointConfiguration
    {
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.WebControls.Panel ConnectionNote;
        protected global::System.Web.UI.WebControls.Panel MessagePanel;
        protected global::System.Web.UI.WebControls.TextBox ServerUrl;
        protected global::System.Web.UI.WebControls.RadioButton RBOnPremises;
        protected global::System.Web.UI.WebControls.RadioButton RBOnline;
        protected global::System.Web.UI.WebControls.RadioButton RBBasicAuth;
        protected global::System.Web.UI.WebControls.RadioButton RBModernAuth;
        protected global::System.Web.UI.WebControls.TextBox Username;
        protected global::System.Web.UI.WebControls.TextBox Password;
        protected global::System.Web.UI.WebControls.TextBox ClientId;
        protected global::System.Web.UI.WebControls.TextBox ClientSecret;
        protected global::System.Web.UI.WebControls.TextBox Realm;
        protected global::EPiServer.UI.WebControls.ToolButton Connect;
        protected global::System.Web.UI.WebControls.Label ListSelectorLabel;
        protected global::System.Web.UI.WebControls.HiddenField hdnCredentialsChanged;
        protected global::System.Web.UI.WebControls.HiddenField hdnListIds;
        protected global::System.Web.UI.WebControls.Panel ListSelector;
        protected global::System.Web.UI.WebControls.ListView lvLists;
        protected global::System.Web.UI.WebControls.HiddenField hdnSelectedViews;
        protected global::System.Web.UI.WebControls.TextBox EntryPointFolderName;
        protected global::EPiServer.ConnectForSharePoint.Models.SharepointContentDataSource contentDataSource;
        protected global::EPiServer.UI.WebControls.PageTreeView pageTreeView;
        protected global::System.Web.UI.WebControls.TextBox SelectedFolderName;
        protected global::System.Web.UI.WebControls.CheckBox CBCreateNewFolder;
        protected global::System.Web.UI.WebControls.TextBox TBNewFolderName;
        protected global::EPiServer.UI.WebControls.ToolButton FolderOk;
        protected global::System.Web.UI.WebControls.TextBox EntryPoint;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator EntryPointRequired;
        protected global::System.Web.UI.WebControls.TextBox EntryPointCache;
        protected global::EPiServer.UI.WebControls.ToolButton Save;
        protected global::System.Web.UI.WebControls.Label QueueCountTB;
        protected global::EPiServer.UI.WebControls.ToolButton Refresh;
    }
}
