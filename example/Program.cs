/*
 * Reads Graph client credentials, a SharePoint site, a drive name, a folder path, a local file and
 * a local folder from the arguments, then runs the GraphService calls in order. The site id feeds
 * the drive lookup, and the drive id and folder path feed every later call. The program ensures a
 * Processing subfolder, uploads the file, and prints the folder's files and subfolders. It then
 * downloads and moves the folder's files and reports which of the earlier listed names arrived
 * locally.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Brateria.Sharepoint.Example
{
    // Arguments: client id, tenant id, client secret, hostname, site path, drive name, folder path, local file, local folder.
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var service = new GraphService(args[0], args[1], args[2]);
            var siteId = await service.GetSiteIDByURL(args[3], args[4]);
            // A drive name with no match gives null, which stops the run before any folder or file
            // call.
            var driveId = await service.GetDriveIDByName(siteId!, args[5]);
            Console.WriteLine($"Site id: {siteId}");
            if (driveId == null)
            {
                Console.WriteLine($"No drive named {args[5]} on the site.");
                return;
            }
            Console.WriteLine($"Drive id: {driveId}");

            var folderPath = args[6];
            // The download-and-move step later puts fetched files into this Processing subfolder.
            await service.CreateSPFolderPathIfNotExists(driveId, folderPath, "Processing");
            await service.UploadSPFile(driveId, folderPath, args[7]);

            // This listing is taken before the move, so the check at the end still has the names
            // of the moved files.
            var files = await service.GetAllFilesInSPFolderAsList(driveId, folderPath);
            foreach (var item in files)
            {
                Console.WriteLine($"File {item.FileName}, created by {item.Creator}");
            }
            foreach (var item in await service.GetAllFoldersInSPFolderAsList(driveId, folderPath))
            {
                Console.WriteLine($"Folder {item.FileName}, created by {item.Creator}");
            }

            // Does nothing if the folder already exists.
            Directory.CreateDirectory(args[8]);
            await service.DownloadAndMoveAllFilesInSPFolder(driveId, folderPath, args[8]);
            foreach (var item in files)
            {
                if (File.Exists(Path.Combine(args[8], item.FileName!)))
                {
                    Console.WriteLine($"Fetched {item.FileName}");
                }
            }
        }
    }
}
