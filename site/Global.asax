<%@ Application Inherits="UploaderSite.Global" %>
