<%@ WebHandler Language="C#" Class="LORRATRO.FeedHandler" %>
