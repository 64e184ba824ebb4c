<%@ Page Language="C#" %>
<%@ Register TagPrefix="ewc" Namespace="ExtendedWebControls" Assembly="ExtendedWebControls" %>
<script runat="server">
void Button_Click(object sender, ImageClickEventArgs e)
{
    Message.Text = "Clicked at " + e.X + "," + e.Y;
}
</script>
<html><body><form runat="server">
<ewc:HoverButton id="Button" runat="server" BaseImgURL="~/img/base.png" HoverImgURL="~/img/hover.png" OnClick="Button_Click" />
<asp:Label id="Message" runat="server" />
</form></body></html>
