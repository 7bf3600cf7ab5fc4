namespace Brateria.Sharepoint
{
    using System;
    using Azure.Identity;
    using Microsoft.Graph;

    /// <summary>
    /// Builds the Graph client used by GraphService from app credentials.
    /// </summary>
    class GraphClientGenerator
    {
        internal static GraphServiceClient GenerateGraphClient(string clientId, string tenantId, string clientSecret)
        {
            // Client-secret credentials sign in as the application itself, with no user involved.
            var credential = new ClientSecretCredential(tenantId, clientId, clientSecret);
            // GRAPH_BASE_URL points the client at another Graph endpoint; unset, Graph's own address is kept.
            return new GraphServiceClient(credential, null, Environment.GetEnvironmentVariable("GRAPH_BASE_URL"));
        }
    }
}
