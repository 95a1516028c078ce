<%@ WebService Language="C#" CodeBehind="get_inPICount.asmx.cs" Class="inPICountService.get_inPICount" %>
