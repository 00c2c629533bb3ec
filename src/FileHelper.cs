/*
 * Keeps a device tag in a small XML file and reads, writes, creates or deletes that file. Every
 * full path is `folderName` + `fileName`. The folder comes from the constructor argument; when
 * that is empty, it is derived from a "bin" folder beside the application's base directory, with a
 * fixed path as the fallback. `TagDeviceFile` is the main entry point: it compares the stored tag
 * with the requested one, then either rewrites the tag element or creates the file, and reads the
 * value back so callers get what is actually on disk. Errors are logged and turned into empty
 * strings or false rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using System.Xml;
using System.Management;

using com.branovik.agent.framework;

namespace com.branovik.agent.ncentralassettag
{
    public class FileHelper
    {
        public string folderName;
        /// <summary>
        /// The leading backslash supplies the path separator, because paths are joined by plain
        /// string concatenation rather than Path.Combine.
        /// </summary>
        public string fileName = @"\NcentralAsset.xml";
        private IAgentLog Logger;

        /// <summary>
        /// Logger is assigned only after setFolderPath has run, so messages from that call are not
        /// logged during construction; the resolved folder is logged afterwards.
        /// </summary>
        public FileHelper(IAgentLog cLogger,string inputfolderName)
        {
            setFolderPath(inputfolderName);
            Logger = cLogger;

            if (Logger!=null)
            {
                Logger.DebugFormat("folderName [{0}]", folderName);
            } 
        }

        /// <summary>
        /// A non-empty argument is used exactly as given. An empty or null argument starts from
        /// GetBinFolder and climbs two parents, so a bin path of C:\A\B\bin becomes C:\A\B and then
        /// C:\A.
        /// </summary>
        public void setFolderPath(string folderpath)
        {

            if (string.IsNullOrEmpty(folderpath))
            {
                try
                {
                    folderName = GetBinFolder();
                    DirectoryInfo  dir = GetParent(folderName);

                    // GetParent returns null instead of throwing, so each step is guarded; if the
                    // first step fails, folderName keeps the bin path itself.
                    if (dir!=null)
                    {
                     dir = GetParent(dir.FullName);
                    }
                    if (dir!=null)
                    {
                        folderName= dir.FullName;
                    }

                    // This is reached only if GetBinFolder returned an empty string; the fixed
                    // folder is then used so later path building still has a base.
                    if (string.IsNullOrEmpty(folderName))
                    {
                        if (Logger!=null)
                        {
                         Logger.ErrorFormat("exception during getbinfolder hard coding the folder name");
                        }

                        folderName = @"C:\Program Files (x86)\N-able Technologies";
                    }
                }
                catch (Exception ex)
                {
                    if (Logger != null)
                    {
                        Logger.ErrorFormat("exception during getbinfolder hard coding the folder name", ex.ToString());
                    }
                    folderName = @"C:\Program Files (x86)\N-able Technologies";
                }
            }
            else
            {
                folderName = folderpath;
            
            }
        }

        /// <summary>
        /// Wraps Directory.GetParent so that callers receive null rather than an exception for a
        /// null, empty, whitespace or invalid path, or for any other failure.
        /// </summary>
        public DirectoryInfo GetParent(string path)
        {
            DirectoryInfo dir = null;
            try
            {
                dir = Directory.GetParent(@path);
                if (Logger!=null)
                {
                    Logger.DebugFormat(dir.FullName);
                }
            }
            catch (ArgumentNullException)
            {
                if (Logger != null)
                {
                    Logger.ErrorFormat("Path is a null reference.");
                }
            }
            catch (ArgumentException)
            {
                if (Logger != null)
                {
                    Logger.ErrorFormat("Path is an empty string, contains only white spaces, or contains invalid characters.");
                }
            }
            catch (Exception e)
            {
                if (Logger != null)
                {
                    Logger.ErrorFormat("GetParent exception {0}", e);
                }
            }
            return dir;
         }

        /// <summary>
        /// An empty or null argument deletes this helper's own tag file; any other argument is
        /// deleted as given. True only means no exception was thrown, and File.Delete does not
        /// throw for a missing file in an existing folder.
        /// </summary>
        public bool Delete(string s)
        {
            bool result = false;
            try
            {
                if (string.IsNullOrEmpty(s))
                {
                    File.Delete(folderName + fileName);
                }
                else
                {
                    File.Delete(s);
                }
                result = true;
            }
            catch (Exception e)
            {
                if (Logger != null)
                {
                    Logger.ErrorFormat("Exception During Delete from file {0}", e);
                }
            }
            return result ;
        }

        public bool CheckFileExists()
        {
            // This is the same path expression used by every read and write, so all of them look
            // at the same file.
            String FullPath = folderName + fileName;
            if (Logger != null)
            {
                Logger.DebugFormat("check XML file exist Fullpath Path is {0}", FullPath);
            } 
            return File.Exists(FullPath); 
        }

        /// <summary>
        /// The comparison trims both sides and ignores case, so a stored "abc " matches a requested
        /// "ABC" and the argument is returned without touching the file. On every other path, the
        /// value returned is whatever ReadXMLTag reads back after the write, which is empty if the
        /// write failed.
        /// </summary>
        public virtual string TagDeviceFile(String UUID)
        {
            string fileValueGuid = String.Empty;
            if ( CheckFileExists())
            {
                ReadXMLTag(out fileValueGuid);
                if (!string.IsNullOrEmpty(fileValueGuid) && fileValueGuid.Trim().Equals(UUID.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    if (Logger != null)
                    {
                        Logger.DebugFormat("UUID {0} Already exists in Wmi", UUID);
                    } 
                    return UUID;
                }
                else
                {
                    // The boolean result is ignored; the read-back at the end of this method is
                    // what reveals whether the write succeeded.
                    setXMLUUIDValue(UUID);
                }
            }
            else
            {
                CreateXMLFile(UUID);
            }

            fileValueGuid = String.Empty;

            ReadXMLTag(out fileValueGuid);
            return fileValueGuid;
        }

        /// <summary>
        /// Replaces the text of every NcentralAssetTag element anywhere in the document, then saves
        /// it. The file is unchanged when loading fails, because Save is never reached. XmlResolver
        /// is null, so no external resources referenced by the document are fetched.
        /// </summary>
        public bool setXMLUUIDValue(String UUID)
        {
            bool result = false;
            String FullPath = folderName + fileName;
             
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(FullPath);
                foreach (XmlNode n in doc.SelectNodes("//NcentralAssetTag"))
                {
                    // The value is trimmed here, while CreateXMLFile writes it exactly as passed.
                    n.InnerText = UUID.Trim();
                }
                doc.Save(FullPath);
                result =  true;
            }catch (Exception e) 
                {
                    if (Logger != null)
                    {
                        Logger.ErrorFormat("Exception During setXMLUUIDValue from file {0}", e);
                    }
                    
                } 
            return result;
        }

        /// <summary>
        /// Creates the folder when it is missing, then writes a root NcentralAsset element with a
        /// single NcentralAssetTag child, encoded as UTF-8. XmlWriter.Create replaces any existing
        /// file at that path. Failures are only logged; callers detect them by reading the file
        /// back.
        /// </summary>
        public void CreateXMLFile(String UUID)
        {
          
            try
            {
                if (!Directory.Exists(folderName))
                {
                    Directory.CreateDirectory(folderName);
                }

                String FullPath = folderName + fileName;
                if (Logger != null)
                {
                    Logger.DebugFormat("Creating new XML under Fullpath Path is {0}", FullPath);
                } 
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = Encoding.UTF8;
                using (XmlWriter writer = XmlWriter.Create(FullPath, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("NcentralAsset");
                    writer.WriteElementString("NcentralAssetTag", UUID);
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Flush();
                }
            }
            catch (Exception e)
            {
                
                    if (Logger != null)
                    {
                        Logger.ErrorFormat("Exception During CreateXMLFile from file {0}", e);
                    }
                
            }

        }

        /// <summary>
        /// Returns the text of the NcentralAssetTag child of a root element named NcentralAsset.
        /// The out value stays empty when the file is missing, when the root has a different name,
        /// or when any exception occurs, including a root that lacks that child.
        /// </summary>
        public void ReadXMLTag(out string fileValue)
        {
            String FullPath = folderName + fileName;
            fileValue = string.Empty;
            if (Logger != null)
            {
                Logger.DebugFormat("Fullpath is {0}", FullPath);
            }
            if (!CheckFileExists())
            {
                if (Logger != null)
                {
                    Logger.ErrorFormat("File Doesn't exist Fullpath is {0}", FullPath);
                }
                return;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(FullPath);
                XmlNodeList nodeList = doc.SelectNodes("/NcentralAsset");
                foreach (XmlNode node in nodeList)
                {
                    fileValue = node["NcentralAssetTag"].InnerText;
                    if (Logger != null)
                    {
                        Logger.DebugFormat("file NcentralAssetTag: {0}", fileValue);
                    } 
                } 
            }
            catch (Exception e)
            {

                    if (Logger != null)
                    {
                        Logger.ErrorFormat("Exception During ReadXMLTag from file {0}", e);
                    }
                    
            }
        }

        /// <summary>
        /// Returns the "bin" folder that sits beside the application's base directory. It throws
        /// when the base directory has no parent; setFolderPath catches that case.
        /// </summary>
        public string GetBinFolder()
        {
            DirectoryInfo i = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            DirectoryInfo parentFolder = i.Parent;
            string FolderPath = Path.Combine(parentFolder.FullName, "bin");
            return FolderPath;
        }

    }
}
