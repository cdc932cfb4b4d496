<%@ Page Language="C#" AutoEventWireup="false" Inherits="QUARARIX._default" %>
