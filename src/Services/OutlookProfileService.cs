/*
 * Lists the PST data files attached to the current mail profile by creating the COM object
 * registered under the Redemption.RDOSession ProgID and driving it only through reflection. The
 * session is logged on, its Stores collection is enumerated, and every store whose PstPath names
 * an existing file with a .pst extension becomes an OutlookPstInfo entry. Logoff and COM release
 * always run afterwards, and any failure reaches the caller as a single InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace IxsaTra.Services
{
    /// <summary>
    /// Name, full path and size in bytes of a PST file, read from disk at the moment it is listed.
    /// </summary>
    public class OutlookPstInfo
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public long FileSize { get; set; }
    }

    public class OutlookProfileService
    {
        public List<OutlookPstInfo> GetPstFilesFromCurrentProfile()
        {
            try
            {
                List<OutlookPstInfo> pstList = new List<OutlookPstInfo>();

                // GetTypeFromProgID returns null instead of throwing when the ProgID is not
                // registered, which is why the null check follows.
                Type rdoType = Type.GetTypeFromProgID("Redemption.RDOSession");

                if (rdoType == null)
                {
                    throw new InvalidOperationException("Redemption.RDOSession is not installed or registered.");
                }

                object session = Activator.CreateInstance(rdoType);

                try
                {
                    // Logon takes no arguments here and must run before Stores is read; all calls
                    // go through InvokeMember, so the project needs no compile-time reference to
                    // the library.
                    session.GetType().InvokeMember(
                        "Logon",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        session,
                        null);

                    object storesCollection = session.GetType().InvokeMember(
                        "Stores",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        session,
                        null);

                    System.Collections.IEnumerable stores =
                        (System.Collections.IEnumerable)storesCollection;

                    // Each store has its own try, so a store that throws is skipped and the
                    // remaining stores are still listed.
                    foreach (object store in stores)
                    {
                        try
                        {
                            object pathObj = store.GetType().InvokeMember(
                                "PstPath",
                                System.Reflection.BindingFlags.GetProperty,
                                null,
                                store,
                                null);

                            // Convert.ToString turns a null path into an empty string, so the
                            // whitespace check below also drops stores without a file path.
                            string pstPath = Convert.ToString(pathObj);

                            if (string.IsNullOrWhiteSpace(pstPath))
                            {
                                continue;
                            }

                            if (!File.Exists(pstPath))
                            {
                                continue;
                            }

                            // The extension match ignores case: "Archive.PST" is kept, while
                            // "mail.ost" is skipped.
                            if (!string.Equals(Path.GetExtension(pstPath), ".pst", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            FileInfo fileInfo = new FileInfo(pstPath);

                            pstList.Add(new OutlookPstInfo
                            {
                                FileName = fileInfo.Name,
                                FilePath = fileInfo.FullName,
                                FileSize = fileInfo.Length
                            });
                        }
                        catch
                        {
                        }
                    }
                }
                finally
                {
                    // Logoff and release each sit in their own try, so a failed logoff does not
                    // stop the COM object from being released, whether enumeration finished or
                    // threw.
                    try
                    {
                        session.GetType().InvokeMember(
                            "Logoff",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            session,
                            null);
                    }
                    catch
                    {
                    }

                    try
                    {
                        Marshal.FinalReleaseComObject(session);
                    }
                    catch
                    {
                    }
                }

                return pstList;
            }
            catch (Exception ex)
            {
                // Every failure, including the unregistered ProgID, is rethrown with the original
                // exception kept as InnerException.
                throw new InvalidOperationException("Unable to retrieve PST files from Outlook.", ex);
            }
        }
    }
}
