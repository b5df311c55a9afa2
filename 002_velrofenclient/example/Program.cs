/*
 * An example of the velrofen.client library: signs in to the access server (or its stand-in in
 * stubs/access_server), searches it, and releases a credential through an activity session.
 * Usage: example [url] [login] [password] [DOMAIN\user]
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using velrofen.client;

namespace example
{
    internal class Program
    {
        private static async Task Main(string[] args)
        {
            // Each argument falls back to a default when absent, so running with no arguments
            // signs in as admin to a server on local port 6500.
            var url = args.Length > 0 ? args[0] : "http://localhost:6500";
            var login = args.Length > 1 ? args[1] : "admin";
            var password = args.Length > 2 ? args[2] : "admin-pass";
            var account = (args.Length > 3 ? args[3] : @"CORP\alice").Split('\\');
            var logger = new Logger();

            using var client = new NPSAMClient(login, url);
            // Sign-in comes before every other call; the tests show searches refused for a client
            // whose sign-in is not complete.
            await client.SigninAsync(password);
            logger.LogInformation("Signed in to {Url} as {Who}", url, await client.TestCertificateAsync());

            // RecordsTotal is logged apart from Data, since a page holds at most take items, here
            // the first ten.
            var resources = await client.SearchResourcesAsync("", 0, 10);
            logger.LogInformation("{Count} resources", resources.RecordsTotal);
            foreach (var resource in resources.Data)
            {
                logger.LogInformation("  {Name} {DnsHostName} {IPAddress}", resource.Name, resource.DnsHostName, resource.IPAddress);
            }

            var credentials = await client.SearchCredentialsAsync("", CredentialType.Any);
            logger.LogInformation("{Count} credentials", credentials.RecordsTotal);

            var session = await client.StartCredentialSessionAsync(account[0], account[1]);
            logger.LogInformation("Session {Id} is {Status} for {Account}", session.Id, session.Status, session.LoginAccountName);
            logger.LogInformation("Its password: {Password}", await client.GetActivitySessionPasswordAsync(session.Id));

            // StopActivitySessionAsync gets only the id, so the session object from the start
            // keeps its old status; the status is fetched again to show the change.
            await client.StopActivitySessionAsync(session.Id);
            logger.LogInformation("Session {Id} is {Status}", session.Id, (await client.GetActivitySessionAsync(session.Id)).Status);
        }
    }
}
