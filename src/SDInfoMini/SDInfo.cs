/*
 * Builds an XML diagnostics report of the local machine and writes it to a file. CreateReport
 * first loads the user identity through GetUserData. It then appends Time, TimeZone,
 * Identification, System, Hardware and Software elements under a Report root, in that order,
 * calling this class's collectors and the Aero, SystemInfo, VideoInfo and RegistryInfo types along
 * the way. Finally SaveXml writes the shared xml document. Collectors mostly swallow their own
 * failures and return empty or partial results, so missing data shows up as absent or empty
 * elements instead of an aborted report. IsConsoleApp decides where the user name comes from and
 * whether collector errors are printed to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using System.Security.Principal;
using System.IO;
using System.Collections;
using System.ComponentModel;
using Microsoft.Win32;
using Microsoft.Deployment.WindowsInstaller;

namespace SDInfoMini
{
    public class SDInfo
    {
        /// <summary>
        /// Single document shared by CreateReport and SaveXml; every report node is created from
        /// it, so it can be appended directly without ImportNode.
        /// </summary>
        private XmlDocument xml = new XmlDocument();

        /// <summary>
        /// Set by the caller before CreateReport. When true, the user comes from the current
        /// process environment and collector exceptions are printed to the console. When false, the
        /// user is read from the registry and errors stay silent.
        /// </summary>
        public bool IsConsoleApp = false;

        /// <summary>
        /// Filled from the AgentSupervisor registry value and written as the Agent_ID element;
        /// stays empty when the key or the value is absent.
        /// </summary>
        private string ProcessOwnerAgentId = "";
        public string ProcessOwnerName = "";
        public string ProcessOwnerDomain = "";

        /// <summary>
        /// Fills the three ProcessOwner fields from the registry or the environment. Only values
        /// actually found overwrite the fields, so missing keys leave their earlier contents,
        /// initially empty strings, in place.
        /// </summary>
        private void GetUserData()
        {
            // RegistryView.Default reads the 64-bit or 32-bit registry view that matches the
            // bitness of this process.
            var regkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            var subkey = regkey.OpenSubKey(@"SOFTWARE\WELLETEC\GARVANEX3.0", false);
            if (subkey != null)
            {
                var tmp = subkey.GetValue("AgentSupervisor");
                if (tmp != null)
                    ProcessOwnerAgentId = tmp.ToString();
                subkey.Dispose();
            }

            // A console run reports whoever runs the process; USERDNSDOMAIN is unset on a machine
            // outside a domain, and then the domain field becomes null.
            if (IsConsoleApp)
            {
                ProcessOwnerName = Environment.UserName;
                ProcessOwnerDomain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            }
            else
            {
                // Otherwise the reported user is the one stored under the DiagnosticSettings
                // subkey, not the account running this process.
                regkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                subkey = regkey.OpenSubKey(@"SOFTWARE\WELLETEC\GARVANEX3.0\DiagnosticSettings", false);
                if (subkey != null)
                {
                    var value = subkey.GetValue("UserName");
                    if (value != null)
                        ProcessOwnerName = value.ToString();
                    value = subkey.GetValue("Domain");
                    if (value != null)
                        ProcessOwnerDomain = value.ToString();
                    subkey.Dispose();
                }

                return;
            }
        }

        /// <summary>
        /// Builds the whole report and writes it to FileName. Element order in the output follows
        /// the append order below. Sections whose collectors return nothing (no .NET entries, no
        /// updates, no processors, no installed products) are left out entirely rather than written
        /// empty.
        /// </summary>
        public void CreateReport (string FileName)
        {

            // Must run first, because the Identification section below reads the fields it sets.
            GetUserData();
            
            // создаем заголовок в кодировке UTF-8
            var dec = xml.CreateXmlDeclaration("1.0", "UTF-8", null);
            // On a fresh document DocumentElement is null, and InsertBefore with a null reference
            // child appends, so the declaration becomes the first child and the Report root
            // follows it.
            var root = xml.DocumentElement;
            // добавляем его в созданный объект
            xml.InsertBefore(dec, root);

            // создаем корневой узел
            var rootnode = xml.CreateNode(XmlNodeType.Element, "Report", null);
            xml.AppendChild(rootnode);

            var newnode = xml.CreateNode(XmlNodeType.Element, "Time", null);
            // Local time formatted with the current culture, so the text format depends on the
            // machine's regional settings.
            newnode.InnerText = DateTime.Now.ToString();
            rootnode.AppendChild(newnode);

            newnode = xml.CreateNode(XmlNodeType.Element, "TimeZone", null);
            newnode.InnerText = TimeZoneInfo.Local.DisplayName;
            rootnode.AppendChild(newnode);


            // записываем информацию о пользователе 
            var useridentification = xml.CreateNode(XmlNodeType.Element, "Identification", null);

            newnode = xml.CreateNode(XmlNodeType.Element, "Agent_ID", null);
            newnode.InnerText = ProcessOwnerAgentId;
            useridentification.AppendChild(newnode);
  

            newnode = xml.CreateNode(XmlNodeType.Element, "Computer", null);
            newnode.InnerText = Environment.MachineName;
            useridentification.AppendChild(newnode);

            newnode = xml.CreateNode(XmlNodeType.Element, "Domain", null);
            newnode.InnerText = ProcessOwnerDomain;
            useridentification.AppendChild(newnode);

            newnode = xml.CreateNode(XmlNodeType.Element, "UserName", null);
            newnode.InnerText = ProcessOwnerName;
            useridentification.AppendChild(newnode);

            newnode = xml.CreateNode(XmlNodeType.Element, "UserIsAdmin", null);
            // Looks the stored user name up in the domain or local account store; exceptions other
            // than those handled inside IsAdministratorNoCache are not caught here and stop the
            // report.
            newnode.InnerText = IsAdministratorNoCache(ProcessOwnerName).ToString();
            useridentification.AppendChild(newnode);

            rootnode.AppendChild(useridentification);

            var systemnode = xml.CreateNode(XmlNodeType.Element, "System", null);

            // One SystemInfo instance feeds both the System section and the Processors list under
            // Hardware.
            var os = new SystemInfo();

            newnode = xml.CreateNode(XmlNodeType.Element, "Name", null);
            newnode.InnerText = os.OSName;
            systemnode.AppendChild(newnode);


            newnode = xml.CreateNode(XmlNodeType.Element, "Version", null);
            newnode.InnerText = os.OSVersion;
            systemnode.AppendChild(newnode);

            newnode = xml.CreateNode(XmlNodeType.Element, "Configuration", null);
            newnode.InnerText = os.OSConfiguration;
            systemnode.AppendChild(newnode);


            newnode = xml.CreateNode(XmlNodeType.Element, "UAC", null);
            newnode.InnerText = os.IsUacEnabled;
            systemnode.AppendChild(newnode);

            newnode = xml.CreateNode(XmlNodeType.Element, "DepPolicy", null);
            newnode.InnerText = os.DepPolicy;
            systemnode.AppendChild(newnode);

            
            newnode = xml.CreateNode(XmlNodeType.Element, "Aero", null);
            newnode.InnerText = Aero.IsEnabled().ToString();
            systemnode.AppendChild(newnode);


            newnode = xml.CreateNode(XmlNodeType.Element, "TotalPhysicalMemory", null);
            newnode.InnerText = os.TotalPhysicalMemory.ToString();
            systemnode.AppendChild(newnode);


            newnode = xml.CreateNode(XmlNodeType.Element, "AvailablePhysicalMemory", null);
            newnode.InnerText = os.AvailablePhysicalMemory.ToString();
            systemnode.AppendChild(newnode);

            newnode = xml.CreateNode(XmlNodeType.Element, "SystemDriveLetter", null);
            newnode.InnerText = os.SystemDriveLetter;
            systemnode.AppendChild(newnode);

            newnode = xml.CreateNode(XmlNodeType.Element, "SystemDriveType", null);
            newnode.InnerText = os.IsSystemDriveSSD;
            systemnode.AppendChild(newnode);

            newnode = xml.CreateNode(XmlNodeType.Element, "SystemDriveFreeSpace", null);
            newnode.InnerText = os.SystemDriveFreeSpace.ToString();
            systemnode.AppendChild(newnode);

            // Each entry is a two-element array holding the registry subkey name and its Version
            // value, written as the Name and Version attributes.
            var fxdata = GetFXInfo();
            if (fxdata.Count > 0)
            {
                var netfxnode = xml.CreateNode(XmlNodeType.Element, "Microsoft.NET", null);
                fxdata.ForEach(
                    (i) => 
                    {
                        // newnode is captured by the lambda and reused as scratch. Each iteration
                        // creates a fresh node before appending it, so earlier entries are not
                        // overwritten.
                        newnode = xml.CreateNode(XmlNodeType.Element, "NetFX", null);
                        var nameattribute = xml.CreateAttribute("Name");
                        nameattribute.Value = i[0];
                        newnode.Attributes.SetNamedItem(nameattribute);
                        var versionattribute = xml.CreateAttribute("Version");
                        versionattribute.Value = i[1];
                        newnode.Attributes.SetNamedItem(versionattribute);
                        netfxnode.AppendChild(newnode);
                    }
                );
                systemnode.AppendChild(netfxnode);
            }

            // May hold a single error message instead of update titles when the Windows Update
            // query fails, because GetWUList stores the exception text as an entry.
            var wulist = GetWUList();
            if (wulist.Count > 0)
            {
                var updatesnode = xml.CreateNode(XmlNodeType.Element, "WindowsUpdates", null);
                wulist.ForEach(
                    (u) =>
                    {
                        newnode = xml.CreateNode(XmlNodeType.Element, "Update", null);
                        newnode.InnerText = u;
                        updatesnode.AppendChild(newnode);
                    }
                );
                systemnode.AppendChild(updatesnode);
            }

            rootnode.AppendChild(systemnode);

            var hwnode = xml.CreateNode(XmlNodeType.Element, "Hardware", null);

            if (os.Processors.Count > 0)
            {
                var processorsnode = xml.CreateNode(XmlNodeType.Element, "Processors", null);
                os.Processors.ForEach(
                    (p) =>
                    {
                        var processornode = xml.CreateNode(XmlNodeType.Element, "Processor", null);

                        newnode = xml.CreateNode(XmlNodeType.Element, "Socket", null);
                        newnode.InnerText = p.Socket;
                        processornode.AppendChild(newnode);

                        newnode = xml.CreateNode(XmlNodeType.Element, "Name", null);
                        newnode.InnerText = p.Name;
                        processornode.AppendChild(newnode);

                        newnode = xml.CreateNode(XmlNodeType.Element, "Description", null);
                        newnode.InnerText = p.Description;
                        processornode.AppendChild(newnode);

                        newnode = xml.CreateNode(XmlNodeType.Element, "Manufacturer", null);
                        newnode.InnerText = p.Manufacturer;
                        processornode.AppendChild(newnode);

                        newnode = xml.CreateNode(XmlNodeType.Element, "Id", null);
                        newnode.InnerText = p.Id;
                        processornode.AppendChild(newnode);

                        newnode = xml.CreateNode(XmlNodeType.Element, "Revision", null);
                        newnode.InnerText = p.Revision;
                        processornode.AppendChild(newnode);

                        newnode = xml.CreateNode(XmlNodeType.Element, "MaxClockSpeed", null);
                        newnode.InnerText = p.MaxClockSpeed;
                        processornode.AppendChild(newnode);

                        newnode = xml.CreateNode(XmlNodeType.Element, "NumberOfCores", null);
                        newnode.InnerText = p.NumberOfCores;
                        processornode.AppendChild(newnode);

                        newnode = xml.CreateNode(XmlNodeType.Element, "NumberOfLogicalProcessors", null);
                        newnode.InnerText = p.NumberOfLogicalProcessors;
                        processornode.AppendChild(newnode);


                        processorsnode.AppendChild(processornode);
                    }
                );
                hwnode.AppendChild(processorsnode);
            }


            // Passing IsConsoleApp lets VideoInfo print its WMI errors to the console in console
            // runs.
            var vi = new VideoInfo(IsConsoleApp);
            // Unlike the Processors section, Videocards is always written. It holds either one
            // Videocard per controller or a fixed failure message as its text.
            var videocardsnode = xml.CreateNode(XmlNodeType.Element, "Videocards", null);
            if (vi.Items.Count > 0)
            {

                vi.Items.ForEach(
                    (v) =>
                    {

                        var videocardnode = xml.CreateNode(XmlNodeType.Element, "Videocard", null);


                        newnode = xml.CreateNode(XmlNodeType.Element, "DeviceID", null);
                        newnode.InnerText = v.DeviceID;
                        videocardnode.AppendChild(newnode);


                        newnode = xml.CreateNode(XmlNodeType.Element, "Availability", null);
                        newnode.InnerText = v.Availability;
                        videocardnode.AppendChild(newnode);


                        newnode = xml.CreateNode(XmlNodeType.Element, "Name", null);
                        newnode.InnerText = v.Name;
                        videocardnode.AppendChild(newnode);


                        newnode = xml.CreateNode(XmlNodeType.Element, "CurrentHorizontalResolution", null);
                        newnode.InnerText = v.CurrentHorizontalResolution.ToString();
                        videocardnode.AppendChild(newnode);


                        newnode = xml.CreateNode(XmlNodeType.Element, "CurrentVerticalResolution", null);
                        newnode.InnerText = v.CurrentVerticalResolution.ToString();
                        videocardnode.AppendChild(newnode);


                        newnode = xml.CreateNode(XmlNodeType.Element, "AdapterRAM", null);
                        newnode.InnerText = v.AdapterRAM.ToString();
                        videocardnode.AppendChild(newnode);


                        newnode = xml.CreateNode(XmlNodeType.Element, "DriverVersion", null);
                        // When the driver date could not be read, DriverDate keeps its default
                        // DateTime.MinValue and that value appears in the parentheses.
                        newnode.InnerText = v.DriverVersion + " (" + v.DriverDate.ToString() + ")";
                        videocardnode.AppendChild(newnode);


                        newnode = xml.CreateNode(XmlNodeType.Element, "InstalledDisplayDrivers", null);
                        newnode.InnerText = v.InstalledDisplayDrivers;
                        videocardnode.AppendChild(newnode);

                        videocardsnode.AppendChild(videocardnode);

                    }
                );

                
            }
            else
            {
                videocardsnode.InnerText = "Не удалось собрать данные";
            }



            hwnode.AppendChild(videocardsnode);
            
            // GetDXDiag returns an empty document rather than null when the dxdiag output cannot
            // be loaded, so the null check rarely applies. An empty document has no child at index
            // 1, so the indexer throws and the catch writes a DxDiag failure element instead.
            try
            {
                var dxdiagxml = GetDXDiag();
                // ChildNodes[1] takes the second child of the loaded dxdiag file. With an XML
                // declaration at index 0, that is its root element, which is deep-copied into this
                // document.
                if (dxdiagxml != null) hwnode.AppendChild(xml.ImportNode(dxdiagxml.ChildNodes[1], true));
            }
            catch
            {
                
                newnode = xml.CreateNode(XmlNodeType.Element, "DxDiag", null);
                newnode.InnerText = "Не удалось собрать данные";
                hwnode.AppendChild(newnode);
                
            }

            rootnode.AppendChild(hwnode);


            var software = xml.CreateNode(XmlNodeType.Element, "Software", null);
            // The same registry path is read through both the 64-bit and the 32-bit registry
            // views, which are separate on 64-bit Windows. Each view adds its own element only
            // when RegistryInfo yields a KeyNode.
            var kompassdata_x64 = new RegistryInfo(
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\WELLETEC\KOMPAS-3D"));
            if (kompassdata_x64.KeyNode != null)
            {
                newnode = xml.CreateNode(XmlNodeType.Element, "KOMPAS_3D_X64", null);
                newnode.AppendChild(xml.ImportNode(kompassdata_x64.KeyNode, true));
                software.AppendChild(newnode);
            }
            var kompassdata_x86 = new RegistryInfo(
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\WELLETEC\KOMPAS-3D"));
            if (kompassdata_x86.KeyNode != null)
            {
                newnode = xml.CreateNode(XmlNodeType.Element, "KOMPAS_3D_X86", null);
                newnode.AppendChild(xml.ImportNode(kompassdata_x86.KeyNode, true));
                software.AppendChild(newnode);
            }

            // Keys are "Name (vVersion)" strings, so the Programm elements come out sorted by
            // product name, then by version text.
            var installedprograms = GetInstallations();
            if (installedprograms.Count > 0)
            {
                var insprgs = xml.CreateNode(XmlNodeType.Element, "InstalledProgramms", null);
                foreach (var prg in installedprograms)
                {
                    newnode = xml.CreateNode(XmlNodeType.Element, "Programm", null);
                    
                    var nameattribute = xml.CreateAttribute("Name");
                    // Value[0] is the product name and Value[1] its version, in the order
                    // GetInstallations builds them.
                    nameattribute.Value = prg.Value[0];
                    newnode.Attributes.SetNamedItem(nameattribute);
                    var versionattribute = xml.CreateAttribute("Version");
                    versionattribute.Value = prg.Value[1];
                    newnode.Attributes.SetNamedItem(versionattribute);
                    insprgs.AppendChild(newnode);
                }
                software.AppendChild(insprgs);
            }

            rootnode.AppendChild(software);


            // The file is written only after every section is appended, so an exception earlier in
            // CreateReport leaves no file.
            SaveXml(FileName);
        }

        /// <summary>
        /// Writes the shared document to FileName with indentation. A null encoding makes
        /// XmlTextWriter use UTF-8, matching the declaration inserted by CreateReport.
        /// WriteContentTo emits the document's children, the declaration and the Report root.
        /// </summary>
        private void SaveXml(string FileName)
        {
            var WriterXML = new XmlTextWriter(FileName, null);
            WriterXML.Formatting = System.Xml.Formatting.Indented;
            xml.WriteContentTo(WriterXML);
            WriterXML.Flush();
            WriterXML.Close();
        }


        /// <summary>
        /// Returns true when the named account belongs, directly or through nested groups, to any
        /// group whose SID is one of the four administrator well-known SIDs checked below. The
        /// account store is the computer's domain when it is joined and reachable, otherwise the
        /// local machine. An unknown user gives false.
        /// </summary>
        static bool IsAdministratorNoCache(string username)
        {
            PrincipalContext context;
            try
            {
                // Called only as a probe: it throws ActiveDirectoryObjectNotFoundException when
                // the computer is not domain-joined, which selects the local machine context.
                Domain.GetComputerDomain();
                try
                {
                    context = new PrincipalContext(ContextType.Domain);
                }
                catch (PrincipalServerDownException)
                {
                    // can't access domain, check local machine instead 
                    context = new PrincipalContext(ContextType.Machine);
                }
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                // not in a domain 
                context = new PrincipalContext(ContextType.Machine);
            }

            // Disposes both the context and the found principal, whichever branch returns.
            using (context)
            using (var user = UserPrincipal.FindByIdentity(context, username))
            if (user != null)
            {
                // GetAuthorizationGroups expands nested memberships, so administrators reached
                // through an intermediate group are also detected.
                var groups = user.GetAuthorizationGroups();
                return groups.Any(principal =>
                    principal.Sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
                    principal.Sid.IsWellKnown(WellKnownSidType.AccountDomainAdminsSid) ||
                    principal.Sid.IsWellKnown(WellKnownSidType.AccountAdministratorSid) ||
                    principal.Sid.IsWellKnown(WellKnownSidType.AccountEnterpriseAdminsSid)
                );
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Runs dxdiag to write its XML report into a temporary file, waits up to 30 seconds, then
        /// loads that file. Any failure yields an empty XmlDocument rather than null, and the
        /// temporary file is deleted in every case.
        /// </summary>
        public XmlDocument GetDXDiag()
        {
            var result = new XmlDocument();
            string tmp = "";
            try
            {
                // GetTempFileName already creates an empty file, so File.Exists below is true even
                // when dxdiag wrote nothing. LoadXml then throws on the empty text, and the method
                // returns the empty document.
                tmp = System.IO.Path.GetTempFileName();
                //Создаем новый процесс для запуска dxdiag
                using (Process dxdiag = new Process())
                {
                //Указываем exe-шник
                dxdiag.StartInfo.FileName = "dxdiag.exe";
                //Аргументы запуска dxdiag
                dxdiag.StartInfo.Arguments = "/whql:off /dontskip /x \"" + tmp + "\"";
                //Отказываемся от использования оболочки
                dxdiag.StartInfo.UseShellExecute = false;
                //Не отображаем окно
                dxdiag.StartInfo.CreateNoWindow = true;
                //Запускаем процесс
                dxdiag.Start();
                //Ждем максимум 30 секунд выполнения процесса
                if (!dxdiag.WaitForExit(30000)) dxdiag.Kill();
                }

                // Reached after dxdiag exits or is killed at the timeout; content that is not
                // well-formed XML makes LoadXml throw into the catch below.
                if (File.Exists(tmp))
                {
                    result.LoadXml(File.ReadAllText(tmp));
                    return result;
                }

            }
            catch (Exception E)
            {
                // Errors are reported only in console runs; the caller just receives an empty
                // document.
                if (IsConsoleApp)
                    Console.WriteLine(E.Message + "\n" + E.StackTrace);
            }
            finally
            {
                // Runs on success, on failure and after the early return alike, so no temporary
                // file is left once the content is in memory.
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }

            return result;
        }

        /// <summary>
        /// Lists the title of every Windows Update history entry through the COM update session
        /// created from the given CLSID, querying from index 0 for the full history count. On any
        /// exception the message text is added as an entry, so a non-empty list does not by itself
        /// mean updates were read.
        /// </summary>
        public List<string> GetWUList()
        {
            var result = new List<string>();
            try
            {
                var uSession = (WUApiInterop.UpdateSession)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("4CB43D7F-7EEE-4906-8698-60DA1C38F2FE")));
                var uSearcher = uSession.CreateUpdateSearcher();
                int historyArrayCount = uSearcher.GetTotalHistoryCount();
                WUApiInterop.IUpdateHistoryEntryCollection historyArray = uSearcher.QueryHistory(0, historyArrayCount);

                foreach (WUApiInterop.IUpdateHistoryEntry history in historyArray)
                {
                    result.Add(history.Title);
                }
            }
            catch (Exception E)
            {
                result.Add(E.Message);
            }

            return result;
        }

        /// <summary>
        /// Collects .NET Framework names and versions by walking the whole NDP registry tree under
        /// HKLM; GetFXData decides which subkeys qualify.
        /// </summary>
        public List<string[]> GetFXInfo()
        {
            var result = new List<string[]>();

            GetFXData(
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP", false),
                result
            );

            return result;
        }

        /// <summary>
        /// Depth-first walk over every subkey of rootkey, adding a [subkey name, Version value]
        /// pair for each qualifying subkey. Recursion enters every subkey whether or not it
        /// qualified, so versions nested deeper are found too.
        /// </summary>
        private void GetFXData(RegistryKey rootkey, List<string[]> resultlist)
        {
            var subkeys = rootkey.GetSubKeyNames();
            foreach (string t in subkeys)
            {
                using (var subkey = rootkey.OpenSubKey(t))
                {
                // The case-sensitive pattern accepts names starting with a letter other than
                // uppercase S. For example "v4" and "Client" qualify, while "1033" (digit first)
                // and "Setup" are skipped.
                if (System.Text.RegularExpressions.Regex.Match(t, "^(?!S)\\p{L}").Success)
                {
                    try
                    {
                        // A qualifying key without a Version value adds nothing; the empty catch
                        // discards read errors for this key only.
                        var version = subkey.GetValue("Version");
                        if (version != null)
                        {
                            resultlist.Add(new string[]{t, version.ToString()});
                        }
                    }

                    catch
                    {
                        
                    }

                }
                // Recurses on the open subkey before the using block disposes it.
                GetFXData(subkey, resultlist);
                }
            }
        }
        /// <summary>
        /// Lists installed Windows Installer products across all user contexts, keyed by
        /// "ProductName (vProductVersion)".
        /// </summary>
        public SortedList<string, string[]> GetInstallations()
        {
            var Result = new SortedList<string, string[]>();
            ProductInstallation.GetProducts(null, null, UserContexts.All).ToList().
                ForEach(i =>
                {
                    // A duplicate key makes SortedList.Add throw, and a null ProductVersion throws
                    // on ToString. Either way the catch drops only that product, and the rest are
                    // still collected.
                    try
                    {
                        Result.Add(string.Format("{0} (v{1})", i.ProductName, i.ProductVersion), new string[]{i.ProductName,
                            i.ProductVersion.ToString()});


                    }
                    catch
                    {
                    }
                });
            return Result;
        }


    }
}
