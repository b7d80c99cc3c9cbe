using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// The meter value of one socket at the last quarter-hour boundary of its load profile.
    /// </summary>
    public class LoadProfileData
    {
        public string SocketCode { get; set; }
        public float? MeterValueForLoadProfile { get; set; }
        public DateTime? MeterValueTimestampUTC { get; set; }
    }

    /// <summary>
    /// The state of a software installation.
    /// </summary>
    public class SwInstallation
    {
        public SwInstallationStatusEnum Status { get; set; }
    }

    /// <summary>
    /// The station's state that outlives a power loss, kept in the file NANDFlash\Zenvibex\StationState
    /// beside the settings. Current reads it on first use; a missing file gives an empty state.
    /// </summary>
    public class StationState
    {
        /// <summary>
        /// Path of the state file, relative to the working folder.
        /// </summary>
        public static readonly string FilePath = Path.Combine(Path.Combine("NANDFlash", "Zenvibex"), "StationState");

        private static readonly object _sync = new object();
        private static StationState _current;

        public static StationState Current
        {
            get
            {
                lock (_sync)
                {
                    if (_current == null)
                    {
                        if (File.Exists(FilePath))
                        {
                            using (FileStream file = File.OpenRead(FilePath))
                                _current = (StationState)new XmlSerializer(typeof(StationState)).Deserialize(file);
                        }
                        else
                            _current = new StationState();
                    }
                    return _current;
                }
            }
        }

        private List<LoadProfileData> _loadProfileData = new List<LoadProfileData>();
        private SwInstallation _swInstallation = new SwInstallation();

        public List<LoadProfileData> LoadProfileData
        {
            get { return _loadProfileData; }
            set { _loadProfileData = value; }
        }

        public SwInstallation SwInstallation
        {
            get { return _swInstallation; }
            set { _swInstallation = value; }
        }

        /// <summary>
        /// Writes the state to its file; a failure is logged.
        /// </summary>
        public void WriteToFile(ZenvibexLogger log)
        {
            try
            {
                lock (_sync)
                {
                    using (FileStream file = File.Create(FilePath))
                        new XmlSerializer(typeof(StationState)).Serialize(file, this);
                }
            }
            catch (Exception ex)
            {
                log.ErrorException("Could not write the station state to " + FilePath, ex);
            }
        }
    }
}
