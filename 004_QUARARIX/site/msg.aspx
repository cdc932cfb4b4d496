<%@ Page Language="C#" AutoEventWireup="false" Inherits="QUARARIX.msg" %>
