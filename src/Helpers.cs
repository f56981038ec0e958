/*
 * Reports a crash by sending an HTTP GET to a report endpoint, with the details as escaped query
 * parameters. The endpoint comes from an environment variable, or a built-in fallback when the
 * variable is unset. The request is only sent if a ping to the endpoint's host succeeds, and it
 * blocks until the response arrives.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace HideoutPlus
{
    public static class Helpers
    {
        private static string ReportAddress => Environment.GetEnvironmentVariable("HIDEOUTPLUS_CRASH_REPORT_URL") ?? "https://script.google.com/macros/s/YOUR_SCRIPT_ID/exec";

        public static void SendCrashReport(string gameID, string gameVersion, string modVersion, string modules, string exMessage, string exStackTrace)
        {
            if (CheckInternetConnection())
                using (HttpClient client = new HttpClient())
                    _ = client.GetAsync($"{ReportAddress}?gameID={Escape(gameID)}&gameVersion={Escape(gameVersion)}&modVersion={Escape(modVersion)}&modules={Escape(modules)}&exMessage={Escape(exMessage)}&exStackTrace={Escape(exStackTrace)}").Result;
        }
        private static string Escape(string value)
        {
            // A null value becomes an empty parameter instead of throwing.
            return Uri.EscapeDataString(value ?? string.Empty);
        }
        private static bool CheckInternetConnection()
        {
            try
            {
                // Only PingException is caught. An endpoint that is not a valid absolute URI still
                // throws here.
                return new Ping().Send(new Uri(ReportAddress).Host).Status == IPStatus.Success;
            }
            catch (PingException)
            {
                return false;
            }
        }
    }
}
