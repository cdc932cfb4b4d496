<%@ Page Language="C#" AutoEventWireup="true" Inherits="TelbeRia._Default" %>
