<%@ Page Language="C#" AutoEventWireup="true" Inherits="Jallenor.Episerver.Addons.BulkMediaUploader.Plugins.UploaderPlugin" %>
<!DOCTYPE html>
<html>
<head>
	<title>Bulk media upload</title>
</head>
<body>
	<form runat="server">
		<p><label for="TxtPathUpload">Source folder</label> <asp:TextBox ID="TxtPathUpload" runat="server" Columns="60" /></p>
		<p><asp:CheckBox ID="MediaAssetsInAlphaFolders" runat="server" Text="Media assets in alphabetical folders" /></p>
		<p><asp:CheckBox ID="DeleteFilesSource" runat="server" Text="Delete the source files" /></p>
		<asp:Button ID="BtnStartUpload" runat="server" Text="Start upload" OnClick="BtnStartUpload_Click" />
		<div id="ProcessResult" runat="server" visible="false"><asp:Label ID="LblResult" runat="server" /></div>
		<div id="LabelWarningList" runat="server"><asp:Label ID="LblWarning" runat="server" /></div>
		<div id="LabelFileErrors" runat="server"><asp:Label ID="LblError" runat="server" /></div>
	</form>
</body>
</html>
