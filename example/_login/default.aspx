<%@ Page Language="C#" Inherits="ProjectsTask.Example.SignIn" %>
<!DOCTYPE html>
<html>
<head><title>Sign In</title></head>
<body>
    <form id="frmSignIn" runat="server">
        E-mail: <asp:TextBox ID="txtEmail" runat="server" />
        <asp:Button ID="btnSignIn" runat="server" Text="Sign In" OnClick="btnSignIn_Click" />
        <asp:Label ID="lblError" runat="server" />
    </form>
</body>
</html>
