<%@ Page Language="C#" AutoEventWireup="true" Inherits="TicketM.TicketRouting" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Ticket Routing</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ObjectDataSource ID="TicketsDS" runat="server" TypeName="TicketM.Models.Tickets" SelectMethod="GetTickets" OnSelecting="TicketsDS_Selecting">
            <SelectParameters>
                <asp:Parameter Name="sProject" Type="String" />
            </SelectParameters>
        </asp:ObjectDataSource>
        <asp:ObjectDataSource ID="ProjectsDS" runat="server" TypeName="TicketM.Models.Tickets" SelectMethod="GetProjects" />
        <asp:GridView ID="GridView1" runat="server" DataSourceID="TicketsDS" AutoGenerateColumns="false" OnSelectedIndexChanged="GridView1_SelectedIndexChanged">
            <Columns>
                <asp:BoundField DataField="TicketId" HeaderText="ID" />
                <asp:BoundField DataField="TicketTitle" HeaderText="Title" />
                <asp:CommandField ShowSelectButton="true" />
            </Columns>
        </asp:GridView>
        <asp:Label ID="lblPrmpt" runat="server" Text="Ticket: " />
        <asp:Label ID="TicketTitle" runat="server" />
        <asp:HiddenField ID="SelectedTicketId" runat="server" />
        <asp:Label ID="lblProject" runat="server" Text="Move to project: " />
        <asp:DropDownList ID="PrjLst" runat="server" />
        <asp:Button ID="StoreButton" runat="server" Text="Store" OnClick="StoreButton_Click" />
    </form>
</body>
</html>
