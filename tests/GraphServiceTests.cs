/*
 * Tests GraphService end to end against GraphStandIn, an HTTP server that answers Graph requests
 * from a temporary folder. Each test gets a new class instance, so it has its own root and server.
 * The root holds the site contoso.sharepoint.com/sites/Finance and its Documents drive. The server
 * runs on a free loopback port with one child per page. Connect points the service at the server,
 * then resolves the site and drive ids. Make seeds files on disk before a test runs. Names and
 * Join read the results back from disk, sorted, so the assertions check real effects rather than
 * the service's own answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Graph.Models.ODataErrors;
using Stubs;
using Xunit;

namespace Brateria.Sharepoint.Tests
{
    // Each test gets the stand-in on a new temp folder holding the site contoso.sharepoint.com/sites/Finance.
    public class GraphServiceTests : IDisposable
    {
        /// <summary>
        /// A field initializer runs before the constructor, so Documents already has a root when
        /// the constructor runs.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory().FullName;
        private readonly GraphStandIn _standIn;
        private readonly string _baseUrl;

        public GraphServiceTests()
        {
            // GraphStandIn treats each subfolder of a site as a drive, so Documents is the only
            // drive unless a test adds a sibling folder.
            Directory.CreateDirectory(Documents);
            (_standIn, _baseUrl) = Start("alice@contoso.com");
        }

        public void Dispose()
        {
            // The listener closes before the folder is deleted, so no request can touch the folder
            // during the delete.
            _standIn.Dispose();
            Directory.Delete(_root, true);
        }

        private (GraphStandIn, string) Start(string? creatorEmail)
        {
            // Binding port 0 lets the OS choose a free loopback port, and stopping the probe
            // releases that port for the listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // One child a page, so a listing of two or more items has to follow every page.
            return (new GraphStandIn(_root, $"http://127.0.0.1:{port}/", creatorEmail, 1), $"http://127.0.0.1:{port}/v1.0");
        }

        // Builds the service as a caller does, then looks up the site and the drive.
        private static async Task<(GraphService, string)> Connect(string baseUrl, string driveName = "Documents")
        {
            // The variable is process-wide, so every Connect sets it again for the base URL it is
            // given. The test that starts a second server relies on this.
            Environment.SetEnvironmentVariable("GRAPH_BASE_URL", baseUrl);
            // GraphStandIn checks no credentials, so any strings work here.
            var service = new GraphService("client-id", "tenant-id", "made-up-secret");
            // The server joins the host and path with slashes trimmed, which gives the folder
            // contoso.sharepoint.com/sites/Finance under the root.
            var siteId = await service.GetSiteIDByURL("contoso.sharepoint.com", "/sites/Finance");
            return (service, (await service.GetDriveIDByName(siteId!, driveName))!);
        }

        // Makes files under the drive Documents, and folders for paths that end in '/'.
        private void Make(params string[] paths)
        {
            // "Inbox/" gives GetDirectoryName ".../Documents/Inbox", so a path ending in '/' makes
            // only that folder. "Inbox/a.txt" makes Inbox and then writes the file.
            foreach (var path in paths)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Documents + path)!);
                if (!path.EndsWith('/'))
                {
                    // The content names its own path, so the download assertions can tell files
                    // apart.
                    File.WriteAllText(Documents + path, "content of " + path);
                }
            }
        }

        private string Documents => _root + "/contoso.sharepoint.com/sites/Finance/Documents/";

        private static string Join(IEnumerable<string?> names)
        {
            // Sorting makes the comparison ignore listing order; no names give "".
            return string.Join(" ", names.Order());
        }

        private string Names(string folder)
        {
            return Join(Directory.GetFileSystemEntries(Documents + folder).Select(Path.GetFileName));
        }

        [Fact]
        public async Task GetSiteIDByURL_ReturnsMiddlePartOfSiteId()
        {
            var (service, _) = await Connect(_baseUrl);
            var siteId = await service.GetSiteIDByURL("contoso.sharepoint.com", "/sites/Finance");

            // The raw site id has the form "host,X,X". The slashes are escaped as %2F, and the
            // server unescapes them before matching. The service is expected to return the middle
            // part.
            var site = await new HttpClient().GetStringAsync(_baseUrl + "/sites/contoso.sharepoint.com:%2Fsites%2FFinance");
            Assert.Equal(((string)JsonNode.Parse(site)!["id"]!).Split(',')[1], siteId);
        }

        [Fact]
        public async Task GetDriveIDByName_MatchesCaseInsensitivelyAndUnknownIsNull()
        {
            // "../" puts Archive beside Documents, so the site has two drives. Looking up
            // "ARCHIVE" then shows that drive names match without regard to case.
            Make("../Archive/a.txt");
            var (service, archiveId) = await Connect(_baseUrl, "ARCHIVE");
            Assert.True(await service.CheckSPFileExists(archiveId, "a.txt"));

            var siteId = await service.GetSiteIDByURL("contoso.sharepoint.com", "/sites/Finance");
            Assert.Null(await service.GetDriveIDByName(siteId!, "Missing"));
        }

        [Fact]
        public async Task UploadSPFile_BothForms()
        {
            var (service, driveId) = await Connect(_baseUrl);
            var local = _root + "/report.pdf";
            File.WriteAllText(local, "report");

            // Inbox does not exist yet; the server's PUT creates missing folders. The first call
            // keeps the local name, and the second gives an explicit one.
            await service.UploadSPFile(driveId, "Inbox/", local);
            await service.UploadSPFile(driveId, "Inbox", local, "renamed.pdf");

            Assert.Equal("renamed.pdf report.pdf", Names("Inbox"));
            Assert.Equal("report", File.ReadAllText(Documents + "Inbox/renamed.pdf"));
        }

        [Fact]
        public async Task DownloadSPFile_WritesRemoteBytes()
        {
            Make("Inbox/a.txt");
            var (service, driveId) = await Connect(_baseUrl);
            // Single also proves that paging returns exactly the one file.
            var file = (await service.GetAllFilesInSPFolderAsList(driveId, "Inbox")).Single();
            var local = _root + "/a.txt";

            Assert.True(await service.DownloadSPFile(driveId, file.Id!, local));
            Assert.Equal("content of Inbox/a.txt", File.ReadAllText(local));
        }

        [Fact]
        public async Task MoveSPFile_MovesEachFile()
        {
            Make("Inbox/a.txt", "Inbox/b.txt", "Done/");
            var (service, driveId) = await Connect(_baseUrl);

            foreach (var file in await service.GetAllFilesInSPFolderAsList(driveId, "Inbox"))
            {
                // Each file moves by id into the Done folder, which is addressed by path.
                await service.MoveSPFile(driveId, file.Id!, "Done");
            }

            Assert.Equal("", Names("Inbox"));
            Assert.Equal("a.txt b.txt", Names("Done"));
        }

        [Fact]
        public async Task CheckSPFileExists_TrueForFileFalseForFolderThrowsForMissing()
        {
            Make("Inbox/a.txt");
            var (service, driveId) = await Connect(_baseUrl);

            // A leading slash is accepted. A folder gives false, and a missing item surfaces the
            // server's 404 as an ODataError.
            Assert.True(await service.CheckSPFileExists(driveId, "/Inbox/a.txt"));
            Assert.False(await service.CheckSPFileExists(driveId, "Inbox/"));
            await Assert.ThrowsAsync<ODataError>(() => service.CheckSPFileExists(driveId, "Inbox/b.txt"));
        }

        [Fact]
        public async Task CheckSPFolderPathExists_TrueForFolderFalseForFile()
        {
            Make("Inbox/a.txt");
            var (service, driveId) = await Connect(_baseUrl);

            Assert.True(await service.CheckSPFolderPathExists(driveId, "/Inbox/"));
            Assert.False(await service.CheckSPFolderPathExists(driveId, "Inbox/a.txt"));
        }

        [Fact]
        public async Task CreateSPFolderPathIfNotExists_CreatesOnceAndRejectsBadPaths()
        {
            Make("Inbox/");
            var (service, driveId) = await Connect(_baseUrl);

            // The second call must also succeed without adding a "Processing 1", as the Names
            // assertion checks.
            Assert.True(await service.CreateSPFolderPathIfNotExists(driveId, "Inbox", "Processing"));
            Assert.True(await service.CreateSPFolderPathIfNotExists(driveId, "Inbox", "Processing"));
            Assert.Equal("Processing", Names("Inbox"));

            // An empty path fails before any request. A missing parent makes the server answer
            // 404, which the service reports as this plain Exception message.
            await Assert.ThrowsAsync<ArgumentException>(() => service.CreateSPFolderPathIfNotExists(driveId, "", "Processing"));
            var error = await Assert.ThrowsAsync<Exception>(() => service.CreateSPFolderPathIfNotExists(driveId, "Nowhere", "Processing"));
            Assert.Equal("FAILED TO CREATE FOLDER", error.Message);
        }

        [Fact]
        public async Task GetAllFilesInSPFolderAsList_ListsFilesWithParentAndCreator()
        {
            Make("Inbox/a.txt", "Inbox/b.txt", "Inbox/Sub/");
            var (service, driveId) = await Connect(_baseUrl);

            // With a page size of one, the three children of Inbox come over three pages. The
            // folder Sub must be left out, and ParentFolder comes back without slashes.
            var files = await service.GetAllFilesInSPFolderAsList(driveId, "/Inbox/");

            Assert.Equal("a.txt b.txt", Join(files.Select(f => f.FileName)));
            Assert.All(files, f => Assert.Equal(("Inbox", "alice@contoso.com"), (f.ParentFolder, f.Creator)));
            Assert.All(files, f => Assert.NotEmpty(f.CreatorId!));
            // GraphStandIn ids encode item paths, so two files must have different ids.
            Assert.NotEqual(files[0].Id, files[1].Id);
        }

        [Fact]
        public async Task GetAllFoldersInSPFolderAsList_ListsFoldersOnly()
        {
            Make("Inbox/One/", "Inbox/Two/", "Inbox/a.txt");
            var (service, driveId) = await Connect(_baseUrl);

            Assert.Equal("One Two", Join((await service.GetAllFoldersInSPFolderAsList(driveId, "Inbox")).Select(f => f.FileName)));
        }

        [Fact]
        public async Task GetAllFoldersInSPDriveRootAsList_ListsTopFoldersOnly()
        {
            Make("One/", "Two/Three/", "a.txt");
            var (service, driveId) = await Connect(_baseUrl);

            // Three sits inside Two, so only the top level is expected.
            Assert.Equal("One Two", Join((await service.GetAllFoldersInSPDriveRootAsList(driveId)).Select(f => f.FileName)));
        }

        [Fact]
        public async Task DownloadAndMoveAllFilesInSPFolder_FetchesAndMovesEveryFile()
        {
            // Processing exists beforehand. Afterwards the local files must hold the remote bytes,
            // and Inbox must hold only Processing with both files inside it.
            Make("Inbox/a.txt", "Inbox/b.txt", "Inbox/Processing/");
            var local = Directory.CreateDirectory(_root + "/Local").FullName;
            var (service, driveId) = await Connect(_baseUrl);

            await service.DownloadAndMoveAllFilesInSPFolder(driveId, "Inbox", local);

            Assert.Equal("a.txt b.txt", Join(Directory.GetFiles(local).Select(Path.GetFileName)));
            Assert.Equal("content of Inbox/b.txt", File.ReadAllText(local + "/b.txt"));
            Assert.Equal("Processing", Names("Inbox"));
            Assert.Equal("a.txt b.txt", Names("Inbox/Processing"));
        }

        [Fact]
        public async Task MoveSPFolder_MovesFolderWithItsContent()
        {
            Make("Inbox/a.txt", "Done/");
            var (service, driveId) = await Connect(_baseUrl);

            // The folder keeps its name under Done, and its content moves with it.
            await service.MoveSPFolder(driveId, "Inbox", "Done");

            Assert.Equal("Done", Names(""));
            Assert.Equal("a.txt", Names("Done/Inbox"));
        }

        [Fact]
        public async Task Listings_WithoutCreatorEmail_FilesHaveEmptyCreatorAndFoldersAreLeftOut()
        {
            Make("Inbox/a.txt", "Inbox/Sub/");
            // A second server on the same root omits createdBy. Files then report empty creator
            // strings, and both folder listings are expected to be empty.
            var (standIn, baseUrl) = Start(null);
            using (standIn)
            {
                var (service, driveId) = await Connect(baseUrl);

                var file = (await service.GetAllFilesInSPFolderAsList(driveId, "Inbox")).Single();
                Assert.Equal(("", ""), (file.Creator, file.CreatorId));
                Assert.Empty(await service.GetAllFoldersInSPFolderAsList(driveId, "Inbox"));
                Assert.Empty(await service.GetAllFoldersInSPDriveRootAsList(driveId));
            }
        }
    }
}
