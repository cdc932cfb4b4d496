<%@ Application Inherits="QUARARIX.Global" Language="C#" %>
