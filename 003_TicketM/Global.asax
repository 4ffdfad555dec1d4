<%@ Application Language="C#" Inherits="TicketM.Global" %>
