<%@ Application Language="C#" Inherits="obrenex.Global" %>
