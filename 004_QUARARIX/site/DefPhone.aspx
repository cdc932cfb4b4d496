<%@ Page Language="C#" AutoEventWireup="false" Inherits="QUARARIX.Defphone" %>
