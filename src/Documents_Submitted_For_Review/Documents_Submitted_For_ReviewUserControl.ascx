<%@ Control Language="C#" AutoEventWireup="true" Inherits="ProjectsTask.Documents_Submitted_For_Review.Documents_Submitted_For_ReviewUserControl" %>
<asp:UpdatePanel ID="TaskGridUpdtPnl" runat="server">
    <ContentTemplate>
        <div id="divTaskChkb" runat="server">
            <asp:GridView ID="dtgNotifactionDetails" runat="server" AutoGenerateColumns="false" AllowPaging="true" PageSize="10"
                OnPageIndexChanging="dtgNotifactionDetails_PageIndexChanging" OnRowDataBound="dtgNotifactionDetails_RowDataBound">
                <Columns>
                    <asp:TemplateField HeaderText="Completed">
                        <ItemTemplate>
                            <asp:CheckBox ID="chkCompleted" runat="server" AutoPostBack="true" OnCheckedChanged="dtgCheckedChanged" />
                        </ItemTemplate>
                    </asp:TemplateField>
                    <asp:BoundField HeaderText="ID" DataField="ID" />
                    <asp:HyperLinkField HeaderText="Document" DataTextField="Name" DataNavigateUrlFields="UrlName" />
                    <asp:BoundField HeaderText="Project" DataField="Project" />
                    <asp:BoundField HeaderText="Author" DataField="CreatedBY" />
                    <asp:BoundField HeaderText="Review Deadline" DataField="Review Deadline" />
                </Columns>
            </asp:GridView>
        </div>
        <div id="divNoRec" runat="server">There are no documents submitted for your review.</div>
    </ContentTemplate>
</asp:UpdatePanel>
