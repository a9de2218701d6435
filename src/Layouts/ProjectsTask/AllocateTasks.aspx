<%@ Page Language="C#" AutoEventWireup="true" Inherits="ProjectsTask.Layouts.ProjectsTask.AllocateTasks" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Allocate Tasks</title>
</head>
<body>
    <form id="frmAllocateTasks" runat="server">
        <asp:ScriptManager ID="smAllocateTasks" runat="server" />
        <asp:Label ID="lblMessage" runat="server" />
        <table>
            <tr>
                <td><asp:Label ID="lblDocumentName" runat="server" Text="Document Name" /></td>
                <td><asp:Label ID="lblDocumentNameValue" runat="server" /></td>
            </tr>
            <tr>
                <td><asp:Label ID="lblReviewers" runat="server" Text="Reviewers" /></td>
                <td><SharePoint:PeopleEditor ID="peReviewers" runat="server" /></td>
            </tr>
            <tr>
                <td><asp:Label ID="lblEditors" runat="server" Text="Editors" /></td>
                <td><SharePoint:PeopleEditor ID="peEditors" runat="server" /></td>
            </tr>
            <tr>
                <td><asp:Label ID="lblReviewDeadline" runat="server" Text="Review Deadline" /></td>
                <td><SharePoint:DateTimeControl ID="dtReviewDeadline" runat="server" /></td>
            </tr>
            <tr>
                <td><asp:Label ID="lblComments" runat="server" Text="Comments" /></td>
                <td><SharePoint:InputFormTextBox ID="txtComments" runat="server" TextMode="MultiLine" /></td>
            </tr>
            <tr>
                <td><asp:Label ID="lblComplete" runat="server" Text="% Complete" /></td>
                <td>
                    <div id="divComplete" runat="server">
                        <asp:TextBox ID="txtPerComplete" runat="server" />
                        <asp:RangeValidator ID="rvPerComplete" runat="server" ControlToValidate="txtPerComplete"
                            Type="Integer" MinimumValue="0" MaximumValue="100" ErrorMessage="Enter a number from 0 to 100." />
                    </div>
                </td>
            </tr>
        </table>
        <asp:ImageButton ID="imbSubmit" runat="server" AlternateText="Submit" ImageUrl="/_layouts/images/ProjectsTask/submit.png" OnClick="imbSubmit_Click" />
        <asp:ImageButton ID="imbCancel" runat="server" AlternateText="Cancel" ImageUrl="/_layouts/images/ProjectsTask/cancel.png" CausesValidation="false"
            OnClientClick="window.frameElement.cancelPopUp(); return false;" />
    </form>
</body>
</html>
