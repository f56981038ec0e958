// Replacement for the mod's crash-report web app: answers each GET on the prefix given as argument (such as
// http://127.0.0.1:5078/) and prints the report's fields as received.
using System;
using System.Net;

HttpListener listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
Console.WriteLine("Listening on " + args[0]);
while (true)
{
    HttpListenerContext context = listener.GetContext();
    Console.WriteLine("Crash report:");
    foreach (string key in context.Request.QueryString.AllKeys)
    {
        Console.WriteLine($"{key}: {context.Request.QueryString[key]}");
    }
    context.Response.Close();
}
