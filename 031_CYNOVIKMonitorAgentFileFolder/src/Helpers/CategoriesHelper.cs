/*
 * Builds the list of categories to report. The categories from settings come first, then one
 * built-in category for each remote location kind (SSH, FTP, NFS) that has at least one location
 * configured. Each built-in category takes its ID from FileFolderCategories, so the IDs stay in
 * step with that class.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.FileFolder.Models;
using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.FileFolder.Helpers
{
    public static class CategoriesHelper
    {
        /// <summary>
        /// The result is ordered as settings categories, then SSH, FTP and NFS. For example,
        /// settings with two categories, one FTP location and no SSH or NFS locations give three
        /// entries. Categories and all three location lists must be non-null, or AddRange or Count
        /// throws.
        /// </summary>
        public static List<Category> CreateCategories(SettingsModel settingsModel)
        {
            // A new list is made, so adding the built-in categories leaves
            // settingsModel.Categories itself unchanged.
            var list =  new List<Category>();
            list.AddRange(settingsModel.Categories);
            if (settingsModel.SSHLocations.Count > 0)
            {
                list.Add(CreateCategorySSHLocation());
            }
            if (settingsModel.FTPLocations.Count > 0)
            {
                list.Add(CreateCategoryFTPLocation());
            }
            if (settingsModel.NFSLocations.Count > 0)
            {
                list.Add(CreateCategoryNFSLocation());
            }

            return list;
        }

        private static Category CreateCategoryFTPLocation()
        {
            // The ID should be the same as the Agent uses to find settings
            return new Category
            {
                CategoryId = FileFolderCategories.FTPLocation,
                Name = "FTP/FTPS",
                Description = "File Transfer Protocol (FTP) is a standard network protocol used to transfer computer files between a client and server on a computer network."
            };
        }
        private static Category CreateCategorySSHLocation()
        {
            // The ID should be the same as the Agent uses to find settings
            return new Category
            {
                CategoryId = FileFolderCategories.SSHLocation,
                Name = "SFTP (SSH)",
                Description = "SSH File Transfer Protocol (Secure File Transfer Protocol, or SFTP) is a network protocol that provides file access, file transfer, and file management over any reliable data stream."
            };
        }

        private static Category CreateCategoryNFSLocation()
        {
            // The ID should be the same as the Agent uses to find settings
            return new Category
            {
                CategoryId = FileFolderCategories.NFSLocation,
                Name = "NFS",
                Description = "NFS"
            };
        }
    }
}
