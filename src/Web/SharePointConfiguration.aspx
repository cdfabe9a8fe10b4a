<%@ Page Language="C#" LinePragmas="false" AutoEventWireup="false" CodeBehind="SharePointConfiguration.aspx.cs" Inherits="EPiServer.ConnectForSharePoint.Web.SharePointConfiguration" %>
<%@ Register TagPrefix="EPiServerUI" Namespace="EPiServer.UI.WebControls" Assembly="EPiServer" %>
<%@ Register TagPrefix="sp" Namespace="EPiServer.ConnectForSharePoint.Models" Assembly="EPiServer.ConnectForSharePoint" %>
<!DOCTYPE html>
<html>
<head>
    <title><%= Translate("/sharepoint/admin/displayname") %></title>
    <style type="text/css">
        body { font-family: sans-serif; font-size: 0.9em; }
        td { padding: 2px 6px; vertical-align: top; }
        .EP-systemMessage { border: 1px solid #9c9; background: #efe; padding: 6px; margin: 6px 0; }
        .EP-systemMessage-Warning { border-color: #c99; background: #fee; }
        #folderPicker { border: 1px solid #999; padding: 6px; margin: 4px 0; }
    </style>
</head>
<body>
<form runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePageMethods="true" />

    <h1><%= Translate("/sharepoint/admin/displayname") %></h1>
    <p><%= Translate("/sharepoint/admin/description") %></p>

    <asp:Panel ID="ConnectionNote" runat="server" Visible="false" />
    <asp:Panel ID="MessagePanel" runat="server" Visible="false" />

    <fieldset>
        <legend><%= Translate("/sharepoint/admin/connection") %></legend>
        <table>
            <tr>
                <td><asp:Label runat="server" AssociatedControlID="ServerUrl" Text='<%# Translate("/sharepoint/admin/siteurl") %>' /></td>
                <td><asp:TextBox ID="ServerUrl" runat="server" Columns="60" Text='<%# CurrentSettings.SiteUrl %>' /></td>
            </tr>
            <tr>
                <td><%= Translate("/sharepoint/admin/sitetype") %></td>
                <td>
                    <asp:RadioButton ID="RBOnPremises" runat="server" GroupName="SiteType" Text='<%# Translate("/sharepoint/admin/onpremises") %>' Checked='<%# !CurrentSettings.IsSharePointOnline %>' />
                    <asp:RadioButton ID="RBOnline" runat="server" GroupName="SiteType" Text='<%# Translate("/sharepoint/admin/online") %>' Checked='<%# CurrentSettings.IsSharePointOnline %>' />
                </td>
            </tr>
            <tr>
                <td><%= Translate("/sharepoint/admin/authtype") %></td>
                <td>
                    <asp:RadioButton ID="RBBasicAuth" runat="server" GroupName="AuthType" Text='<%# Translate("/sharepoint/admin/userpassword") %>' Checked='<%# !CurrentSettings.IsModernAuth %>' onclick="showAuthFields()" />
                    <asp:RadioButton ID="RBModernAuth" runat="server" GroupName="AuthType" Text='<%# Translate("/sharepoint/admin/apponly") %>' Checked='<%# CurrentSettings.IsModernAuth %>' onclick="showAuthFields()" />
                </td>
            </tr>
            <tr class="basicAuth">
                <td><asp:Label runat="server" AssociatedControlID="Username" Text='<%# Translate("/sharepoint/admin/username") %>' /></td>
                <td><asp:TextBox ID="Username" runat="server" Columns="40" Text='<%# CurrentSettings.Username %>' /></td>
            </tr>
            <tr class="basicAuth">
                <td><asp:Label runat="server" AssociatedControlID="Password" Text='<%# Translate("/sharepoint/admin/password") %>' /></td>
                <td><asp:TextBox ID="Password" runat="server" Columns="40" TextMode="Password" /></td>
            </tr>
            <tr class="modernAuth">
                <td><asp:Label runat="server" AssociatedControlID="ClientId" Text='<%# Translate("/sharepoint/admin/clientid") %>' /></td>
                <td><asp:TextBox ID="ClientId" runat="server" Columns="40" Text='<%# CurrentSettings.ClientId %>' /></td>
            </tr>
            <tr class="modernAuth">
                <td><asp:Label runat="server" AssociatedControlID="ClientSecret" Text='<%# Translate("/sharepoint/admin/clientsecret") %>' /></td>
                <td><asp:TextBox ID="ClientSecret" runat="server" Columns="40" Text='<%# CurrentSettings.ClientSecret %>' /></td>
            </tr>
            <tr class="modernAuth">
                <td><asp:Label runat="server" AssociatedControlID="Realm" Text='<%# Translate("/sharepoint/admin/realm") %>' /></td>
                <td><asp:TextBox ID="Realm" runat="server" Columns="40" Text='<%# CurrentSettings.Realm %>' /></td>
            </tr>
            <tr>
                <td></td>
                <td><EPiServerUI:ToolButton ID="Connect" runat="server" CausesValidation="false" OnClick="Connect_Click" Text='<%# Translate("/sharepoint/admin/connect") %>' /></td>
            </tr>
        </table>
    </fieldset>

    <asp:HiddenField ID="hdnCredentialsChanged" runat="server" />
    <asp:HiddenField ID="hdnListIds" runat="server" />
    <asp:HiddenField ID="hdnSelectedViews" runat="server" />

    <asp:Panel ID="ListSelector" runat="server" Visible="false">
        <fieldset>
            <legend><asp:Label ID="ListSelectorLabel" runat="server" Visible="false" Text='<%# Translate("/sharepoint/admin/lists") %>' /></legend>
            <asp:PlaceHolder runat="server"><%-- Mono's ListView fails to render inside a disabled panel; the place holder ends its walk up the parents --%>
            <asp:ListView ID="lvLists" runat="server" OnItemDataBound="lvLists_ItemDataBound">
                <LayoutTemplate>
                    <table id="listTable"><tr runat="server" id="itemPlaceholder" /></table>
                </LayoutTemplate>
                <ItemTemplate>
                    <tr class="listRow">
                        <td><asp:CheckBox ID="chkList" runat="server" CssClass="chkList" /></td>
                        <td><asp:DropDownList ID="ddViews" runat="server" CssClass="ddViews" /></td>
                    </tr>
                </ItemTemplate>
            </asp:ListView>
            </asp:PlaceHolder>
        </fieldset>
    </asp:Panel>

    <fieldset>
        <legend><%= Translate("/sharepoint/admin/entrypoint") %></legend>
        <asp:TextBox ID="EntryPointFolderName" runat="server" Columns="60" Text='<%# CurrentSettings.EntryPointFolderName %>' />
        <input type="button" value="<%= Translate("/sharepoint/admin/selectfolder") %>" onclick="document.getElementById('folderPicker').style.display = 'block';" />
        <asp:TextBox ID="EntryPoint" runat="server" Columns="6" ReadOnly="true" Text='<%# CurrentSettings.EntryPoint.ID %>' />
        <asp:RequiredFieldValidator ID="EntryPointRequired" runat="server" ControlToValidate="EntryPoint" Display="Dynamic" ErrorMessage='<%# Translate("/sharepoint/admin/entrypointrequired") %>' />
        <asp:TextBox ID="EntryPointCache" runat="server" style="display: none" />

        <div id="folderPicker" style="display: none">
            <sp:SharepointContentDataSource ID="contentDataSource" runat="server" />
            <EPiServerUI:PageTreeView ID="pageTreeView" runat="server" DataSourceID="contentDataSource" EnableViewState="false">
                <DataBindings>
                    <asp:TreeNodeBinding TextField="Name" ValueField="Path" NavigateUrlField="Path" />
                </DataBindings>
            </EPiServerUI:PageTreeView>
            <p>
                <%= Translate("/sharepoint/admin/selectedfolder") %>
                <asp:TextBox ID="SelectedFolderName" runat="server" Columns="60" />
            </p>
            <p>
                <asp:CheckBox ID="CBCreateNewFolder" runat="server" Text='<%# Translate("/sharepoint/admin/createnewfolder") %>' />
                <asp:TextBox ID="TBNewFolderName" runat="server" Columns="30" />
            </p>
            <EPiServerUI:ToolButton ID="FolderOk" runat="server" CausesValidation="false" UseSubmitBehavior="false" OnClientClick="folderOk(); return false;" Text='<%# Translate("/sharepoint/admin/ok") %>' />
        </div>
    </fieldset>

    <p>
        <EPiServerUI:ToolButton ID="Save" runat="server" Enabled="false" OnClientClick="fillSelectedViews();" OnClick="Save_Click" Text='<%# Translate("/sharepoint/admin/save") %>' />
        <EPiServerUI:ToolButton ID="Refresh" runat="server" Enabled="false" CausesValidation="false" OnClick="Refresh_Click" Text='<%# Translate("/sharepoint/admin/refresh") %>' />
        <%= Translate("/sharepoint/admin/queuecount") %>
        <asp:Label ID="QueueCountTB" runat="server" Text='<%# QueueCount %>' />
    </p>
</form>

<script type="text/javascript">
    var selectedFolderId = null;

    function byId(id) { return document.getElementById(id); }

    // Shows the user-password or the app-only fields, as the sign-in radio buttons say.
    function showAuthFields() {
        var appOnly = byId('<%= RBModernAuth.ClientID %>').checked;
        var rows = document.querySelectorAll('tr.basicAuth, tr.modernAuth');
        for (var i = 0; i < rows.length; i++) {
            rows[i].style.display = (rows[i].className == 'modernAuth') == appOnly ? '' : 'none';
        }
    }

    // Fills hdnSelectedViews with "listId~viewId," for each checked list's chosen view.
    function fillSelectedViews() {
        var views = '', lists = '';
        var rows = document.querySelectorAll('#listTable tr.listRow');
        for (var i = 0; i < rows.length; i++) {
            var check = rows[i].querySelector('.chkList input');
            var select = rows[i].querySelector('select');
            if (check && check.checked && select && select.value) {
                views += select.value + ',';
                lists += check.value + ',';
            }
        }
        byId('<%= hdnSelectedViews.ClientID %>').value = views;
        byId('<%= hdnListIds.ClientID %>').value = lists;
    }

    // A changed site or sign-in asks for Connect before Save.
    function credentialsChanged() {
        byId('<%= hdnCredentialsChanged.ClientID %>').value = 'true';
        byId('<%= Save.ClientID %>').disabled = true;
    }

    // A folder clicked in the tree: its path shows in SelectedFolderName.
    function selectFolder(id) {
        selectedFolderId = id;
        PageMethods.GetEntryPointFolderName(id, false, '', function (name) {
            byId('<%= SelectedFolderName.ClientID %>').value = name;
        });
    }

    // OK in the folder picker: the entry point becomes the selected folder (or a new folder below it).
    function folderOk() {
        if (selectedFolderId == null) {
            return;
        }
        var createNew = byId('<%= CBCreateNewFolder.ClientID %>').checked;
        var newName = byId('<%= TBNewFolderName.ClientID %>').value;
        PageMethods.GetEntryPointFolderName(selectedFolderId, createNew, newName, function (name) {
            byId('<%= EntryPointFolderName.ClientID %>').value = name;
            byId('<%= EntryPoint.ClientID %>').value = selectedFolderId;
            byId('<%= EntryPointCache.ClientID %>').value = selectedFolderId;
            byId('folderPicker').style.display = 'none';
        });
    }

    // The queue count, polled while the page is open.
    function pollQueueCount() {
        PageMethods.getCurrentQueCount(function (count) {
            byId('<%= QueueCountTB.ClientID %>').innerHTML = count;
        });
    }

    // The tree's links are the folders' content ids; a click selects the folder.
    byId('<%= pageTreeView.ClientID %>').addEventListener('click', function (e) {
        var link = e.target.closest('a');
        var id = link ? link.getAttribute('href').split('/').pop() : '';
        if (/^\d+$/.test(id)) {
            e.preventDefault();
            selectFolder(id);
        }
    });
    showAuthFields();
    byId('<%= EntryPointFolderName.ClientID %>').readOnly = true;
    var credentialFields = ['<%= ServerUrl.ClientID %>', '<%= Username.ClientID %>', '<%= Password.ClientID %>', '<%= ClientId.ClientID %>',
        '<%= ClientSecret.ClientID %>', '<%= Realm.ClientID %>', '<%= RBOnPremises.ClientID %>', '<%= RBOnline.ClientID %>',
        '<%= RBBasicAuth.ClientID %>', '<%= RBModernAuth.ClientID %>'];
    for (var f = 0; f < credentialFields.length; f++) {
        byId(credentialFields[f]).addEventListener('change', credentialsChanged);
    }
    setInterval(pollQueueCount, 3000);
</script>
</body>
</html>
