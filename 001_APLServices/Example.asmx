<%@ WebService Class="APLServices.Example" %>
