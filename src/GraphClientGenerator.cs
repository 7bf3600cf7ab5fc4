namespace Brateria.Sharepoint
{
    using Azure.Identity;
    using Microsoft.Graph;

    /// <summary>
    /// Builds the Graph client used by GraphService from app credentials.
    /// </summary>
    class GraphClientGenerator()
    {
        internal static GraphServiceClient GenerateGraphClient(string clientId, string tenantId, string clientSecret)
        {
            // Client-secret credentials sign in as the application itself, with no user involved.
            var credential = new ClientSecretCredential(tenantId, clientId, clientSecret);
            return new GraphServiceClient(credential);
        }
    }
}
