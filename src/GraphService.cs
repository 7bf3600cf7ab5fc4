/*
 * Wraps a Graph client to look up SharePoint sites and drives by name, then read, create, upload,
 * download and move items inside one drive. Items are addressed either by item id or by a path
 * relative to the drive root. Moves first resolve a destination path to an item id, then patch
 * that id in as the new parent. Listing methods fetch a folder's first page of children, expand it
 * through GetAllPages and map each qualifying item into a FileItem. Callers get the site id, then
 * the drive id, and then pass that drive id to the per-drive operations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;


namespace Brateria.Sharepoint
{
    using Microsoft.Graph;
    using Microsoft.Graph.Models;

    public class GraphService
    {
        /// <summary>
        /// Built once in the constructor and shared by every call, so all requests use the app
        /// credentials given there.
        /// </summary>
        private GraphServiceClient _graphClient;

        public GraphService(string clientId, string tenantId, string clientSecret) 
        {
            _graphClient = GraphClientGenerator.GenerateGraphClient(clientId, tenantId, clientSecret);
        }

        public async Task<string?> GetSiteIDByURL(string hostname, string sitePath)
        {
            // Graph addresses a site by path as hostname:path, e.g. example.sharepoint.com with
            // /sites/Finance gives example.sharepoint.com:/sites/Finance.
            var sitePathIdentifier = $"{hostname}:{sitePath}";
            var site = await _graphClient.Sites[sitePathIdentifier].GetAsync();

            // Entire Id includes the hostname, Guid and Guid, seperate by commas. 
            // The actual site ID needed for other commands is the first guid.
            var siteId = site.Id.Split(',')[1];
            return siteId;
        }

        public async Task<string?> GetDriveIDByName(string siteId, string driveName)
        {
            var drives = await _graphClient.Sites[siteId].Drives.GetAsync();
            // The name match ignores case, so "documents" finds "Documents"; when no drive in the
            // response matches, the result is null.
            var drive = drives.Value.FirstOrDefault(d => d.Name.Equals(driveName, StringComparison.OrdinalIgnoreCase));
            return drive?.Id;
        }

        public async Task<bool> DownloadSPFile(string driveId, string fileId, string fileName)
        {
            using var stream = await _graphClient.Drives[driveId].Items[fileId].Content.GetAsync();

            // FileMode.Create overwrites an existing local file of the same name, and both streams
            // are disposed when the method returns.
            using var fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
            await stream.CopyToAsync(fileStream);
            // True as soon as the local file exists, even if the copied content is empty.
            return File.Exists(fileName);
        }

        public async Task MoveSPFile(string driveId, string fileId, string destinationFolderPath)
        {
            // The destination path is resolved to an item id because the move below sets only the
            // parent reference.
            var item = await _graphClient.Drives[driveId].Root.ItemWithPath(destinationFolderPath).GetAsync();
            var newLocation = item.Id;

            var updateItem = new DriveItem
            {
                ParentReference = new ItemReference
                {
                    Id = newLocation
                }
            };

            // Only the parent changes, so the file keeps its name and stays in the same drive.
            await _graphClient.Drives[driveId].Items[fileId].PatchAsync(updateItem);
        }

        public async Task<bool> CheckSPFileExists(string driveId, string folderPath)
        {
            // Slashes are trimmed at both ends, so "/Inbox/a.pdf/" and "Inbox/a.pdf" resolve
            // alike; a folder at the path counts as not a file.
            DriveItem? item = await _graphClient.Drives[driveId].Root.ItemWithPath(folderPath.Trim('/')).GetAsync(); 

            if (item != null && item.Folder == null)
            {
                return true;
            }

            return false;
        }

        public async Task<bool> CheckSPFolderPathExists(string driveId, string folderPath)
        {
            // Same lookup as the file check, but true only when the item carries a Folder facet.
            DriveItem? item = await _graphClient.Drives[driveId].Root.ItemWithPath(folderPath.Trim('/')).GetAsync();

            if (item != null && item.Folder != null)
            {
                return true;
            }

            return false;
        }

        public async Task<bool> CreateSPFolderPathIfNotExists(string driveId, string folderPath, string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                throw new ArgumentException("Folder path cannot be null or empty.", nameof(folderPath));
            }

            try
            {
                // An existing item at folderPath/folderName returns here without creating
                // anything: true if it is a folder, false if it is a file.
                return await CheckSPFolderPathExists(driveId, Path.Combine(folderPath, folderName));
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError)
            {
            }
            
                // Folder does not exist, create it
                try
                {
                    // Reached only when the lookup threw an ODataError, which is treated as a
                    // missing folder; conflictBehavior rename makes Graph pick another name
                    // instead of failing when the name is taken.
                    var newFolder = new DriveItem
                    {
                        Name = folderName,
                        Folder = new Folder(),
                        AdditionalData = new Dictionary<string, object>
                        {
                            ["@microsoft.graph.conflictBehavior"] = "rename"
                        }
                    };
                    // The new folder is posted as a child of folderPath, so that parent must
                    // already exist; only the last level is created.
                    DriveItem? result = await _graphClient.Drives[driveId].Root.ItemWithPath(folderPath).Children.PostAsync(newFolder);
                    return result != null && result.Folder != null;
                }
                catch (Exception )
                {
                    // Any failure during creation, including a missing parent, is rethrown as this
                    // generic exception without the original as inner exception.
                    throw new Exception("FAILED TO CREATE FOLDER");
                }
        }

        public async Task UploadSPFile(string driveId, string folderPath, string localFilePath) 
        {
            var fileName = Path.GetFileName(localFilePath);
            using var fileStream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read);
            // TrimEnd avoids a doubled slash: folder "Inbox/" with local file C:\tmp\a.csv uploads
            // to "Inbox/a.csv".
            var uploadPath = folderPath.TrimEnd('/') + "/" + fileName;
            // A PUT to a path's content creates the file there or replaces the content of an
            // existing one.
            await _graphClient.Drives[driveId].Root.ItemWithPath(uploadPath).Content.PutAsync(fileStream);
        }

        public async Task UploadSPFile(string driveId, string folderPath, string localFilePath, string customFileName)
        {
            using var fileStream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read);
            // Same path rule as the overload above, but the remote name comes from customFileName
            // instead of the local file name.
            var uploadPath = folderPath.TrimEnd('/') + "/" + customFileName;
            await _graphClient.Drives[driveId].Root.ItemWithPath(uploadPath).Content.PutAsync(fileStream);
        }

        public async Task<List<FileItem>> GetAllFilesInSPFolderAsList(string driveId, string folderPath)
        {
            var children = await _graphClient.Drives[driveId].Root.ItemWithPath(folderPath.Trim('/')).Children.GetAsync();

            List<FileItem> fileList = new List<FileItem>();

            // Children past the first page are pulled in by GetAllPages before any filtering.
            foreach (var item in await GetAllPages(children))
            {
                // Only items with a File facet are kept; folders and other entries are skipped.
                if (item.File != null)
                {
                    var creatorEmail = "";
                    var creatorId = "";

                    // With no user creator both fields stay empty strings; with a user but no
                    // email entry the creator becomes the text "empty".
                    if (item.CreatedBy?.User != null)
                    {
                        // Email is not a typed property here, so it is read from the identity's
                        // AdditionalData.
                        item.CreatedBy.User.AdditionalData.TryGetValue("email", out var emailValue);
                        creatorEmail = emailValue?.ToString() ?? "empty";
                        creatorId = item.CreatedBy.User.Id;
                    }

                    // DownloadUrl is left unset by this listing.
                    fileList.Add(new FileItem
                    {
                        FileName = item.Name,
                        Id = item.Id,
                        ParentFolder = item.ParentReference?.Name,
                        Creator = creatorEmail,
                        CreatorId = creatorId,
                        
                    });
                }
            }

            return fileList;
        }

        public async Task<List<FileItem>> GetAllFoldersInSPFolderAsList(string driveId, string folderPath)
        {
            var children = await _graphClient.Drives[driveId].Root.ItemWithPath(folderPath.Trim('/')).Children.GetAsync();

            List<FileItem> fileList = new List<FileItem>();
            foreach (var item in await GetAllPages(children))
            {
                // Get the creator's email if available
                object? emailValue = null;
                // The null-conditional chain leaves emailValue null when any link is missing, and
                // the test below then leaves that folder out of the result.
                item.CreatedBy?.User?.AdditionalData?.TryGetValue("email", out emailValue);
                if (item.Folder != null && emailValue != null) // If the item is a folder 
                {
                    var creatorEmail = "";
                    var creatorId = "";

                    if (item.CreatedBy?.User != null)
                    {
                        creatorEmail = emailValue?.ToString() ?? "empty";
                        creatorId = item.CreatedBy.User.Id;
                    }

                    fileList.Add(new FileItem
                    {
                        FileName = item.Name,
                        Id = item.Id,
                        ParentFolder = item.ParentReference?.Name,
                        Creator = creatorEmail,
                        CreatorId = creatorId
                    });
                }
            }

            return fileList;
        }

        public async Task<List<FileItem>> GetAllFoldersInSPDriveRootAsList(string driveId)
        {
            // Uses the "root" alias for the drive root instead of a path, so no folder path
            // argument is needed.
            var children = await _graphClient.Drives[driveId].Items["root"].Children.GetAsync();

            List<FileItem> fileList = new List<FileItem>();

            foreach (var item in await GetAllPages(children))
            {
                // Get the creator's email if available
                object? emailValue = null;
                item.CreatedBy?.User?.AdditionalData?.TryGetValue("email", out emailValue);
                // Same rule as the folder listing: only folders whose creator has an email entry
                // are returned.
                if (item.Folder != null && emailValue != null) // If the item is a folder 
                {
                    var creatorEmail = "";
                    var creatorId = "";

                    if (item.CreatedBy?.User != null)
                    {
                        creatorEmail = emailValue?.ToString() ?? "empty";
                        creatorId = item.CreatedBy.User.Id;
                    }

                    fileList.Add(new FileItem
                    {
                        FileName = item.Name,
                        Id = item.Id,
                        ParentFolder = item.ParentReference?.Name,
                        Creator = creatorEmail,
                        CreatorId = creatorId
                    });
                }
            }

            return fileList;
        }

        public async Task DownloadAndMoveAllFilesInSPFolder(string driveId, string folderName, string localFolderName)
        {
            // Only files directly in folderName are handled; subfolders, Processing included, are
            // not in this list.
            List<FileItem> fileItems = await GetAllFilesInSPFolderAsList(driveId, folderName);

            foreach (FileItem file in fileItems)
            {
                // The local path is localFolderName joined with the remote file name.
                bool downloadSuccess = await DownloadSPFile(driveId, file.Id, Path.Combine(localFolderName, file.FileName));
                if (downloadSuccess == true)
                {
                    // A file moves to the Processing subfolder of the source only after its
                    // download left a local file; Processing must already exist for the path
                    // lookup to resolve.
                    await MoveSPFile(driveId, file.Id, Path.Combine(folderName, "Processing"));
                }
            }
        }

        public async Task MoveSPFolder(string driveId, string folderPath, string destinationFolderPath)
        {
            // Both paths are used as given, without the slash trimming the check methods apply.
            var driveItem = await _graphClient.Drives[driveId].Root.ItemWithPath(folderPath).GetAsync();
            var folderId = driveItem.Id;

            var item = await _graphClient.Drives[driveId].Root.ItemWithPath(destinationFolderPath).GetAsync();
            var newLocation = item.Id;

            var updateItem = new DriveItem
            {
                ParentReference = new ItemReference
                {
                    Id = newLocation
                }
            };

            // Only the folder's parent reference changes, so its contents move along with it.
            await _graphClient.Drives[driveId].Items[folderId].PatchAsync(updateItem);
        }

        // Graph returns children a page at a time; the iterator follows every page from the first.
        private async Task<List<DriveItem>> GetAllPages(DriveItemCollectionResponse firstPage)
        {
            var items = new List<DriveItem>();
            // The callback returns true so iteration continues through every page; returning false
            // would stop it early.
            await PageIterator<DriveItem, DriveItemCollectionResponse>.CreatePageIterator(_graphClient, firstPage, item => { items.Add(item); return true; }).IterateAsync();
            return items;
        }
    }
}
