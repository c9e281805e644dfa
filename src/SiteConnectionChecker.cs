/*
 * Checks reachability by requesting the given addresses in order until one answers.
 */
using System.Net;

namespace Downloader
{
    class SiteConnectionChecker
    {
        private readonly string[] siteAddresses;

        public SiteConnectionChecker(string[] siteAddresses)
        {
            this.siteAddresses = siteAddresses;
        }

        /// <summary>
        /// True as soon as one of the addresses answers
        /// </summary>
        public bool IsAnyResponse()
        {
            foreach (var address in siteAddresses)
            {
                try
                {
                    var request = WebRequest.Create(address.Trim());
                    // Each request gives up after 5000 ms; an empty array returns false at once.
                    request.Timeout = 5000;
                    request.GetResponse().Dispose();
                    return true;
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // An HTTP error status still comes with a response, so the site counts as
                    // reachable. Only failures without a response, such as a refused connection or
                    // a timeout, move on to the next address.
                    ex.Response.Dispose();
                    return true;
                }
                catch (WebException)
                {
                }
            }

            return false;
        }
    }
}
