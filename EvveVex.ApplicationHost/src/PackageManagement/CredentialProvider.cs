/*
 * Supplies NuGet with credentials by matching the requested URI against the repositories known to
 * the repository manager service. The repository's own credentials are returned for request
 * authentication and its proxy's credentials for any other type; an unknown URI yields null.
 */
using System;
using System.Linq;
using System.Net;
using EvveVex.ApplicationHost.Model;
using NuGet;

namespace EvveVex.ApplicationHost.PackageManagement
{
    /// <summary>
    /// Credential provider that retrieves credentials from the <see cref="IRepositoryManager"/>.
    /// </summary>
    /// <seealso cref="ICredentialProvider" />
    internal class CredentialProvider : ICredentialProvider
    {
        /// <inheritdoc/>
        public ICredentials GetCredentials(Uri uri, IWebProxy proxy, CredentialType credentialType, bool retrying)
        {
            var repositoryManager = ApplicationHostUtility.GetService<IRepositoryManager>(true);

            // GetRepositories runs on a thread-pool task and Result blocks until the list is
            // ready; the first repository whose Address equals the URI is used, so duplicates
            // resolve to the earliest.
            var repository = System.Threading.Tasks.Task
                .Run(() => repositoryManager.GetRepositories())
                .Result
                .FirstOrDefault(repo => repo.Address.Equals(uri));
            if (repository == null)
            {
                return null;
            }

            // Null is returned when the repository has no proxy or the proxy has no credentials.
            return credentialType == CredentialType.RequestCredentials ?
                repository.GetCredentials() :
                repository.Proxy?.Credentials?.ToCredentials();
        }
    }
}
