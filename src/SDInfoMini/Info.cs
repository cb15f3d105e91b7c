/*
 * Collects a snapshot of the local machine into SystemInfo and turns registry keys into XML. The
 * SystemInfo constructor does all the work at once. It queries WMI for the operating system,
 * processors and computer role, then reads memory, UAC, drive and .NET data from the environment,
 * file system and registry into its properties. ProcessorInfo holds one WMI processor row as
 * strings. RegistryInfo walks a registry key and its subkeys recursively and builds a nested Key
 * element tree, which it exposes through KeyNode.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Xml;

namespace SDInfoMini
{
	/// <summary>
	/// Values are filled in the constructor, and flags such as Is64BitOS, IsUacEnabled and
	/// IsSystemDriveSSD are stored as display strings rather than booleans.
	/// </summary>
	public class SystemInfo
	{
		public string AgentId { get; private set; }
		public string OSName { get; set; }
		public string OSVersion { get; set; }
		public string Is64BitOS { get; set; }
		public string OSConfiguration { get; set; }
		public string SystemLocale { get; set; }
		public string DepPolicy { get; set; }
		public string IsUacEnabled { get; set; }
		public ulong TotalPhysicalMemory { get; set; }
		public ulong AvailablePhysicalMemory { get; set; }
		public string SystemDriveLetter { get; set; }
		public string IsSystemDriveSSD { get; set; }
		public long SystemDriveFreeSpace { get; set; }
		public string PlannedDriveForInstallLetter { get; set; }
		public long PlannedDriveForInstallFreeSpace { get; set; }
		public List<ProcessorInfo> Processors { get; set; } = new List<ProcessorInfo>();
		public string DotNetVersion { get; set; } = "";

		public SystemInfo()
		{
			ObjectQuery query = new ObjectQuery("select * from Win32_OperatingSystem");
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

			using (ManagementObjectCollection queryCollection = searcher.Get())
			{
				foreach (ManagementObject m in queryCollection)
				{
					// Only rows flagged Primary set the OS fields; if several rows were primary,
					// the last one read would win.
					bool primary = (bool)m["Primary"];
					if (primary)
					{
						OSName = m["Caption"] as string;
						OSVersion = m["Version"].ToString();
						// Bitness comes from the running environment, not from the WMI row.
						Is64BitOS = Environment.Is64BitOperatingSystem ? "X64" : "X86";
						DepPolicy = EnumExtensions.ToName((DepPolicy)Convert.ToInt32(m["DataExecutionPrevention_SupportPolicy"]));
					}
				}
			}
			// Any exception here, such as ToString on a null property, silently ends processor
			// collection, and the processors already added are kept.
			try
			{
                query = new ObjectQuery("select * from Win32_Processor");
                searcher = new ManagementObjectSearcher(query);
				using (ManagementObjectCollection queryCollection = searcher.Get())
				{
					foreach (ManagementObject m in queryCollection)
					{
						Processors.Add(new ProcessorInfo()
							{
								Socket = m["SocketDesignation"].ToString(),
								Name = m["Name"].ToString(),
								Description = m["Description"].ToString(),
								Manufacturer = m["Manufacturer"].ToString(),
								Id = m["ProcessorId"].ToString(),
								Revision = m["Revision"].ToString(),
								MaxClockSpeed = m["MaxClockSpeed"].ToString(),
								NumberOfCores = m["NumberOfCores"].ToString(),
								NumberOfLogicalProcessors = m["NumberOfLogicalProcessors"].ToString()
							});
					}
				}
			}
			catch (Exception)
            {
            }
			var culture = System.Globalization.CultureInfo.CurrentCulture;			
			// The result is the numeric LCID, a dash and the display name, for example "1033 -
			// English (United States)".
			SystemLocale = culture.LCID.ToString() + " - " + culture.DisplayName;
			
			query = new ObjectQuery("select * from Win32_ComputerSystem");
			searcher = new ManagementObjectSearcher(query);
			using (ManagementObjectCollection queryCollection = searcher.Get())
			{
				// The last row read sets OSConfiguration.
				foreach (ManagementObject m in queryCollection)
				{
					OSConfiguration = EnumExtensions.ToName((SystemConfiguration)Convert.ToInt32(m["DomainRole"]));
				}
			}
			
			var computerInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();
			TotalPhysicalMemory = computerInfo.TotalPhysicalMemory;
			AvailablePhysicalMemory = computerInfo.AvailablePhysicalMemory;
			
			IsUacEnabled = GetIsUacEnabled() ? "ON" : "OFF";

			var pathRoot = Path.GetPathRoot(Environment.SystemDirectory);
		    var systemDrive = new DriveInfo(pathRoot);
            // SystemDriveLetter must be set before IsSSD runs, because IsSSD builds its partition
            // query from it.
            SystemDriveLetter = systemDrive.Name.Substring(0, 1);
		    IsSystemDriveSSD = IsSSD() ? "SSD" : "HDD";
			SystemDriveFreeSpace = systemDrive.TotalFreeSpace;
			PlannedDriveForInstallFreeSpace = 0;
			
			// This picks the fixed, ready drive with the most free space. The comparison is
			// strict, so on a tie the drive listed first is kept. Example: C with 50 GB free and D
			// with 200 GB free gives D. If no drive has more than zero bytes free, the letter
			// stays null and the space stays 0.
			var fixedDrivers = DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady);
			foreach (var drive in fixedDrivers)
			{
				if (drive.TotalFreeSpace > PlannedDriveForInstallFreeSpace)
				{
					PlannedDriveForInstallFreeSpace = drive.TotalFreeSpace;
					PlannedDriveForInstallLetter = drive.Name.Substring(0, 1);
				}
			}
			
		    // The key is read through the 32-bit registry view. When the key or its Release value
		    // is absent, DotNetVersion keeps its empty default.
		    using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
				.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
		    {
		        if (key != null && key.GetValue("Release") != null)
		            DotNetVersion = DecodeDotNetVersion((int)key.GetValue("Release", 0));
		    }
        }

        /// <summary>
        /// Thresholds are checked from highest to lowest, so the first one the release number
        /// reaches decides. For example, 461808 gives "4.7.2", 461807 gives "4.7.1", and anything
        /// below 378389 gives an empty string.
        /// </summary>
        private string DecodeDotNetVersion(int ReleaseNumber)
	    {
            if (ReleaseNumber >= 528040)
                return "4.8";
	        if (ReleaseNumber >= 461808)
	            return "4.7.2";
	        if (ReleaseNumber >= 461308)
	            return "4.7.1";
	        if (ReleaseNumber >= 460798)
	            return "4.7";
	        if (ReleaseNumber >= 394802)
	            return "4.6.2";
	        if (ReleaseNumber >= 394254)
	            return "4.6.1";
	        if (ReleaseNumber >= 393295)
	            return "4.6";
	        if (ReleaseNumber >= 379893)
	            return "4.5.2";
	        if (ReleaseNumber >= 378675)
	            return "4.5.1";
	        if (ReleaseNumber >= 378389)
	            return "4.5";

            return "";
	    }
		
		/// <summary>
		/// This reads EnableLUA under the policies key. A missing value defaults to 0 and so
		/// reports false.
		/// </summary>
		private bool GetIsUacEnabled()
		{
		    using (var regKey = RegistryKey
		        .OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default)
		        .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))

		    return (int)regKey.GetValue("EnableLUA", 0) != 0;
		}

        /// <summary>
        /// The system drive letter is mapped to a disk number through MSFT_Partition, and that disk
        /// is then looked up in MSFT_PhysicalDisk. Single throws unless exactly one row matches,
        /// and that exception or any other is swallowed, so the result falls back to false. Only a
        /// MediaType of 4 returns true.
        /// </summary>
        private bool IsSSD()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"\\localhost\ROOT\Microsoft\Windows\Storage", "SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter='" + SystemDriveLetter + "'"))
                {
                    var queryCollection = searcher.Get().Cast<ManagementBaseObject>().Single();
                    using (var pdSearcher = new ManagementObjectSearcher(@"\\localhost\ROOT\Microsoft\Windows\Storage", string.Format("SELECT Size, Model, MediaType FROM MSFT_PhysicalDisk WHERE DeviceID='{0}'", queryCollection["DiskNumber"])))
                    {
                        var pdCollection = pdSearcher.Get().Cast<ManagementBaseObject>().Single();
                        if ((UInt16)pdCollection["MediaType"] == 4)
                            return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }
	}

	/// <summary>
	/// Each property is the string form of one Win32_Processor field.
	/// </summary>
	public class ProcessorInfo
	{
		public string Socket { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string Manufacturer { get; set; }
		public string Id { get; set; }
		public string Revision { get; set; }
		public string NumberOfCores { get; set; }
		public string NumberOfLogicalProcessors { get; set; }
		public string MaxClockSpeed { get; set; }
	}

	public class RegistryInfo
	{
		public XmlNode KeyNode;
		/// <summary>
		/// Each instance owns its own XmlDocument, so child trees built by nested instances must be
		/// imported before they can be appended.
		/// </summary>
		XmlDocument xml = new XmlDocument();
		public RegistryInfo(RegistryKey key)
		{
			// A null key leaves KeyNode null.
			if (key != null)
			{
				KeyNode = xml.CreateNode(XmlNodeType.Element, "Key", null);
				XmlAttribute nameAttr = xml.CreateAttribute("Name");
				nameAttr.Value = key.Name;
				KeyNode.Attributes.SetNamedItem(nameAttr);
				XmlNode valuesNode = xml.CreateNode(XmlNodeType.Element, "Values", null);
				foreach (string valueName in key.GetValueNames())
				{
					XmlNode valueNode = xml.CreateNode(XmlNodeType.Element, "Value", null);
					XmlAttribute nameValAttr = xml.CreateAttribute("Name");
					nameValAttr.Value = valueName;
					valueNode.Attributes.SetNamedItem(nameValAttr);
					XmlAttribute valueValAttr = xml.CreateAttribute("Value");
					// Binary data is written as hex bytes and a multi-string as its strings.
					var value = key.GetValue(valueName);
					// For example, the bytes 1 and 171 become "01-AB".
					valueValAttr.Value = value is byte[] bytes ? BitConverter.ToString(bytes) : value is string[] strings ? string.Join(", ", strings) : value.ToString();
					valueNode.Attributes.SetNamedItem(valueValAttr);
					valuesNode.AppendChild(valueNode);
				}
				// The Values element is appended only when the key has at least one value.
				if (valuesNode.ChildNodes.Count > 0)
					KeyNode.AppendChild(valuesNode);
				foreach (var subKey in key.GetSubKeyNames())
				{
					RegistryInfo sub;
					// The subkey is disposed right after its nested RegistryInfo is built, because
					// the imported XML copy no longer needs it.
					using (var subRegistryKey = key.OpenSubKey(subKey)) sub = new RegistryInfo(subRegistryKey);
					KeyNode.AppendChild(xml.ImportNode(sub.KeyNode, true));
				}
			}
		}

	}
}
