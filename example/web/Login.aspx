<%@ Page Language="C#" %>
<script runat="server">
    void SignIn(object sender, EventArgs e)
    {
        if (FormsAuthentication.Authenticate(UserName.Text, Password.Text))
        {
            FormsAuthentication.RedirectFromLoginPage(UserName.Text, false);
        }
        else
        {
            Message.Text = "Wrong user name or password.";
        }
    }
</script>
<!DOCTYPE html>
<html>
<head><title>Sign in</title></head>
<body>
<form runat="server">
    <h1>Sign in to the example site</h1>
    <p>User name <asp:TextBox ID="UserName" runat="server" /></p>
    <p>Password <asp:TextBox ID="Password" runat="server" TextMode="Password" /></p>
    <p><asp:Button ID="SignInButton" runat="server" Text="Sign in" OnClick="SignIn" /> <asp:Label ID="Message" runat="server" ForeColor="Red" /></p>
</form>
</body>
</html>
