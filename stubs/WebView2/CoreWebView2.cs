// Stand-in for the WebView2 core (Microsoft.Web.WebView2.Core): each message posted to the page is
// written as one line of JSON to standard output.
#nullable enable
using System;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        Console.Out.WriteLine(webMessageAsJson);
        Console.Out.Flush();
    }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) => WebMessageAsJson = webMessageAsJson;

    public string WebMessageAsJson { get; }
}
