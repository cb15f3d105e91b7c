/*
 * Reads every video controller that WMI's Win32_VideoController class reports into a list of
 * VIDEO_SETTINGS objects. The VideoInfo constructor does all the work, copying each property in
 * its own try block, so a missing, null or unconvertible value leaves that property at its default
 * while the others are still filled. Availability is stored as text through the enum helpers,
 * which prefer a Description attribute over the member name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using System.Security.Principal;

using System.Management;
using Microsoft.Win32;
using System.Security;
using System.Diagnostics;

namespace SDInfoMini
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Reflects over the enum member named by value.ToString() and returns its first T
        /// attribute, or null when it has none. A value with no named member, such as an undefined
        /// number or a flag combination, gives an empty member array, and memInfo[0] throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static T GetAttribute<T>(this Enum value) where T : Attribute
        {
            var type = value.GetType();
            var memInfo = type.GetMember(value.ToString());
            var attributes = memInfo[0].GetCustomAttributes(typeof(T), false);
            return (attributes.Length > 0) ? (T)attributes[0] : null;
        }

        /// <summary>
        /// Display text for an enum value: its DescriptionAttribute text when present, otherwise
        /// the member name.
        /// </summary>
        public static string ToName(this Enum value)
        {
            var attribute = value.GetAttribute<DescriptionAttribute>();
            return attribute == null ? value.ToString() : attribute.Description;
        }
    }

    /// <summary>
    /// Holder for one controller's WMI properties. Every property starts at an empty string, zero
    /// or DateTime.MinValue, so the report can write it even when WMI gave nothing.
    /// </summary>
    public class VIDEO_SETTINGS
    {
        public string AdapterCompatibility { get; set; } = "";

        public string AdapterDACType { get; set; } = "";

        public long AdapterRAM { get; set; } = 0;

        public string Availability { get; set; } = "";

        public int ConfigManagerErrorCode { get; set; } = 0;

        public string Caption { get; set; } = "";

        public int CurrentHorizontalResolution { get; set; } = 0;

        public int CurrentVerticalResolution { get; set; } = 0;

        public string DeviceID { get; set; } = "";

        private DateTime _DriverDate = new DateTime();
        public DateTime DriverDate
        {
            get => _DriverDate;
            set => _DriverDate = value;
        }
        
        public string DriverVersion { get; set; } = "";


        public string InstalledDisplayDrivers { get; set; } = "";

        public string Name { get; set; } = "";

        public int VideoArchitecture { get; set; } = 0;

        public int VideoMemoryType { get; set; } = 0;

        public string AgentId { get; private set; }

        /// <summary>
        /// Set when the object is constructed, that is, when the controller is read.
        /// </summary>
        public DateTime ObtainedAt { get; set; } = DateTime.Now;

        public override string ToString()
        {
            return Name;
        }

    }

    public class VideoInfo
    {
        /// <summary>
        /// One entry per controller returned by the query, in WMI enumeration order; stays empty
        /// when the query fails.
        /// </summary>
        public List<VIDEO_SETTINGS> Items = new List<VIDEO_SETTINGS>();


        /// <summary>
        /// Errors from the query are caught here, and IsConsoleApp decides only whether such a
        /// failure is printed.
        /// </summary>
        public VideoInfo(bool IsConsoleApp = false)
        {

            try
            {
                using (var searcher = new ManagementObjectSearcher("select * from Win32_VideoController"))
                {
                    // Both the result collection and each ManagementObject are disposed after use,
                    // releasing the underlying WMI objects.
                    using (var videoControllers = searcher.Get())
                    foreach (ManagementObject obj in videoControllers) using (obj)
                    {
                        var videokard = new VIDEO_SETTINGS();

                        try
                        {
                            // A null property value makes ToString throw, and the empty catch then
                            // keeps the default empty string.
                            videokard.AdapterCompatibility = obj["AdapterCompatibility"].ToString();
                        }
                        catch { }

                        try
                        {
                            videokard.AdapterDACType = obj["AdapterDACType"].ToString();
                        }
                        catch { }

                        try
                        {
                            // Convert.ToInt64 turns a null value into 0, so a missing AdapterRAM
                            // reports 0 instead of failing.
                            videokard.AdapterRAM = Convert.ToInt64(obj["AdapterRAM"]);
                        }
                        catch { }

                        try
                        {
                            // The numeric code is cast to VideoAvailability and turned into text
                            // by ToName. A code with no enum member throws in GetAttribute and
                            // leaves Availability empty.
                            videokard.Availability = ((VideoAvailability)Convert.ToInt32(obj["Availability"])).ToName();
                        }
                        catch { }

                        try
                        {
                            videokard.ConfigManagerErrorCode = Convert.ToInt32(obj["ConfigManagerErrorCode"]);
                        }
                        catch { }

                        try
                        {
                            videokard.Caption = obj["Caption"].ToString();
                        }
                        catch { }

                        try
                        {
                            videokard.CurrentHorizontalResolution = Convert.ToInt32(obj["CurrentHorizontalResolution"]);
                        }
                        catch { }

                        try
                        {
                            videokard.CurrentVerticalResolution = Convert.ToInt32(obj["CurrentVerticalResolution"]);
                        }
                        catch { }

                        try
                        {
                            videokard.DeviceID = obj["DeviceID"].ToString();
                        }
                        catch { }

                        try
                        {
                            // WMI returns dates as DMTF text, which ManagementDateTimeConverter
                            // parses into a DateTime; a null or malformed value leaves DriverDate
                            // at its default.
                            videokard.DriverDate = System.Management.ManagementDateTimeConverter.ToDateTime(obj["DriverDate"].ToString());
                        }
                        catch { }

                        try
                        {
                            videokard.DriverVersion = obj["DriverVersion"].ToString();
                        }
                        catch { }

                        try
                        {
                            videokard.InstalledDisplayDrivers = obj["InstalledDisplayDrivers"].ToString();
                        }
                        catch { }

                        try
                        {
                            videokard.Name = obj["Name"].ToString();
                        }
                        catch { }

                        try
                        {
                            videokard.VideoArchitecture = Convert.ToInt32(obj["VideoArchitecture"]);
                        }
                        catch { }

                        try
                        {
                            videokard.VideoMemoryType = Convert.ToInt32(obj["VideoMemoryType"]);
                        }
                        catch { }

                        // Added even if every property read failed, so each enumerated controller
                        // gets an entry.
                        Items.Add(videokard);

                    }
                }
            }
            catch (Exception E)
            {
                if (IsConsoleApp)
                    Console.WriteLine(E.Message + "\n" + E.StackTrace);
            }
        }

        /// <summary>
        /// Controller names, each followed by CRLF; an empty string when Items is empty.
        /// </summary>
        public override string ToString()
        {
            string ret = "";
            Items.ForEach(
                (i) => {
                    ret = ret + i.ToString() + "\r\n";
                }
            );
            return ret;
        }
    }
}
