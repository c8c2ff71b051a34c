/*
 * Calls a maintenance endpoint on a web app once to trigger all of its timer jobs. Main reads the
 * base URL and app credentials from configuration, gets an app-only Azure AD token from
 * GetWebAppAccessToken, and sends it as a bearer header. Any failure is logged and rethrown, so
 * the run ends as an error.
 */
using System;
using System.Configuration;
using System.Net;
using Azure.Core;
using Azure.Identity;
using Microsoft.Azure;

namespace VelvaLia
{
    class Program
    {
        /// <summary>
        /// The base URL goes in unchanged with no separator added, so it must end with a slash:
        /// "base/" gives "base/api/meldevia/365/timerjob".
        /// </summary>
        private static string targetUrlFormat = "{0}api/meldevia/365/timerjob";

        static void Main()
        {
            try
            {
                Console.WriteLine("Starting maintenance timer for all timer jobs");
                string baseUrl = ConfigurationManager.AppSettings["AppUrl"];
                string clientId = ConfigurationManager.AppSettings["ClientId"];
                string clientSecret = ConfigurationManager.AppSettings["ClientSecret"];
                string tenantId = ConfigurationManager.AppSettings["tenantId"];

                // Check for additional settings / environment variables
                if (string.IsNullOrEmpty(baseUrl)) baseUrl = CloudConfigurationManager.GetSetting("AppUrl");
                // The URL is looked up in order: app.config, then CloudConfigurationManager, then
                // the environment variable; each later source is read only if the earlier ones
                // gave null or empty.
                if (string.IsNullOrEmpty(baseUrl)) baseUrl = Environment.GetEnvironmentVariable("APPSETTING_AppUrl");
                Console.WriteLine("AppUrl Setting:" + baseUrl);

                string targetUrl = string.Format(targetUrlFormat, baseUrl);
                Console.WriteLine("Target endpoint Url: " + targetUrl);

                //Use TLS 1.2
                Console.WriteLine("Performing service point management");
                // This assignment replaces any other enabled protocols, and it runs before both
                // the token request and the endpoint call.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Get the web app access token using client credentials flow (app-only)
                Console.WriteLine("Getting app only access token");
                string accessToken = GetWebAppAccessToken(tenantId, clientId, clientSecret);
                // Only whether the token is empty is logged, never its value.
                Console.WriteLine("Retrieved app only access token: " + (!string.IsNullOrEmpty(accessToken) ? "<hidden>" : "<empty>"));

                Console.WriteLine("Now trying to run all timer jobs from Url: " + targetUrl);
                var request = (HttpWebRequest)WebRequest.Create(targetUrl);
                request.Headers.Add("Authorization", "Bearer " + accessToken);
                // The request uses the default GET method, and GetResponse throws on a failed
                // status, so the success line prints only after an accepted call.
                var response = request.GetResponse();
                Console.WriteLine("Successful call to run all timer jobs");
            }
            catch (Exception exc)
            {
                Console.WriteLine("Failed to run maintenance timer " + exc.Message);
                Console.Error.WriteLine(exc);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        private static string GetWebAppAccessToken(string tenantId, string clientId, string clientSecret)
        {
            // Azure AD app-only token using client credentials flow
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
                throw new InvalidOperationException("ClientId and ClientSecret app settings must be configured to authenticate against the Meldevia web app.");

            var credential = new ClientSecretCredential(tenantId, clientId, clientSecret);
            // The scope is the client ID plus "/.default", so the token is issued for this same
            // app registration as its resource.
            var tokenContext = new TokenRequestContext(new[] { clientId + "/.default" });
            // The call blocks until a token arrives and cannot be cancelled.
            var token = credential.GetToken(tokenContext, default(System.Threading.CancellationToken));
            return token.Token;
        }
    }
}
