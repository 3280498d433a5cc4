/*
 * Lists the direct child folders of a PST folder through Aspose.Email and tolerates read errors
 * from damaged storage. It tries the indexed subfolder collection first. Only when that pass
 * yields nothing does it walk EnumerateFolders instead. Both passes drop null children and
 * children whose display name is blank or unreadable. They also keep only the first child for each
 * name compared case-insensitively, so "Inbox" and "INBOX" count once.
 */
using Aspose.Email.Storage.Pst;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxsaTra.Services
{
    public static class PstFolderHelper
    {
        /// <summary>
        /// Never returns null. A null folder, a failed lookup and a folder with no usable children
        /// all give an empty list.
        /// </summary>
        public static List<FolderInfo> GetSafeSubFolders(FolderInfo folder)
        {
            List<FolderInfo> retVal = new List<FolderInfo>();

            if (folder == null)
            {
                return retVal;
            }

            try
            {
                FolderInfoCollection subFolders = folder.GetSubFolders();

                if (subFolders != null)
                {
                    int nCount = 0;

                    try
                    {
                        // If Count throws, nCount stays 0, so the loop is skipped and control
                        // falls through to the enumeration pass below.
                        nCount = subFolders.Count;
                    }
                    catch
                    {
                    }

                    for (int i = 0; i < nCount; i++)
                    {
                        // Each child is read inside its own try, so a bad entry costs only that
                        // entry and the loop goes on to the next index.
                        try
                        {
                            FolderInfo child = subFolders[i];

                            if (child == null)
                            {
                                continue;
                            }

                            string childName = string.Empty;

                            try
                            {
                                childName = child.DisplayName;
                            }
                            catch
                            {
                            }

                            if (string.IsNullOrWhiteSpace(childName))
                            {
                                continue;
                            }

                            if (!retVal.Any(x => x != null &&
                                string.Equals(x.DisplayName, childName, StringComparison.OrdinalIgnoreCase)))
                            {
                                retVal.Add(child);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // An empty result here, including one where every child was filtered out, does
                    // not end the search; the enumeration pass gets a turn.
                    if (retVal.Count > 0)
                    {
                        return retVal;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // The list is empty on arrival here, but the duplicate check below still removes
                // repeated names within this enumeration.
                IEnumerable<FolderInfo> enumeratedFolders = folder.EnumerateFolders();

                if (enumeratedFolders != null)
                {
                    // If enumeration throws partway through, the outer catch keeps the folders
                    // already added and they are returned.
                    foreach (FolderInfo child in enumeratedFolders)
                    {
                        if (child == null)
                        {
                            continue;
                        }

                        string childName = string.Empty;

                        try
                        {
                            childName = child.DisplayName;
                        }
                        catch
                        {
                        }

                        if (string.IsNullOrWhiteSpace(childName))
                        {
                            continue;
                        }

                        if (retVal.Any(x => x != null &&
                            string.Equals(x.DisplayName, childName, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }

                        retVal.Add(child);
                    }
                }
            }
            catch
            {
            }

            return retVal;
        }
    }
}
